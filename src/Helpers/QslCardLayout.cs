namespace SysaBex.Helpers;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

public class CardRect
{
    public float Xmm { get; set; }
    public float Ymm { get; set; }
    public float Wmm { get; set; }
    public float Hmm { get; set; }
    /// <summary>
    /// Anything 0.1 mm or less in either direction counts as no area.
    /// </summary>
    public bool HasArea => Wmm > 0.1f && Hmm > 0.1f;
}

/// <summary>One user-placed figure on a card.</summary>
public class MaskMarkItem
{
    public const float DefaultLineMm = 0.6f;

    public string Name { get; set; } = "Item";
    public bool Enabled { get; set; } = true;
    public MaskMarkWhen When { get; set; }
    public MaskMarkKind Kind { get; set; }

    public float Xmm { get; set; }
    public float Ymm { get; set; }

    /// <summary>Width on the card.</summary>
    public float Wmm { get; set; }
    public float Hmm { get; set; }

    /// <summary>Text size, and whether it is drawn bold.</summary>
    public float Size { get; set; }
    public bool Bold { get; set; }
    /// <summary>Horizontal and vertical alignment of the text.</summary>
    public CardHAlign Align { get; set; }
    public CardVAlign VAlign { get; set; }

    /// <summary>Line width of the figure in millimetres.</summary>
    public float LineMm { get; set; }

    public string Text { get; set; } = "";
    public string Value { get; set; } = "";
    public string Field { get; set; } = "";
    /// <summary>Whether a rectangle or ellipse is filled in rather than drawn as an outline.</summary>
    public bool Filled { get; set; }
    /// <summary>Whether an ellipse is kept round: its height then follows its width rather than Hmm</summary>
    public bool Circle { get; set; }

    public bool IsShape => Kind is MaskMarkKind.Rectangle or MaskMarkKind.Ellipse;

    /// <summary>The height a finished ellipse actually has on the card: a circle's follows its width.</summary>
    public float DrawHmm => Kind == MaskMarkKind.Ellipse && Circle ? Wmm : Hmm;
}

/// <summary>One text field of a QSL card (left-click label or right-click custom text).</summary>
public class CardField
{
    public float Xmm { get; set; }
    public float Ymm { get; set; }
    public float Size { get; set; }
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public CardHAlign Align { get; set; }
    public CardVAlign VAlign { get; set; }
    public string Text { get; set; } = "{CALL}";          // literal text or {FIELD}
    public string DateFormat { get; set; } = "";          // optional .NET format for {DATE}
}

/// <summary>Layout of a filled QSL card (millimetres).</summary>
public class QslCardTemplate
{
    public string Name { get; set; } = "New card";
    public float WidthMm { get; set; } = 148f;
    public float HeightMm { get; set; } = 105f;
    public int Rotation { get; set; } = 270;                  // 90/180/270 for sideways paper
    public string FontFamily { get; set; } = "Arial";
    public float BaseSize { get; set; } = 11f;

    public int TextRotation { get; set; }                     // per-card text rotation trim (0-359)

    /// <summary>Which coordinate system the calibration is in: "card" = the part of the
    /// sheet the paper covers, "grid" = the whole usable sheet as the printer prints on it</summary>
    public string CalAxes { get; set; } = "card";
    public float CalXmm { get; set; }                         // calibration step, mm
    public float CalYmm { get; set; }

    /// <summary>Whether the sheet's image or grid is drawn while designing</summary>
    public bool CoverEnabled { get; set; }                    // false = grey grid instead of the image

    /// <summary>Put the card in the middle of the sheet (for cards smaller than the label).</summary>
    public bool CenterOnPage { get; set; } = true;

    /// <summary>Printer used by the "Printer" layout (empty = system default)</summary>
    public string Printer { get; set; } = "";
    public string PaperSource { get; set; } = "";  // printer tray name
    /// <summary>Everything about the printer's paper: size, tray, orientation, and whatever
    /// other settings the driver uses (mirror, quality...), in the driver's own format. The
    /// print copy is passed straight to the driver as DEVMODE; passing it as PrinterSettings
    /// .DefaultPageSettings first silently keeps the driver's own default paper size.</summary>
    public string DevModeBase64 { get; set; } = "";
    public string MediaTypeName { get; set; } = "";      // paper type
    public string DevModePrinter { get; set; } = "";  // which printer DevModeBase64 is for
    /// <summary>Ask per card (""), one job for all cards ("batch") or one job per card ("auto")</summary>
    public string Feed { get; set; } = "";
    /// <summary>QSOs stacked on one card, each on its own row</summary>
    public int QsosPerCard { get; set; } = 1;
    /// <summary>Millimetres between the start of one QSO row and the next</summary>
    public float RowDistanceMm { get; set; } = 8f;

