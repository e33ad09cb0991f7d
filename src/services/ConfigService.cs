/*
 * Loads the launcher settings once, on the first use of ConfigService, and shares that single
 * mutable LauncherConfig through Current. Any change made to Current is seen by all code that
 * reads it afterwards.
 */
using System;
using System.IO;
using System.Text.Json;

namespace TalreVik.Services
{
    // Launcher settings, read from config.json beside the program.
    public sealed class LauncherConfig
    {
        public string ApiBase { get; set; } = "";
        public string GithubManifest { get; set; } = ""; // GitHub update manifest address
        public string RagempZip { get; set; } = "";
        public string UpdateZip { get; set; } = "";
        public bool GameUpdateFromGithub { get; set; }
        public bool AutoUpdate { get; set; } = true;
        public int DownloadLimit { get; set; } // KB/s, 0 = no limit
        public string ConnectTarget { get; set; } = "";
        public string LaunchOptions { get; set; } = "";
    }

    public static class ConfigService
    {
        private static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "config.json");

        /// <summary>
        /// Loaded by the static initializer, so a malformed file throws TypeInitializationException
        /// at first access. The default serializer options match names case-sensitively, so keys
        /// must read "ApiBase" and so on, and a JSON null gives the defaults.
        /// </summary>
        public static LauncherConfig Current { get; } = Load();

        // A missing file gives the defaults.
        private static LauncherConfig Load()
            => File.Exists(ConfigPath)
                ? JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(ConfigPath)) ?? new LauncherConfig()
                : new LauncherConfig();
    }
}
