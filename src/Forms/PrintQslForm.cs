using SysaBex.Helpers;
using SysaBex.Models;

namespace SysaBex.Forms;

// SKELETON - to be filled.
public class PrintQslForm : Form
{
    public bool Printed { get; private set; }
    public bool MarkQslSent { get; private set; }
    public string QslSentDate { get; private set; } = "";
    public string QslSentVia { get; private set; } = "";
    public PrintQslForm(List<QsoRecord> records, AppSettings settings) { }
}
