/*
 * Drives a LibVLC media player for the UI. It locates LibVLC, creates one player for the view
 * model's lifetime, and mirrors the player's state into observable properties. Player events and a
 * 200 ms timer all funnel into RefreshUi, which moves to the UI thread and updates play state,
 * position, time label and volume. PlayDocumentAsync fetches a document's media URL, keeps it in
 * _lastUrl and starts playback. PlayPause and Seek reuse that URL to reload the media after it
 * ends or stops. Dispose stops the timer and releases the player before the library.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObreVia.Core.API;
using ObreVia.UI.Helpers;
using LibVLCSharp.Shared;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace ObreVia.UI.ViewModels.Media;

public partial class PlayerViewModel : ObservableObject, IDisposable
{
    public MediaPlayer MediaPlayer => _mp;

    private readonly LibVLC _lib;
    private readonly MediaPlayer _mp;

    [ObservableProperty] private bool isSeekable;
    [ObservableProperty] private bool isPlaying;
    [ObservableProperty] private int volume = 75;

    [ObservableProperty] private string timeLabel = "0:00 / 0:00";
    [ObservableProperty] private double durationSec = 0.0;
    [ObservableProperty] private double positionSec = 0.0;
    [ObservableProperty] private bool _isVisible;
    [ObservableProperty] private string _message = string.Empty;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isVideo;
    [ObservableProperty] private bool _canSeek;

    /// <summary>
    /// A second source of refreshes alongside the player events; it is started in the constructor
    /// and stopped only in Dispose.
    /// </summary>
    private readonly DispatcherTimer _uiTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(200)
    };

    /// <summary>
    /// A non-empty value enables CanSeek and lets PlayPause and Seek reload the media after it
    /// ended or was stopped.
    /// </summary>
    private string _lastUrl;
    /// <summary>
    /// Set by EndReached and cleared by Playing and by a newly fetched document. While it is set,
    /// PlayPause restarts from zero and Seek reloads instead of seeking.
    /// </summary>
    private bool _ended;

    public PlayerViewModel()
    {
        // The plugin folder is given both as an environment variable and as a LibVLC option below.
        if (!LibVlcLocator.TryResolve(out var libVlcDir, out var pluginPath))
            throw new InvalidOperationException("LibVLC not found (libvlc.dll/plugins).");
        Environment.SetEnvironmentVariable("VLC_PLUGIN_PATH", pluginPath);

        // Must run before the LibVLC instance is created.
        LibVLCSharp.Shared.Core.Initialize(libVlcDir);

        _lib = new LibVLC($"--plugin-path={pluginPath}", "--no-video-title-show");
        _mp = new MediaPlayer(_lib);
        // Pushes the default of 75 into the player so RefreshUi does not overwrite it with the
        // player's own value.
        _mp.Volume = Volume;
        
        _mp.EndReached += (_, _) => { _ended = true; RefreshUi(); };
        _mp.Stopped    += (_, _) => { RefreshUi(); };
        _mp.TimeChanged += (s, e) =>
        {
            RefreshUi();
        };
        _mp.LengthChanged  += (s, e) =>
        {
            // The fraction is kept, so a length of 90500 ms gives 90.5 seconds and the position
            // never passes the slider's maximum near the end.
            DurationSec =  _mp.Length/ 1000d;
            RefreshUi();
        };
        _mp.Playing += (_, _) => { _ended = false; RefreshUi(); };
        _mp.Paused  += (_, _) => RefreshUi();

        _uiTimer.Tick += (_, _) => RefreshUi();
        _uiTimer.Start();
    }

    private void RefreshUi()
    {
        if (_mp is null) return;
        // Player events come on the player's own thread: the readout is updated on the UI thread
        // instead, without making the player thread wait for it.
        if (!Application.Current.Dispatcher.CheckAccess())
        {
            Application.Current.Dispatcher.InvokeAsync(RefreshUi);
            return;
        }

        IsPlaying  = _mp.IsPlaying;
        IsSeekable = _mp.IsSeekable;
        if (!IsDragging) // don't fight the user's hand
           Dispatcher.CurrentDispatcher.Invoke(() => PositionSec = _mp.Time/1000d);

        TimeLabel  = MakeTimeLabel(_mp.Time, _mp.Length);

        // Pulls the level back from the player so changes made outside SetVolume show up.
        // SetVolume writes both values, so this does not loop.
        if (Volume != _mp.Volume) Volume = _mp.Volume;

        CanSeek = !string.IsNullOrEmpty(_lastUrl);
    }

    /// <summary>
    /// Example: 3725 s shows as "1:02:05", and 95 s shows as "1:35".
    /// </summary>
    private static string Fmt(TimeSpan t) =>
        t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");
    
    /// <summary>
    /// Example: current 89800 and length 90000 fall within 250 ms, so both show "1:30 / 1:30".
    /// Otherwise, 1500 ms rounds away from zero to 2 s and shows as "0:02".
    /// </summary>
    private static string MakeTimeLabel(long curMs, long lenMs)
    {
        // Snap to end if we are within 250 ms of the end
        if (lenMs > 0 && curMs >= lenMs - 250)
            curMs = lenMs;

        var cur = TimeSpan.FromSeconds(Math.Round(curMs / 1000d, MidpointRounding.AwayFromZero));
        var len = TimeSpan.FromSeconds(Math.Round(lenMs / 1000d, MidpointRounding.AwayFromZero));

        return $"{Fmt(cur)} / {Fmt(len)}";
    }
    
    private CancellationTokenSource _cancellationTokenSource;

    /// <summary>
    /// Disallowing concurrent executions disables the command while a fetch is running, so repeated
    /// clicks start no second request.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions=false)]
    private async Task PlayDocumentAsync(DocumentViewModel documentDownload, CancellationToken cancellationToken)
    {
        // Linking the tokens lets both Stop and application shutdown cancel the URL request. The
        // previous document's source is done with, so it is disposed.
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, App.appCancellationTokenSource.Token);
        
        Dispatcher.CurrentDispatcher.Invoke((() =>
        {
             IsVisible = true;
            IsLoading = true;
            Message = string.Empty;
        }));
        // On any failure or cancellation the URL stays null, so the method returns at the check
        // below and leaves current playback untouched.
        string url = null;
        try
        {
            url = await ((App)Application.Current).ApiClient!.GetDocumentMediaUrl(documentDownload, _cancellationTokenSource.Token);
        }
        catch(Exception e)
        {
            Dispatcher.CurrentDispatcher.Invoke((() =>
            {
                Message = "Something went wrong";
            }));
        }
        finally
        {
            Dispatcher.CurrentDispatcher.Invoke((() =>
            {
                IsLoading = false;
            }));
        }
        if (string.IsNullOrWhiteSpace(url)) return;
        Dispatcher.CurrentDispatcher.Invoke((() =>
        {
            // Non-video media has no picture, so the document's name is shown as the message
            // instead.
            if (documentDownload.MediaInfo.MediaViewProcessors == MediaViewProcessors.Video)
            {
                IsVideo = true;
                return;
            }
            
            IsVideo = false;
            Message = documentDownload.Name;
            
        }));    
        _lastUrl = url;
        _ended = false;
        PlayFromUrl(url, null);
    }

    private void PlayFromUrl(string url, double? startPosSec, bool pauseImmediately = false)
    {
        _mp.Stop();
        // The Media wrapper is released when this method returns, after Play has already been
        // given it.
        using var media = new LibVLCSharp.Shared.Media(_lib, new Uri(url));
        _mp.Play(media);
        
        // Seek passes true so that reloading ended or stopped media lands at the requested spot
        // without playing on.
        if(pauseImmediately)
            _mp.Pause();
        
        if (startPosSec.HasValue)
        {
            var app = Application.Current;
            if (app is null) return;
             // Setting the position is deferred to a later dispatcher turn so that it runs after
             // Play has begun. For example, 12.5 s becomes 12500 ms.
             _ = app.Dispatcher.BeginInvoke(new Action(() =>_mp.Time = (long)(startPosSec.Value * 1000d)));
        }
    }

    [RelayCommand]
    private void PlayPause()
    {
        // After the end, resuming would do nothing, so the last URL is reloaded from 0.
        if (_ended && !string.IsNullOrEmpty(_lastUrl))
        {
            PlayFromUrl(_lastUrl, 0);
            return;
        }
        if (_mp.IsPlaying) 
            _mp.Pause(); 
        else
            _mp.Play();
    }

    [RelayCommand]
    private void Stop()
    {
        // Cancels a pending URL fetch too, so a late result does not start playback. Errors from
        // the player's Stop are ignored so the view still hides.
        _cancellationTokenSource?.Cancel();
        try { _mp.Stop(); } catch { /* ignore */ }
        IsVisible = false;
    }

    [RelayCommand]
    private void SetVolume(int vol)
    {
        // Example: 130 becomes 100 and -5 becomes 0, the player's accepted range.
        vol = Math.Clamp(vol, 0, 100);
        _mp.Volume = vol;
        Volume = vol;
    }

    [RelayCommand]
    private void Seek(double posSec)
    {
        // With nothing loaded to seek in, the last URL is reloaded paused at posSec.
        if (_ended || _mp.Media is null || _mp.State == VLCState.Stopped)
        {
            if (!string.IsNullOrEmpty(_lastUrl))
                PlayFromUrl(_lastUrl, posSec, true);
            return;
        }
        // For non-seekable streams the request is ignored.
        if (_mp.IsSeekable)
        {
            _mp.Time = (long)(posSec * 1000d);
        }
    }

    /// <summary>
    /// RefreshUi skips updating PositionSec while this is true.
    /// </summary>
    public bool IsDragging { get; set; } = false; // set true while user drags the slider

    public void Dispose()
    {
        try { _mp?.Stop(); } catch {}
        _uiTimer.Stop();
        // The player is disposed before the library it was created from.
        _mp?.Dispose();
        _lib?.Dispose();
    }
    
}
