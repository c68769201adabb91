using System.Diagnostics;

namespace ObreVia.UI.Helpers
{
    internal static class BundleManager
    {
        public static string GetBaseDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Rennono","Fusion","runtime");

        /// <summary>
        /// Relaunches this executable with DOTNET_BUNDLE_EXTRACT_BASE_DIR set so the single-file
        /// bundle unpacks under GetBaseDir, then exits this process.
        /// </summary>
        internal static void BundleExtractBaseDirPath()
        {
            string baseDir = BundleManager.GetBaseDir;
            string? currentEnvironmentVariable = Environment.GetEnvironmentVariable("DOTNET_BUNDLE_EXTRACT_BASE_DIR");
            // The child already has the variable, so it returns here instead of spawning again.
            if (StringComparer.OrdinalIgnoreCase.Equals(currentEnvironmentVariable, baseDir))
                return; //Do not respawn infinitely in case of failure

            //First bundle process, spawn another child process that sets the environment variable
            //Re-create exactly the same process, everything is the same, but with one additionall environment variable
            Directory.CreateDirectory(baseDir);
            ProcessStartInfo processStartInfo = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
            processStartInfo.Environment["DOTNET_BUNDLE_EXTRACT_BASE_DIR"] = baseDir;
            // Index 0 is the executable itself; only the real arguments are passed on.
            foreach (string arg in Environment.GetCommandLineArgs()[1..])
                processStartInfo.ArgumentList.Add(arg);

            Process.Start(processStartInfo);
            // Exits with code 0 without waiting for the child.
            Environment.Exit(0); //Intentional Exit to block the application from continuing to run while parent process exists
        }

        /// <summary>
        /// Deletes previous app versions from the bundle extraction folder.
        /// Default: keep only the active version; remove all older ones.
        /// </summary>
        public static void CleanupOldExtractedVersions()
        {
            // Runs on a pool thread so startup is not held up by disk work; any exception stays
            // inside the task.
            Task.Run(() => 
            {
                // keepNewest of 1 means the active folder alone uses up the quota only if it sorts
                // first; otherwise one extra newest folder is kept too.
                CleanupOldExtractedVersions(BundleManager.GetBaseDir, 1, TimeSpan.FromMinutes(5));
            });            
        }
        
        private static void CleanupOldExtractedVersions(
            string? baseDir = null,
            int keepNewest = 2,
            TimeSpan? protectYoungerThan = null)
        {
            protectYoungerThan ??= TimeSpan.FromMinutes(5);
            baseDir ??= Environment.GetEnvironmentVariable("DOTNET_BUNDLE_EXTRACT_BASE_DIR") ?? BundleManager.GetBaseDir;

            string appName = Path.GetFileNameWithoutExtension(Environment.ProcessPath!);
            string appRoot = Path.Combine(baseDir, appName);

            // When the expected app folder is missing, the folder holding the running version is
            // used as the root instead, but only inside the extraction folder: outside it, as in a
            // plain install folder, that parent holds other programs and data.
            if (!Directory.Exists(appRoot))
            {
                // Fallback: use the parent of the current base directory
                DirectoryInfo parent = new DirectoryInfo(AppContext.BaseDirectory);
                string? tempDir = parent.Parent?.FullName;
                if (!string.IsNullOrEmpty(tempDir) && Directory.Exists(tempDir)
                    && Normalize(tempDir).StartsWith(Normalize(baseDir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    appRoot = tempDir;
                }
                else
                {
                    return;
                }
            }

            if (!Directory.Exists(appRoot)) return;

            // Active version folder (don’t rely on a strict naming scheme)
            string activeDir = Normalize(AppContext.BaseDirectory);

            // Newest first; folders whose time can't be read get MinValue and sort last.
            var candidates = new DirectoryInfo(appRoot)
                .EnumerateDirectories()
                .OrderByDescending(d => SafeLastWrite(d))
                .ToList();

            int kept = 0;

            foreach (DirectoryInfo dir in candidates)
            {
                // Always keep the in-use directory
                if (string.Equals(Normalize(dir.FullName), activeDir, StringComparison.OrdinalIgnoreCase))
                {
                    kept++;
                    continue;
                }

                // Always keep N newest
                if (kept < keepNewest)
                {
                    kept++;
                    continue;
                }

                // Respect protection window (avoid touching very fresh folders)
                if (DateTime.UtcNow - SafeLastWrite(dir) < protectYoungerThan)
                {
                    continue;
                }

                TryDeleteRecursive(dir);
                // we don’t bump 'kept' for deleted folders
            }
        }

        private static DateTime SafeLastWrite(DirectoryInfo d)
        {
            try { return d.LastWriteTimeUtc; } catch { return DateTime.MinValue; }
        }

        private static string Normalize(string path)
            => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        private static void TryDeleteRecursive(DirectoryInfo dir)
        {
            // Clears read-only and similar flags that would make Delete fail.
            static void ClearAttributes(DirectoryInfo di)
            {
                foreach (var fsi in di.EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
                {
                    try { fsi.Attributes = FileAttributes.Normal; } catch { }
                }
            }

            // A few retries to wait out Defender/indexers
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    ClearAttributes(dir);
                    dir.Delete(recursive: true);
                    break;
                }
                catch (IOException)
                {
                    System.Threading.Thread.Sleep(200);
                }
                catch (UnauthorizedAccessException)
                {
                    System.Threading.Thread.Sleep(200);
                }
                catch
                {
                    // Give up silently; cleanup is best-effort
                    break;
                }
            }
        }
    }
}
