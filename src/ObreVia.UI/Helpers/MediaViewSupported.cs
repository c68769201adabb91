/*
 * Classifies a file by its extension into a descriptor that tells the UI which processor handles
 * it, which icon and color to show and whether playback is supported. GetMediaProcessor checks
 * fixed extension lists in order, case-insensitively, and falls back to a generic file descriptor.
 */
using System.IO;
using System.Windows.Media;

namespace ObreVia.UI.Helpers
{
    internal static class MediaViewSupported
    {
        static List<string> _imageExts = new(7)
        {
            ".jpg", ".jpeg", ".png", ".gif", ".webp", ".svg", ".heic"
        };
        static List<string> _audioExts = new(1)
        {
            ".mp3"
        };
        static List<string> _videoExts = new(1)
        {
            ".mp4"
        };
        /// <summary>
        /// These containers still route to the video processor, but with a grey icon and
        /// IsPlaySupported set to false.
        /// </summary>
        static List<string> _videoUnsupported = new(2)
        {
            ".mkv", ".avi"
        };
        static List<string> _pdfExts = new(1)
        { 
            ".pdf" 
        };

        static List<string> _officeExts = new(6)
        { 
            ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx" 
        };

        /// <summary>
        /// Descriptors are built once during static initialization and returned by reference, so
        /// every file of the same kind gets the same instance. The hex strings are parsed into
        /// brushes here.
        /// </summary>
        static MediaFileInfo FileMediaInfo = new(MediaViewProcessors.None,"File", Brushes.LightSlateGray);
        static MediaFileInfo ImageMediaInfo = new(MediaViewProcessors.Image, "Image", 
                (Brush)new BrushConverter().ConvertFromString("#54BCAE"));
        static MediaFileInfo VideoMediaInfo = new(MediaViewProcessors.Video, "FileVideoOutline", 
                (Brush)new BrushConverter().ConvertFromString("#6934EF"));
        static MediaFileInfo VideoUnsupportedMediaInfo = new(MediaViewProcessors.Video, "FileVideoOutline", Brushes.LightSlateGray, false);
        static MediaFileInfo AudioMediaInfo = new(MediaViewProcessors.Audio, "Music",
                (Brush)new BrushConverter().ConvertFromString("#6934EF"));
        static MediaFileInfo PdfMediaInfo = new(MediaViewProcessors.External, "FilePdfOutline",
                (Brush)new BrushConverter().ConvertFromString("#D64545"));
        static MediaFileInfo OfficeMediaInfo = new(MediaViewProcessors.External, "FileWordOutline",
                (Brush)new BrushConverter().ConvertFromString("#1E3A5F"));
        public static MediaFileInfo GetMediaProcessor(string fileName)
        {
            if(string.IsNullOrEmpty(fileName))
                return FileMediaInfo;
            // GetExtension keeps the leading dot and only the last suffix. "clip.MKV" gives
            // ".MKV", which matches the unsupported video list, while "notes.tar.gz" gives ".gz"
            // and falls through to the generic descriptor.
            var ext = Path.GetExtension(fileName);
            if(string.IsNullOrEmpty(ext))
                return FileMediaInfo;
            if (_imageExts.Contains(ext, StringComparer.OrdinalIgnoreCase))
                return ImageMediaInfo;
            if(_videoExts.Contains(ext, StringComparer.OrdinalIgnoreCase))
                return VideoMediaInfo;
            if(_videoUnsupported.Contains(ext, StringComparer.OrdinalIgnoreCase))
                return VideoUnsupportedMediaInfo;
            if(_audioExts.Contains(ext, StringComparer.OrdinalIgnoreCase))
                return AudioMediaInfo;
            if(_pdfExts.Contains(ext, StringComparer.OrdinalIgnoreCase))
                return PdfMediaInfo;
            if(_officeExts.Contains(ext, StringComparer.OrdinalIgnoreCase))
                return OfficeMediaInfo;
            return FileMediaInfo;
        }
    }

    /// <summary>
    /// The setters are private, so a descriptor is fixed once constructed. isSupported defaults to
    /// true, so only descriptors built with false are marked as not playable.
    /// </summary>
    public class MediaFileInfo
    {
        public MediaViewProcessors MediaViewProcessors { get; private set; }
        public string IconName { get; private set; }
        public Brush IconColor { get; private set; }
        public bool IsPlaySupported { get; private set; }
        public MediaFileInfo(MediaViewProcessors mediaViewProcessors, string iconName, Brush iconColor, bool isSupported = true)
        {
            MediaViewProcessors = mediaViewProcessors;
            IconName = iconName;
            IconColor = iconColor;
            IsPlaySupported = isSupported;
        }
    }
}
