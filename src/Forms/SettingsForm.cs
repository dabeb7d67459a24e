using SysaBex.Helpers;

namespace SysaBex.Forms;

// SKELETON - to be filled.
public class SettingsForm : Form
{
    public SettingsForm(AppSettings settings) { }
}
