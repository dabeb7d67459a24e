using SysaBex.Models;

namespace QSLPrint;

/// <summary>One QSO in the work list: the QSO itself, the file it came from and whether it was printed here.</summary>
public sealed class Entry
{
    public QsoRecord Qso { get; set; } = new QsoRecord();
    public string Source { get; set; } = "";
    public bool Printed { get; set; }
}
