using System;
using System.Collections.Generic;
using System.Drawing.Printing;

namespace SysaBex.Helpers
{
    // SKELETON - to be filled.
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
        public static PrinterEdges Read(string printerName, string paperName) => PrinterEdges.None;
    }

    public static class PrinterMedia
    {
        public sealed class Item { public string Name { get; set; } = ""; }
        public static List<Item> List(string printerName) => new();
        public static void Apply(PrintDocument doc, string? mediaTypeName) { }
    }

    public static class PrinterProperties
    {
        public static string? Show(IntPtr owner, string printerName, string devModeBase64) => null;
    }
}