    public List<MaskMarkItem> MaskMarks { get; set; } = new();
    
    public CardRect PleaseCover { get; set; } = new();
    public CardRect TnxCover { get; set; } = new();

    public List<CardField> Fields { get; set; } = new();
    public List<CardField> CustomTexts { get; set; } = new();

    /// <summary>Built-in starting layout for the sample.</summary>
    public static QslCardTemplate Default() => new()
    {
        Name = "Sample card (148×105)", WidthMm = 148f, HeightMm = 105f, Rotation = 270,
        FontFamily = "Arial", BaseSize = 12f,
        Fields =
        {
            new CardField { Text = "{CALL}", Xmm = 25f, Ymm = 40f, Size = 18f, Bold = true },
            new CardField { Text = "{DATE}", Xmm = 25f, Ymm = 60f },
            new CardField { Text = "{TIME}", Xmm = 55f, Ymm = 60f },
            new CardField { Text = "{BAND}", Xmm = 80f, Ymm = 60f },
            new CardField { Text = "{MODE}", Xmm = 105f, Ymm = 60f },
            new CardField { Text = "{RST_SENT}", Xmm = 128f, Ymm = 60f }
        },
        MaskMarks =
        {
            new MaskMarkItem { Name = "Please QSL", When = MaskMarkWhen.QslReceived, Enabled = false },
            new MaskMarkItem { Name = "TNX QSL",    When = MaskMarkWhen.QslNotReceived, Enabled = false }
        }
    };

    /// <summary>Adds the starting marks to a list: "Please QSL" and "TNX QSL", both disabled.</summary>
    public static void SeedMaskMarks(List<MaskMarkItem> list)
    {
        // These match the marks in Default(). Keep the names, When values and disabled state the
        // same in both places.
        list.Add(new MaskMarkItem { Name = "Please QSL", When = MaskMarkWhen.QslReceived, Enabled = false });
        list.Add(new MaskMarkItem { Name = "TNX QSL", When = MaskMarkWhen.QslNotReceived, Enabled = false });
    }
}

/// <summary>How a card run leaves the printer: the value stored and its label.</summary>
public static class QslCardFeed
{
    /// <summary>
    /// This is the empty string so that a Feed never set (default "") means ask per card.
    /// </summary>
    public const string AskPerCard = "";          // ask for each card

    public const string Batch = "batch";          // one job for all cards

    public const string Automatic = "auto";       // one job per card

    public static readonly (string Key, string Label)[] Choices =
    {
        (AskPerCard, "Ask per card (click Print for each card)"),
        (Batch, "Batch (all cards in one print job)"),
        (Automatic, "Automatic (one job per card, no clicks)")
    };

    /// <summary>
    /// The match is ordinal and case-sensitive. Null, unknown values and "Batch" all become
    /// AskPerCard.
    /// </summary>
    public static string Norm(string feed) => feed is Batch or Automatic ? feed : AskPerCard;
}

