namespace ZenmeDex
{
    public class CustomerPage : PageBase
    {
        public CustomerPage() { Tag = "Cari Hesap"; }
    }
}
