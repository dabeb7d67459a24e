namespace QSLPrint;

// SKELETON - to be filled.
public static class SplashForm
{
    public static Image? Logo(string name) => null;
}
