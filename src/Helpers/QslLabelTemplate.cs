using System.Collections.Generic;

namespace SysaBex.Helpers
{
    // One label design: what goes on a QSL label, and for the roll printer its size and printer.
    public class QslLabelTemplate
    {
        public string Name { get; set; } = "New label";
        public string FontFamily { get; set; } = "Consolas";
        public float BaseSize { get; set; } = 7f;
        // A line holding {CALL} prints at this size.
        public float CallSize { get; set; } = 11f;
        public float MarginXmm { get; set; } = 2f;
        public float MarginYmm { get; set; } = 1.5f;
        public int MaxRowsPerLabel { get; set; } = 4;
        public bool HeaderRule { get; set; } = true;
        public QslTableBorder TableBorder { get; set; } = QslTableBorder.None;

        public List<QslLabelLine> HeaderLines { get; set; } = new();
        public List<QslColumn> Columns { get; set; } = new();
        public List<QslLabelLine> FooterLines { get; set; } = new();
        public List<MaskMarkItem> MaskMarks { get; set; } = new();

        // The roll printer: label size, turn and the printer last used for it.
        public float WidthMm { get; set; } = 57f;
        public float HeightMm { get; set; } = 32f;
        public bool Rotate90 { get; set; }
        public string Printer { get; set; } = "";
        public string PaperName { get; set; } = "";
        public string PaperSource { get; set; } = "";
        public string MediaTypeName { get; set; } = "";
        public string DevModeBase64 { get; set; } = "";
        public string DevModePrinter { get; set; } = "";
        // Shift of the whole label, right/down positive; zeroed on export.
        public float CalXmm { get; set; }
        public float CalYmm { get; set; }

        /// <summary>The 57 × 32 mm address label of a small roll label printer.</summary>
        public static QslLabelTemplate Default11354() => new()
        {
            Name = "57 x 32 mm label",
            HeaderLines = { new QslLabelLine { Text = "To Radio: {CALL}{QSL_VIA_TAG}", Bold = true } },
            Columns =
            {
                new QslColumn { Header = "Date", Token = "{DATE}", Width = 11 },
                new QslColumn { Header = "UTC", Token = "{TIME}", Width = 6 },
                new QslColumn { Header = "Band", Token = "{BAND}", Width = 5 },
                new QslColumn { Header = "Mode", Token = "{MODE}", Width = 5 },
                new QslColumn { Header = "RST", Token = "{RST_SENT}", Width = 4 },
            },
            FooterLines = { new QslLabelLine { Text = "TNX QSO 73 de {MY_CALL}", Align = CardHAlign.Center } },
        };
    }

    // A header or footer line.
    public class QslLabelLine
    {
        public string Text { get; set; } = "";
        public float Size { get; set; }            // 0 = the template's base size
        public bool Bold { get; set; }
        public CardHAlign Align { get; set; }
    }

    // A column of the QSO table; Width is in characters, relative to the other columns.
    public class QslColumn
    {
        public string Header { get; set; } = "";
        public string Token { get; set; } = "";
        public int Width { get; set; } = 8;
    }
}
