/*
 * Finds the folder holding libvlc.dll and its plugins folder by probing fixed layouts under the
 * app's base directory in priority order.
 */
using System;
using System.IO;

namespace ObreVia.UI.Helpers
{
    internal static class LibVlcLocator
    {
        public static bool TryResolve(out string libDir, out string pluginsDir)
        {
            var baseDir = AppContext.BaseDirectory;

            // Only the process bitness picks the subfolder name, so a 32-bit process never looks
            // in win-x64 folders.
            var arch = Environment.Is64BitProcess ? "win-x64" : "win-x86";

            var candidates = new[]
            {
                // 1) Next to the EXE (publisher placed libvlc\)
                (libDir: Path.Combine(baseDir, "libvlc"),
                 plugins: Path.Combine(baseDir, "libvlc", "plugins")),
                 (libDir: Path.Combine(baseDir, "libvlc", arch),
                 plugins: Path.Combine(baseDir, "libvlc", arch, "plugins")),

                // 2) NuGet native assets
                (libDir: Path.Combine(baseDir, "runtimes", arch, "native"),
                 plugins: Path.Combine(baseDir, "runtimes", arch, "native", "plugins")),

                // 3) (Optional) Explicit native folders some deployments use
                (libDir: Path.Combine(baseDir, arch, "libvlc"),
                 plugins: Path.Combine(baseDir, arch, "libvlc", "plugins")),

                // 4) (Rare) If you copied straight to output root
                (libDir: baseDir,
                 plugins: Path.Combine(baseDir, "plugins")),
            };

            foreach (var c in candidates)
            {
                // A candidate counts only if both libvlc.dll and the plugins folder exist. The
                // first match wins, so the bare base directory is tried last.
                if (File.Exists(Path.Combine(c.libDir, "libvlc.dll")) && Directory.Exists(c.plugins))
                {
                    libDir = c.libDir;
                    pluginsDir = c.plugins;
                    return true;
                }
            }

            // The out parameters must be assigned on every path; empty strings with false tell
            // callers that no layout matched.
            libDir = pluginsDir = "";
            return false;
        }
    }
}
