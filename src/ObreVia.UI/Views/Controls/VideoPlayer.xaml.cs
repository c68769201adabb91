/*
 * Code-behind that connects the player control to the PlayerViewModel held in its DataContext. On
 * load it gives the view model's media player to the VideoView. The volume slider forwards its
 * value to SetVolumeCommand. For the seek slider, it hooks the template's track so that a click
 * jumps straight to that point. Dragging the thumb sets IsDragging, and releasing it seeks to the
 * new slider value.
 */
using ObreVia.UI.ViewModels.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace ObreVia.UI.Views.Controls
{
    /// <summary>
    /// Interaction logic for VideoPlayer.xaml
    /// </summary>
    public partial class VideoPlayer : UserControl
    {

        /// <summary>
        /// The cast fails with an exception when the DataContext is not a PlayerViewModel.
        /// </summary>
        private PlayerViewModel Vm => (PlayerViewModel)DataContext;
        private Track? _seekTrack;

        public VideoPlayer()
        {
            InitializeComponent();
            Loaded += VideoPlayer_Loaded;
        }

        private void VideoPlayer_Loaded(object sender, RoutedEventArgs e)
        {
            // The ViewModel is the DataContext on the video player user control, link our media player to the video view control
            VideoView.MediaPlayer = Vm.MediaPlayer;
        }

        private void Volume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Value changes raised before the control has loaded are not sent to the view model.
            if (IsLoaded)
            {
                Vm.SetVolumeCommand.Execute((int)e.NewValue);
            }
        }

        private void SeekSlider_Loaded(object sender, RoutedEventArgs e)
        {
            var slider = (Slider)sender;
            // The template is applied first so that its named parts can be found.
            slider.ApplyTemplate();

            // When the template has no part with this name, the cast yields null and click-to-seek
            // and drag tracking are not wired.
            _seekTrack = slider.Template.FindName("PART_Track", slider) as Track;

            if (_seekTrack != null)
            {
                _seekTrack.PreviewMouseLeftButtonDown += Track_PreviewMouseLeftButtonDown;
                _seekTrack.Thumb.DragStarted += Thumb_DragStarted;
                _seekTrack.Thumb.DragCompleted += Thumb_DragCompleted;
            }
        }

        private void Thumb_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // IsDragging is cleared before the seek, so the seek is issued with dragging already
            // finished.
            Vm.IsDragging = false;

            if (Vm.SeekCommand.CanExecute(SeekSlider.Value))
            {
                Vm.SeekCommand.Execute(SeekSlider.Value);
            }
        }

        private void Thumb_DragStarted(object sender, DragStartedEventArgs e)
        {
            Vm.IsDragging = true;
        }

        private void Track_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_seekTrack == null) return;

            // Ignore clicks over the thumb itself
            if (FindAncestor<Thumb>(e.OriginalSource as DependencyObject) != null)
                return;

            var mousePos = e.GetPosition(_seekTrack);
            // The pointer position relative to the track is turned into a slider value.
            var value = _seekTrack.ValueFromPoint(mousePos);

            SeekSlider.Value = value;

            if (Vm.SeekCommand.CanExecute(value))
                Vm.SeekCommand.Execute(value);

            // Marking the event handled stops the slider's own click handling from also moving the
            // value.
            e.Handled = true;
        }
    }
}
