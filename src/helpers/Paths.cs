using System;
using System.IO;

namespace TalreVik.Helpers
{
    // Locations of the RAGE:MP game files, beside the program.
    public static class Paths
    {
        /// <summary>
        /// All game files live under the program's base directory, so they move with the program.
        /// </summary>
        public static string RagempDir { get; } = Path.Combine(AppContext.BaseDirectory, "RAGEMP");
        public static string RagempClientExe { get; } = Path.Combine(RagempDir, "ragemp_v.exe");
        public static string VersionPath { get; } = Path.Combine(RagempDir, "version.txt");
    }
}
