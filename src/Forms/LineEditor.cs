using SysaBex.Helpers;

namespace SysaBex.Forms;

// SKELETON - to be filled.
internal sealed class LineEditor
{
    public Panel Root { get; } = new Panel();
    public LineEditor(Action changed, ToolTip tips) { }
    public void Bind(List<QslLabelLine> lines) { }
}
