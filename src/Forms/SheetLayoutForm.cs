using SysaBex.Helpers;

namespace SysaBex.Forms;

// SKELETON - to be filled.
public class SheetLayoutForm : Form
{
    public QslSheetTemplate Result { get; private set; }
    public SheetLayoutForm(QslSheetTemplate sheet, string printerName, AppSettings settings) { Result = sheet; }
}