/// <summary>Whether a Windows print queue still holds the job it was sent: a job the printer
/// stopped half way through is still there as far as everything else is concerned.</summary>
public static class PrintQueue
{
    /// <summary>
    /// The field order and types must match the Win32 JOB_INFO_1 record. The trailing ushorts are
    /// its SYSTEMTIME laid out flat. Marshal.SizeOf of this struct is the stride between records.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct JOB_INFO_1
    {
        public uint JobId;
        public string? pPrinterName, pMachineName, pUserName, pDocument, pDatatype, pStatus;
        public uint Status, Priority, Position, TotalPages, PagesPrinted;
        public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    internal static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", EntryPoint = "EnumJobsW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumJobs(IntPtr hPrinter, uint firstJob, uint noJobs, uint level,
        IntPtr pJob, int cbBuf, out int pcbNeeded, out int pcReturned);

    [DllImport("winspool.drv", EntryPoint = "GetPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetPrinter(IntPtr hPrinter, int level, IntPtr pPrinter, int cbBuf, out int pcbNeeded);

    /// <summary>Yes/no, or null when the queue could not be read: it may just be unreadable.</summary>
    public static bool? Contains(string printerName, string documentName) => Look(printerName, documentName)?.InQueue;

    /// <summary>What Windows says about the job and about the printer as a whole:
    /// paper in the wrong tray, out of paper, door open, the printer paused...</summary>
    public static QueueLook? Look(string printerName, string documentName)
    {
        // With no printer or no document name there is nothing to look up, so the result is
        // "unknown".
        if (string.IsNullOrEmpty(printerName) || string.IsNullOrEmpty(documentName)) return null;
        // When OpenPrinter fails, the try is never entered, so ClosePrinter is never called on a
        // handle that was not opened.
        if (!OpenPrinter(printerName, out IntPtr handle, IntPtr.Zero)) return null;
        IntPtr buf = IntPtr.Zero;
        try
        {
            // Printer status is read first, so an empty queue still reports paper or door
            // problems.
            var look = new QueueLook { PrinterStatus = PrinterStatusOf(handle) };
            // This call has no buffer and only asks for the size needed, so its own failure is
            // expected. A needed size of 0 means no jobs, and InQueue stays false.
            EnumJobs(handle, 0, 999, 1, IntPtr.Zero, 0, out int needed, out _);
            if (needed == 0) return look;
            buf = Marshal.AllocHGlobal(needed);
            // The queue can grow between the two calls. The second call then fails, and the result
            // is "unknown" rather than "not queued".
            if (!EnumJobs(handle, 0, 999, 1, buf, needed, out _, out int returned)) return null;
            int size = Marshal.SizeOf<JOB_INFO_1>();
            for (int i = 0; i < returned; i++)
            {
                // Records sit back to back at the start of buf. Their strings point into the same
                // buffer, so they are read before it is freed.
                var job = Marshal.PtrToStructure<JOB_INFO_1>(buf + i * size);
                // The first job with exactly this name wins. Later jobs with the same name are
                // ignored.
                if (!string.Equals(job.pDocument, documentName, StringComparison.Ordinal)) continue;
                look.InQueue = true;
                look.JobStatus = job.Status;
                look.JobText = job.pStatus ?? "";
                look.PagesPrinted = (int)job.PagesPrinted;
                look.TotalPages = (int)job.TotalPages;
                break;
            }
            return look;
        }
        catch
        {
            // Any failure means "unknown", never "not in the queue".
            return null;
        }
        finally
        {
            if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
            ClosePrinter(handle);
        }
    }

    /// <summary>
    /// The result is ("", "") whenever the printer cannot be opened or read.
    /// </summary>
    public static (string Driver, string Port) DriverAndPort(string printerName)
    {
        if (string.IsNullOrEmpty(printerName) || !OpenPrinter(printerName, out IntPtr handle, IntPtr.Zero)) return ("", "");
        IntPtr buf = IntPtr.Zero;
        try
        {
            GetPrinter(handle, 2, IntPtr.Zero, 0, out int need);
            // At least five pointer fields are needed to read field 4.
            if (need < IntPtr.Size * 5) return ("", "");
            buf = Marshal.AllocHGlobal(need);
            if (!GetPrinter(handle, 2, buf, need, out _)) return ("", "");
            // This reads pointer field i from the start of the PRINTER_INFO_2 record, and a null
            // string pointer becomes "".
            string S(int i) => Marshal.PtrToStringUni(Marshal.ReadIntPtr(buf, i * IntPtr.Size)) ?? "";
            // PRINTER_INFO_2: pPortName is pointer field 3, pDriverName pointer field 4
            return (S(4), S(3));
        }
        catch { return ("", ""); }
        finally
        {
            if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
            ClosePrinter(handle);
        }
    }

    /// <summary>Printer-wide status bits (PRINTER_INFO_6), 0 when it cannot be read.</summary>
    private static uint PrinterStatusOf(IntPtr h)
    {
        IntPtr buf = IntPtr.Zero;
        try
        {
            GetPrinter(h, 6, IntPtr.Zero, 0, out int need);
            // PRINTER_INFO_6 is one 32-bit status value. Anything shorter cannot hold it.
            if (need < 4) return 0;
            buf = Marshal.AllocHGlobal(need);
            // A failed read gives 0, which looks the same as a printer with no status bits.
            return GetPrinter(h, 6, buf, need, out _) ? (uint)Marshal.ReadInt32(buf) : 0u;
        }
        catch
        {
            return 0;
        }
        finally
        {
            if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
        }
    }
}

/// <summary>What Windows reports about one spooled job and about the printer it waits in.</summary>
public sealed class QueueLook
{
    public bool InQueue;
    public uint JobStatus;
    public uint PrinterStatus;
    public int PagesPrinted, TotalPages;
    public string JobText = "";

    /// <summary>
    /// Array order sets the order of the words in Problem.
    /// </summary>
    private static readonly (uint Bit, string Words)[] JobProblems =
    {
        (0x00000040, "paper out"),
        (0x00000400, "needs attention at the printer"),
        (0x00000002, "error"),
        (0x00000020, "offline"),
        (0x00000200, "blocked by the driver"),
        (0x00000001, "this job is paused in Windows"),
    };

    private static readonly (uint Bit, string Words)[] PrinterProblems =
    {
        (0x00000010, "paper out"),
        (0x00000008, "paper jam"),
        (0x00000040, "paper problem"),
        (0x00400000, "door open"),
        (0x00040000, "out of toner"),
        (0x00000800, "output tray full"),
        (0x00100000, "needs attention at the printer"),
        (0x00000080, "offline"),
        (0x00001000, "not available"),
        (0x00000002, "error"),
        (0x00200000, "out of memory"),
        (0x00000001, "the printer is paused in Windows"),
    };

    private static readonly (uint Bit, string Words)[] JobActivity =
    {
        (0x00000010, "printing"),
        (0x00000008, "spooling"),
        (0x00000004, "being deleted"),
    };

    private static readonly (uint Bit, string Words)[] PrinterActivity =
    {
        (0x00000020, "waiting for paper in manual feed"),
        (0x00010000, "warming up"),
        (0x00008000, "initializing"),
        (0x00004000, "processing"),
        (0x00000400, "printing"),
        (0x00002000, "waiting"),
        (0x01000000, "power save"),
    };

    /// <summary>
    /// Matching labels from every set are joined in order, and repeated words are dropped. For
    /// example, job bit 0x40 and printer bit 0x10 give "paper out" once.
    /// </summary>
    private static string Words(params ((uint Bit, string Words)[] Set, uint Flags)[] sets) =>
        string.Join(", ", sets.SelectMany(s => s.Set.Where(x => (s.Flags & x.Bit) != 0)
            .Select(x => x.Words)).Distinct());

    /// <summary>What the printer has run into. The same words are reported only once.</summary>
    public string Problem
    {
        get
        {
            // Job bits count only while the job is found in the queue.
            string problem = Words(
                (JobProblems, InQueue ? JobStatus : 0),
                (PrinterProblems, PrinterStatus));
            string job = JobText.Trim();
            // A mishap's own words only where they say more than the list above can.
            if (job.Length > 0 && (JobStatus & (0x00000002u | 0x00000020u | 0x00000040u |
                0x00000200u | 0x00000400u)) != 0 &&
                !problem.Contains(job, StringComparison.OrdinalIgnoreCase))
            {
                problem = problem.Length > 0 ? problem + " - " + job : job;
            }
            return problem;
        }
    }

    /// <summary>What the printer is busy with right now, built the same way as Problem.</summary>
    public string Activity
    {
        get
        {
            string doing = Words(
                (JobActivity, InQueue ? JobStatus : 0),
                (PrinterActivity, PrinterStatus));
            // Pages are shown only for a queued job with a known page total. The printed count is
            // capped at the total: 3 printed of 2 shows "page 2 of 2 done".
            if (InQueue && TotalPages > 0)
            {
                doing = (doing.Length > 0 ? doing + ", " : "") +
                    $"page {Math.Min(PagesPrinted, TotalPages)} of {TotalPages} done";
            }
            return doing;
        }
    }
}
