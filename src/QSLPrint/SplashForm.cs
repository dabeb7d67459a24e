namespace QSLPrint;

/// <summary>
/// Of the start-up splash only its logo loader is used: the About dialog shows the same picture.
/// </summary>
public static class SplashForm
{
    /// <summary>An image compiled into the program under its LogicalName, null when there is none.</summary>
    public static Image? Logo(string name)
    {
        var s = typeof(SplashForm).Assembly.GetManifestResourceStream(name);
        // The stream stays open: GDI+ reads from it for as long as the image lives.
        return s == null ? null : Image.FromStream(s);
    }
}
