using System.IO;

namespace SysaBex.Helpers;

/// <summary>
/// One sub-folder of the Export folder per kind of file.
/// </summary>
public static class ExportFolders
{
    /// <summary>The name of the folder a kind of file is written into.</summary>
    public static string Name(ExportTopic t) => t switch
    {
        ExportTopic.Adif => "ADIF",
        ExportTopic.Cabrillo => "Cabrillo",
        ExportTopic.QslTemplates => "QSL templates",
        ExportTopic.Macros => "Macros",
        ExportTopic.Messages => "Messages",
        ExportTopic.Activations => "Activations",
        _ => t.ToString(),
    };

    /// <summary>
    /// The folder under the Export folder. Nothing is created: the name of where it would be, so a
    /// caller that only needs the path does not leave empty folders behind.
    /// </summary>
    public static string For(ExportTopic t) => Path.Combine(AppSettings.ExportFolder, Name(t));

    /// <summary>
    /// The folder for a kind of QSL file: the topic's own folder, with the kind's sub-folder beneath it.
    /// </summary>
    public static string For(ExportTopic t, string kind) => Path.Combine(For(t), QslSub(kind));

    /// <summary>
    /// The sub-folder a kind of file is written into (see <see cref="For(ExportTopic,string)"/>).
    /// </summary>
    public static string QslSub(string kind) => kind switch
    {
        "qsl-card" => "cards",
        "qsl-sheet" => "sheets",
        _ => "labels",
    };

    /// <summary>
    /// <see cref="Ensure(ExportTopic)"/>, down a level: the folder a kind of file goes into (see <see cref="For(ExportTopic,string)"/>).
    /// </summary>
    public static string Ensure(ExportTopic t, string kind)
    {
        // On failure this falls back on the topic folder, and from there on the Export folder,
        // through Ensure(ExportTopic).
        string dir = For(t, kind);
        // CreateDirectory returns quietly when the folder already exists, so an existing folder is
        // simply returned.
        try { Directory.CreateDirectory(dir); return dir; }
        catch { return Ensure(t); }
    }

    /// <summary>
    /// The folder a kind of file is written into, created. Falls back on the Export folder itself when it cannot be
    /// created, so an export the user asked for still lands somewhere.
    /// </summary>
    public static string Ensure(ExportTopic t)
    {
        string dir = For(t);
        try { Directory.CreateDirectory(dir); return dir; }
        catch
        {
            // This is the last resort. An empty string means no folder could be created, and
            // callers must handle that.
            try { Directory.CreateDirectory(AppSettings.ExportFolder); return AppSettings.ExportFolder; }
            catch { return ""; }
        }
    }
}
