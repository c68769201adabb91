/*
 * Formats a byte count as text in binary units, dividing by 1024 per step.
 */
namespace ObreVia.UI.Helpers
{
    public static class Extensions
    {
        static readonly string[] SizeSuffixes =
                         { "B", "KB", "MB", "GB", "TB", "PB" };

        public static string BytesToHumanReadableFileSize(this ulong bytes)
        {
            if (bytes == 0)
                return "0 B";

            var mag = 0;
            double adjustedSize = bytes;

            // The loop stops at PB, so 1536 gives "1.5 KB" while ulong.MaxValue stays at "16384
            // PB".
            while (adjustedSize >= 1024 && mag < SizeSuffixes.Length - 1)
            {
                adjustedSize /= 1024;
                mag++;
            }

            return $"{adjustedSize:0.##} {SizeSuffixes[mag]}";
        }
    }
}
