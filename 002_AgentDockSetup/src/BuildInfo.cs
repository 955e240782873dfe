/*
 * Holds the constant product metadata for the setup program: the version strings, the display
 * text, the per-user uninstall registry path, and the file names that go into the install folder.
 */
namespace AgentDockSetup
{
    /// <summary>Product metadata.</summary>
    static class BuildInfo
    {
        public const string Version = "1.8.1";
        public const string FileVersion = "1.8.1.0";

        public const string AppName = "AgentDock";
        public const string Publisher = "Cysabex Labs";
        public const string Copyright = "© 2026 Cysabex Labs";
        public const string AboutUrl = "https://evvavio.example/apps/agentdock/";
        public const string Description = "Run AI coding agents side by side on Windows";

        /// <summary>Per-user uninstall key.</summary>
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\AgentDock";

        public const string ExeName = "AgentDock.exe";
        public const string UninstallerName = "Uninstall.exe";
        /// <summary>
        /// File name of the install list kept in the install folder; the wizard takes a folder
        /// holding this file or the app executable as an earlier install, not as a folder with
        /// unrelated files.
        /// </summary>
        public const string FileListName = "uninstall.dat";
        /// <summary>
        /// Header text for the install list; a reader of the list can use it to recognise the
        /// format.
        /// </summary>
        public const string FileListHeader = "AgentDock uninstall list v1";

        /// <summary>User data location.</summary>
        public const string DataFolderHint = @"%LOCALAPPDATA%\" + AppName;
    }
}
