/*
 * Resolves one data directory for the configuration, list and log files, and builds fixed paths
 * for the executable and for the bundled and installed driver. The static constructor picks the
 * directory once, in this order: the BASTION_DATA_DIR environment variable, then a --datadir=
 * command-line argument, then CommonApplicationData\BastionFirewall. If that directory cannot be
 * created, LocalApplicationData\BastionFirewall is used instead. Every data-file property combines
 * RootDir with a fixed file name, so all of them follow the same choice.
 */
using System;
using System.IO;

namespace BastionFirewall.Services
{
    /// <summary>
    /// 程序相关路径。
    /// </summary>
    public static class AppPaths
    {
        /// <summary>
        /// Assigned only in the static constructor, where it can be set twice: first to the chosen
        /// directory, then to the fallback if creation fails.
        /// </summary>
        private static readonly string RootDir;

        static AppPaths()
        {
            // 数据目录由 环境变量 / 可执行参数 决定，支持移动到任意盘（例如 E:\\BastionFirewall）。
            // 未指定时使用 ProgramData\\BastionFirewall；
            // 无法创建时退回 LocalApplicationData\\BastionFirewall。
            string? explicitDir = Environment.GetEnvironmentVariable("BASTION_DATA_DIR");
            // The command line is read only when the variable is empty or whitespace, so the
            // variable wins when both are given.
            if (string.IsNullOrWhiteSpace(explicitDir))
            {
                try
                {
                    // Any failure while reading the arguments is swallowed, and resolution falls
                    // through to the default directory.
                    var args = Environment.GetCommandLineArgs();
                    foreach (var item in args)
                    {
                        if (item != null && item.StartsWith("--datadir=", StringComparison.OrdinalIgnoreCase))
                        {
                            // Spaces are trimmed first and then quotes, so "--datadir=
                            // \"E:\\Data\" " yields E:\Data; the first matching argument wins.
                            explicitDir = item.Substring("--datadir=".Length).Trim().Trim('"');
                            break;
                        }
                    }
                }
                catch { }
            }
            // A whitespace-only value from either source counts as unset and leads to the
            // ProgramData default.
            if (!string.IsNullOrWhiteSpace(explicitDir))
            {
                RootDir = explicitDir!;
            }
            else
            {
                RootDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BastionFirewall");
            }
            try
            {
                Directory.CreateDirectory(RootDir);
            }
            catch
            {
                // The fallback replaces an explicit directory too, so a bad BASTION_DATA_DIR or
                // --datadir silently ends up under the user's local data folder.
                RootDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BastionFirewall");
                // If this also fails, RootDir keeps the fallback path anyway; directory creation
                // never makes the constructor throw.
                try { Directory.CreateDirectory(RootDir); } catch { }
            }
        }

        /// <summary>应用程序数据根目录。</summary>
        public static string Root => RootDir;

        /// <summary>本程序主配置文件。</summary>
        public static string ConfigFile => Path.Combine(RootDir, "config.json");

        /// <summary>白名单文件。</summary>
        public static string WhitelistFile => Path.Combine(RootDir, "whitelist.txt");

        /// <summary>黑名单文件。</summary>
        public static string BlacklistFile => Path.Combine(RootDir, "blacklist.txt");

        /// <summary>操作日志文件。</summary>
        public static string OperationsLogFile => Path.Combine(RootDir, "operations.log");

        /// <summary>拦截日志文件。</summary>
        public static string BlocksLogFile => Path.Combine(RootDir, "blocks.log");

        /// <summary>当前 EXE 所在目录。</summary>
        public static string ExeDirectory => AppContext.BaseDirectory;

        /// <summary>主程序路径。</summary>
        public static string ExePath => Path.Combine(AppContext.BaseDirectory, "BastionFirewall.exe");

        /// <summary>默认随包驱动路径。</summary>
        public static string DefaultDriverPath => Path.Combine(AppContext.BaseDirectory, "BastionFw.sys");

        /// <summary>系统驱动目录下的驱动路径。</summary>
        public static string InstalledDriverPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "drivers", "BastionFw.sys");
    }
}
