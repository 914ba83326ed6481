using System.Windows.Forms;

namespace ZenmeDex
{
    public class FiscalSetupWizardForm : Form
    {
    }
}
