using SysaBex.Helpers;

namespace SysaBex.Forms;

// SKELETON - to be filled.
internal static class PrintTabs
{
    public static Button SaveButton() => new Button { Text = "Save" };
    public static void ShowDirty(Button b, bool dirty) { }
    public static bool Differs(object a, object? b) => true;
    public static void FramesFirst(TabControl tabs, params (Control frame, string title)[] frames) { }
    public static int NeededHeight(TabControl tabs) => 600;
}

internal static class DetailRows
{
    public static int Stack(Panel parent, int gap, Control[][] rows) => 0;
    public static void Fit(Panel detail, int height, Control list) { }
}

internal static class RowSpacing
{
    public static void FixTree(Control root, int gap, bool recurse) { }
}
