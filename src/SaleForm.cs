using System;
using System.Windows.Forms;

namespace ZenmeDex
{
    public class SaleForm : Form
    {
        public event EventHandler? RequestMainMenu;
        public SaleForm() { Text = "Hızlı Satış"; }
    }
}
