/*
 * Names the app and its ADIF fields. The program id tag carries the name's length, giving
 * "<PROGRAMID:8>QSLPrint".
 */
namespace SysaBex.Helpers
{
    internal static class Branding
    {
        public const string AppName            = "QSLPrint";

        public const string AdifFieldPrefix    = "APP_SYSABEX_";

        public static string AdifProgramIdTag => "<PROGRAMID:" + AppName.Length + ">" + AppName;

        internal static class Legacy
        {
            public const string AdifLocationField = "APP_MINIBOOK_MY_LOCATION";
        }
    }
}
