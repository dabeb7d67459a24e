namespace SysaBex.Helpers;

// SKELETON - to be filled.
public static class AdifEnums
{
    public static bool IsArrlSection(string? value) => false;
    public static bool KnowsSubdivisions(string? dxcc) => false;
    public static bool IsSubdivision(string? dxcc, string? value) => false;
    public static string ExportSubdivision(string? dxcc, string value) => value;
}
