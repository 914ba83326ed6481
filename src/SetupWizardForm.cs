using System.Windows.Forms;

namespace ZenmeDex
{
    public class SetupWizardForm : Form
    {
    }
}
