using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SysaBex.Helpers
{
    // The strips along each paper edge (mm) that a printer cannot print on.
    public sealed class PrinterEdges
    {
        public float Left { get; set; }
        public float Top { get; set; }
        public float Right { get; set; }
        public float Bottom { get; set; }
        public bool Any => Left > 0 || Top > 0 || Right > 0 || Bottom > 0;
        public static readonly PrinterEdges None = new();
    }

    public static class PrinterEdge
    {
        /// <summary>
        /// The printer's hard margins for the named paper (its default paper when blank), portrait.
        /// None when the printer or the paper tells nothing.
        /// </summary>
        public static PrinterEdges Read(string printerName, string paperName)
        {
            if (string.IsNullOrEmpty(printerName)) return PrinterEdges.None;
            try
            {
                var ps = new PrinterSettings { PrinterName = printerName };
                if (!ps.IsValid) return PrinterEdges.None;
                var page = ps.DefaultPageSettings;
                if (!string.IsNullOrWhiteSpace(paperName))
                    foreach (PaperSize p in ps.PaperSizes)
                        if (string.Equals(p.PaperName, paperName, StringComparison.OrdinalIgnoreCase))
                        { page.PaperSize = p; break; }
                page.Landscape = false;
                // Hundredths of an inch. The far margins are what the printable area leaves of the
                // sheet; a driver that reports no printable area says nothing about them.
                var b = page.Bounds;
                var area = page.PrintableArea;
                float left = page.HardMarginX, top = page.HardMarginY;
                float right = area.Width > 0 ? b.Width - area.Width - left : 0;
                float bottom = area.Height > 0 ? b.Height - area.Height - top : 0;
                var e = new PrinterEdges
                {
                    Left = Math.Max(0, left) * 0.254f,
                    Top = Math.Max(0, top) * 0.254f,
                    Right = Math.Max(0, right) * 0.254f,
                    Bottom = Math.Max(0, bottom) * 0.254f,
                };
                return e.Any ? e : PrinterEdges.None;
            }
            catch (Exception ex)
            {
                AppLogger.App.Warn($"Printable area of '{printerName}' unreadable: {ex.Message}");
                return PrinterEdges.None;
            }
        }
    }

    // The Windows print spooler's word for the printer's own calls (winspool.drv), as PrintQueue does.
    internal static class Spooler
    {
        public const ushort DC_MEDIATYPENAMES = 34, DC_MEDIATYPES = 35;
        public const int DM_OUT_BUFFER = 2, DM_IN_PROMPT = 4, DM_IN_BUFFER = 8;
        public const int IDOK = 1;

        [DllImport("winspool.drv", EntryPoint = "DeviceCapabilitiesW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int DeviceCapabilities(string pDevice, string? pPort, ushort fwCapability, IntPtr pOutput, IntPtr pDevMode);

        [DllImport("winspool.drv", EntryPoint = "DocumentPropertiesW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int DocumentProperties(IntPtr hWnd, IntPtr hPrinter, string pDeviceName,
            IntPtr pDevModeOutput, IntPtr pDevModeInput, int fMode);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        public static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GlobalFree(IntPtr hMem);

        // Where the spooler is missing (not Windows) its calls end in these.
        public static bool Missing(Exception ex) => ex is DllNotFoundException or EntryPointNotFoundException;
    }

    // The printer's paper types (plain, labels, glossy...), which .NET does not list.
    public static class PrinterMedia
    {
        public sealed class Item
        {
            public string Name { get; set; } = "";
            public int Id { get; set; }
        }

        /// <summary>The paper types the driver offers; empty when it offers none or cannot be asked.</summary>
        public static List<Item> List(string printerName)
        {
            var items = new List<Item>();
            if (string.IsNullOrEmpty(printerName)) return items;
            IntPtr names = IntPtr.Zero, ids = IntPtr.Zero;
            try
            {
                var port = PrintQueue.DriverAndPort(printerName).Port;
                int n = Spooler.DeviceCapabilities(printerName, port, Spooler.DC_MEDIATYPENAMES, IntPtr.Zero, IntPtr.Zero);
                if (n <= 0) return items;
                // Each name is a fixed 64 characters; the ids come as a list of DWORDs in the same order.
                names = Marshal.AllocHGlobal(n * 64 * 2);
                ids = Marshal.AllocHGlobal(n * 4);
                if (Spooler.DeviceCapabilities(printerName, port, Spooler.DC_MEDIATYPENAMES, names, IntPtr.Zero) != n ||
                    Spooler.DeviceCapabilities(printerName, port, Spooler.DC_MEDIATYPES, ids, IntPtr.Zero) != n)
                    return items;
                for (int i = 0; i < n; i++)
                {
                    var name = (Marshal.PtrToStringUni(names + i * 128, 64) ?? "").TrimEnd('\0').Trim();
                    if (name.Length > 0) items.Add(new Item { Name = name, Id = Marshal.ReadInt32(ids, i * 4) });
                }
            }
            catch (Exception ex) when (Spooler.Missing(ex))
            {
                AppLogger.App.Info($"Paper types of '{printerName}': no Windows print spooler here, none listed.");
            }
            catch (Exception ex)
            {
                AppLogger.App.Warn($"Paper types of '{printerName}' unreadable: {ex.Message}");
            }
            finally
            {
                if (names != IntPtr.Zero) Marshal.FreeHGlobal(names);
                if (ids != IntPtr.Zero) Marshal.FreeHGlobal(ids);
            }
            return items;
        }

        /// <summary>Sets the named paper type in the job's driver settings; a blank name or one the
        /// driver does not list leaves them as they are.</summary>
        public static void Apply(PrintDocument doc, string? mediaTypeName)
        {
            if (string.IsNullOrWhiteSpace(mediaTypeName)) return;
            var printer = doc.PrinterSettings.PrinterName;
            var item = List(printer).Find(m => string.Equals(m.Name, mediaTypeName, StringComparison.OrdinalIgnoreCase));
            if (item == null)
            {
                AppLogger.QslPrint.Warn($"Paper type '{mediaTypeName}' not set: '{printer}' does not offer it here.");
                return;
            }
            try
            {
                // DEVMODEW: dmFields at byte 72, dmMediaType at byte 196; DM_MEDIATYPE marks it as set.
                const int fieldsAt = 72, mediaAt = 196, DM_MEDIATYPE = 0x02000000;
                IntPtr h = doc.PrinterSettings.GetHdevmode(doc.DefaultPageSettings);
                try
                {
                    IntPtr p = Spooler.GlobalLock(h);
                    Marshal.WriteInt32(p, mediaAt, item.Id);
                    Marshal.WriteInt32(p, fieldsAt, Marshal.ReadInt32(p, fieldsAt) | DM_MEDIATYPE);
                    Spooler.GlobalUnlock(h);
                    doc.PrinterSettings.SetHdevmode(h);
                    doc.DefaultPageSettings.SetHdevmode(h);
                }
                finally { Spooler.GlobalFree(h); }
            }
            catch (Exception ex)
            {
                AppLogger.QslPrint.Warn($"Paper type '{mediaTypeName}' not set: {ex.Message}");
            }
        }
    }

    // The printer driver's own settings dialog.
    public static class PrinterProperties
    {
        /// <summary>
        /// Opens the driver's dialog on the saved settings (the driver's defaults when none) and
        /// returns the chosen settings as base64, or null when cancelled or when the dialog cannot
        /// be opened - the user is told why then.
        /// </summary>
        public static string? Show(IntPtr owner, string printerName, string devModeBase64)
        {
            IntPtr handle = IntPtr.Zero, input = IntPtr.Zero, output = IntPtr.Zero;
            try
            {
                if (!PrintQueue.OpenPrinter(printerName, out handle, IntPtr.Zero))
                {
                    handle = IntPtr.Zero;
                    Tell(owner, $"The printer '{printerName}' cannot be opened.");
                    return null;
                }
                int size = Spooler.DocumentProperties(owner, handle, printerName, IntPtr.Zero, IntPtr.Zero, 0);
                if (size <= 0)
                {
                    Tell(owner, $"The driver of '{printerName}' offers no settings.");
                    return null;
                }
                output = Marshal.AllocHGlobal(size);
                // The saved settings go in as they were saved; the driver takes what still fits.
                byte[] saved = Array.Empty<byte>();
                try { if (!string.IsNullOrEmpty(devModeBase64)) saved = Convert.FromBase64String(devModeBase64); }
                catch (FormatException) { }
                int mode = Spooler.DM_IN_PROMPT | Spooler.DM_OUT_BUFFER;
                if (saved.Length > 0)
                {
                    input = Marshal.AllocHGlobal(Math.Max(size, saved.Length));
                    Marshal.Copy(saved, 0, input, saved.Length);
                    mode |= Spooler.DM_IN_BUFFER;
                }
                int answer = Spooler.DocumentProperties(owner, handle, printerName, output, input, mode);
                if (answer < 0) Tell(owner, $"The driver of '{printerName}' could not show its settings.");
                if (answer != Spooler.IDOK) return null;
                var bytes = new byte[size];
                Marshal.Copy(output, bytes, 0, size);
                return Convert.ToBase64String(bytes);
            }
            catch (Exception ex) when (Spooler.Missing(ex))
            {
                AppLogger.App.Info($"Printer setup for '{printerName}': no Windows print spooler here.");
                Tell(owner, "The printer driver's settings dialog cannot be opened: the Windows print spooler is not available on this computer.");
                return null;
            }
            catch (Exception ex)
            {
                AppLogger.App.Exception($"Printer setup for '{printerName}'", ex);
                Tell(owner, "The printer driver's settings dialog could not be opened: " + ex.Message);
                return null;
            }
            finally
            {
                if (input != IntPtr.Zero) Marshal.FreeHGlobal(input);
                if (output != IntPtr.Zero) Marshal.FreeHGlobal(output);
                if (handle != IntPtr.Zero) PrintQueue.ClosePrinter(handle);
            }
        }

        private static void Tell(IntPtr owner, string text)
        {
            var win = Control.FromHandle(owner);
            if (win != null) MessageBox.Show(win, text, "Printer setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else MessageBox.Show(text, "Printer setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
