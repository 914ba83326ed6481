namespace ZenmeDex
{
    public class FastSaleGroupPage : PageBase
    {
        public FastSaleGroupPage() { Tag = "Hızlı Reyon"; }
    }
}
