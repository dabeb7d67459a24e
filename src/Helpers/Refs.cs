namespace SysaBex.Helpers;

// SKELETON - to be filled.
public static class Refs
{
    public static List<string> Split(string? value) => new();
    public static string Join(string? value) => "";
    public static string Bare(string reference) => reference;
}
