/*
 * Groups string constants for process names and for registry key paths and value names into nested
 * static classes. Callers read them by path, such as
 * GlobalVariable.ClientAppRegistryInfo.RegistryAutoStartKey, and as const values they are compiled
 * into each caller.
 */
namespace FileManagerGlobal_Library
{
    /// <summary>
    /// Names of the client's processes and registry entries that the uninstaller removes.
    /// </summary>
    public static class GlobalVariable
    {
        /// <summary>
        /// 更新程序的进程名
        /// </summary>
        public const string UpdateApplicationName = "FileManager_Update";

        public static class ClientAppVariable
        {
            /// <summary>
            /// 客户端程序的进程名
            /// </summary>
            public const string ClientApplicationName = "FileManager_Client";
        }

        public static class ClientAppRegistryInfo
        {
            /// <summary>
            /// Key whose value named RegistryAutoStartName marks the client to start at logon; the
            /// tests use it under Registry.LocalMachine.
            /// </summary>
            public const string RegistryAutoStartKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            /// <summary>
            /// Joined to RegistryInstallName with a backslash, giving SOFTWARE\FileManager_Client
            /// as the client's own key.
            /// </summary>
            public const string RegistryInstallKey = "SOFTWARE";
            public const string RegistryInstallName = "FileManager_Client";
            /// <summary>
            /// Parent of the uninstall entries; the client's entry is its subkey named
            /// RegistryUnInstallName.
            /// </summary>
            public const string RegistryUnInstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            public const string RegistryUnInstallName = "FileManager_Client";

            public static class AutoStartNameCollection
            {
                public const string RegistryAutoStartName = "FileManager_Client";
            }

            public static class UninstallNameCollection
            {
                /// <summary>
                /// A value name, not a key, read from the client's uninstall entry to get a folder
                /// path.
                /// </summary>
                public const string InstallLocation = "InstallLocation";
            }
        }
    }
}
