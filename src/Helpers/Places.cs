/*
 * Resolves the app data and documents folders. When QSLPRINT_HOME is set and non-empty, they are
 * its "appdata" and "documents" subfolders; otherwise each is a folder named after the app under
 * the user's application data or Documents folder.
 */
using System;
using System.IO;

namespace SysaBex.Helpers
{
    public static class Places
    {
        private static string? Home =>
            Environment.GetEnvironmentVariable("QSLPRINT_HOME") is { Length: > 0 } h ? h : null;

        public static string AppData =>
            Home is { } h ? Path.Combine(h, "appdata")
                          : Path.Combine(
                                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                Branding.AppName)!;

        public static string Documents =>
            Home is { } h ? Path.Combine(h, "documents")
                          : Path.Combine(
                                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                                Branding.AppName)!;
    }
}
