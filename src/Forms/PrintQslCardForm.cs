using SysaBex.Helpers;
using SysaBex.Models;

namespace SysaBex.Forms;

// SKELETON - to be filled.
public class PrintQslCardForm : Form
{
    public bool MarkQslSent { get; private set; }
    public List<QsoRecord> PrintedRecords { get; } = new();
    public string QslSentDate { get; private set; } = "";
    public string QslSentVia { get; private set; } = "";
    public PrintQslCardForm(List<QsoRecord> records, AppSettings settings) { }
}
