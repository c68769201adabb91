using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace ObreVia.UI.Helpers
{
    internal class FileExplorerHelper
    {
        /// <summary>
        /// Opens Windows Explorer and selects the specified file
        /// </summary>
        /// <param name="filePath">Full path to the file to select</param>
        public static void OpenExplorerAndSelectFile(string filePath)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Use /select parameter to open Explorer and highlight the file
                string arguments = $"/select,\"{filePath}\"";
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = arguments,
                    UseShellExecute = true
                });
            }
        }

        /// <summary>
        /// Sums file sizes recursively. An unreadable folder stops the count for that level and
        /// returns what was summed so far.
        /// </summary>
        public static ulong GetDirectorySize(string path)
        {
            ulong total = 0;
            try
            {
                foreach (var file in Directory.EnumerateFiles(path))
                    total += (ulong)new FileInfo(file).Length;
                foreach (var dir in Directory.EnumerateDirectories(path))
                    total += GetDirectorySize(dir);
            }
            catch (UnauthorizedAccessException)
            {
            }
            return total;
        }

    }
}
