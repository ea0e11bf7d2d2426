/*
 * Holds the section names IniFile matches against '[name]' headers, and the match is
 * case-sensitive, so '[server]' is not SERVER. MCPSOFF and LOGIN equal the literals the
 * IniFile(string, bool) constructor tests: the first makes it read the client ini beside the
 * assembly, throwing if that file is absent, and the second makes it write ServerName first.
 */
namespace HPConfiguration
{
    public class Sections
    {
        public const string SERVER = "Server";
        public const string ENVIRONMENT = "env";
        public const string TAB = "Tab";
        public const string WEBSHARE = "Webshare";
        public const string EMAIL = "email";
        public const string TZO = "TZO";
        public const string HEALTHMON = "HealthMon";
        public const string SNAPFISH = "Snapfish";
        public const string MCPC = "MCPC";
        public const string TORRALIO = "TORRALIO";
        public const string LOGIN = "Login";
        public const string SHELL = "ShellIntegration";
        public const string CONTROLCENTER = "ControlCenter";
        public const string ITUNESAGGR = "iTunesContentAggregator";
        public const string MCPSOFF = "MCPSOffloader";
        public const string PRODUCTINFO = "ProductInfo";
        public const string SERVERS = "Servers";
        public const string LANGUAGE = "Language";

        // firefly
        public const string FIREFLY_GENERAL = "general";
    }
}
