// Stand-in for the LibVLCSharp.WPF package, which NuGet does not serve: the video surface the
// player view hosts. It holds the MediaPlayer it is given and draws nothing; sound still plays
// through LibVLC.
using System.Windows.Controls;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF
{
    public class VideoView : ContentControl
    {
        public MediaPlayer? MediaPlayer { get; set; }
    }
}
