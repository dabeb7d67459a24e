namespace SysaBex.Helpers;

public static class ToolTipExtensions
{
    /// <summary>Sets the tooltip of a control.</summary>
    public static void Tip(this ToolTip tips, Control control, string text) => tips.SetToolTip(control, text);
}
