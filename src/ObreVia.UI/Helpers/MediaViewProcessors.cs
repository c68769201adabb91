namespace ObreVia.UI.Helpers
{
    /// <summary>
    /// What shows a file: the image viewer, the media player, or the system's own program after a
    /// download (External).
    /// </summary>
    public enum MediaViewProcessors
    {
        None,
        Image,
        Video,
        Audio,
        External
    }
}
