namespace BribeVio
{
    /// <summary>
    /// The state the rest of the tool shares with CmdLet: the cancel flag a user sets, the mail
    /// server credentials, and what the last repair request and restore produced.
    /// </summary>
    class Controller
    {
        public static bool bCancelSearch = false;
        public static string CASNodeName = "";
        public static string domainName = "";
        public static string mailServerunm = "";
        public static string mailServerpassword = "";
        public static string tempLogFolderPath = "";
        public static string requestID = "";
        public static string sNewFolder = "";
    }
}
