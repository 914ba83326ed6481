using System.Windows.Forms;

namespace ZenmeDex
{
    public class ReceiptDesignerForm : Form
    {
    }
}
