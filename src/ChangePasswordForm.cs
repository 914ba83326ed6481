using System.Windows.Forms;

namespace ZenmeDex
{
    public class ChangePasswordForm : Form
    {
    }
}
