/*
 * Hosts a full-screen WebView2 player in one of two modes, chosen by which constructor runs. Media
 * items load a remote player URL built from the item's id and, for series, the season and episode.
 * Live channels load a generated local HTML page that plays the stream a few seconds behind its
 * live edge. On Loaded the window maximizes, opens a small owned topmost window showing a logo,
 * shows a fading Esc hint, then initializes WebView2 once and navigates. Escape closes the window
 * from the main window, the WebView or the logo window, and Closed tears all of these down.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Core;
using DraroDor.Models;

namespace DraroDor.Views
{
    /// <summary>
    /// Process-wide subtitle preference shared through static state, so every subscriber sees the
    /// same flag.
    /// </summary>
    public static class PlayerPreferences
    {
        public static event EventHandler<bool>? AutoArabicSubtitlesChanged;

        public static bool AutoArabicSubtitlesForAllMovies { get; set; } = false;

        /// <summary>
        /// Raises AutoArabicSubtitlesChanged only when the value actually changes, with a null
        /// sender since there is no instance. Assigning the property directly updates the flag
        /// without raising the event.
        /// </summary>
        public static void SetAutoArabicSubtitles(bool enabled)
        {
            if (AutoArabicSubtitlesForAllMovies == enabled)
                return;

            AutoArabicSubtitlesForAllMovies = enabled;
            AutoArabicSubtitlesChanged?.Invoke(null, enabled);
        }
    }

    public partial class PlayerWindow : Window
    {
        /// <summary>
        /// Injected page script that hides ad-like elements; the live page's own badge, whose id
        /// contains "ad", is left out of the selector. A match is skipped if it is a video or
        /// contains one. Otherwise it is hidden when it floats (fixed, absolute or z-index above
        /// 50) or is a wide, short strip: visible, under 160px tall and over 200px wide. For
        /// example, a 728x90 banner is hidden, but a 150x90 box that is not floating stays. It runs
        /// at DOMContentLoaded or immediately, again on load, then every 900ms to catch late
        /// insertions.
        /// </summary>
        private const string TvAdGuardInitScript = @"(() => {
    const hideAds = () => {
        const selectors = [
            '[id*=""ad"" i]:not(#liveBadgeBar)', '[class*=""ad-"" i]', '[class*=""ads"" i]',
            '[class*=""popup"" i]', '[id*=""popup"" i]', '[class*=""banner"" i]',
            '[class*=""overlay"" i]:not(video)', '[class*=""interstitial"" i]'
        ];
        document.querySelectorAll(selectors.join(',')).forEach(el => {
            if (el.tagName !== 'VIDEO' && !el.querySelector('video')) {
                const rect = el.getBoundingClientRect();
                const style = window.getComputedStyle(el);
                const isFloating = style.position === 'fixed' || style.position === 'absolute' || parseInt(style.zIndex || '0', 10) > 50;
                if (isFloating || (rect.width > 0 && rect.height > 0 && rect.height < 160 && rect.width > 200)) {
                    el.style.setProperty('display', 'none', 'important');
                    el.style.setProperty('visibility', 'hidden', 'important');
                    el.style.setProperty('pointer-events', 'none', 'important');
                }
            }
        });
    };

    if (document.readyState === 'loading') {
        document.addEventListener('DOMContentLoaded', hideAds, { once: true });
    } else {
        hideAds();
    }

    window.addEventListener('load', hideAds, { once: true });
    setInterval(hideAds, 900);
})();";

        private readonly MediaItem? _media;
        private readonly string? _liveUrl;
        private readonly string _liveTitle;
        private readonly bool _isLive;
        private readonly bool _isSeries;
        /// <summary>
        /// Season and episode are not readonly, but the shown code only sets them in the
        /// constructor, clamped to at least 1.
        /// </summary>
        private int _season;
        private int _episode;
        /// <summary>
        /// Guards EnsurePlayerReadyAsync so settings, handlers and the injected script are
        /// registered only once per window.
        /// </summary>
        private bool _webViewInitialized;
        private readonly DispatcherTimer _hintTimer;
        /// <summary>
        /// Separate owned window for the logo, created lazily by ShowWatermarkOverlay. It is null
        /// until then and again after Closed.
        /// </summary>
        private Window? _watermarkOverlayWindow;

        /// <summary>
        /// Media mode: _liveUrl stays null and _isLive false, so LoadSelectedMediaAsync takes the
        /// URL branch.
        /// </summary>
        public PlayerWindow(MediaItem media, int season = 1, int episode = 1)
        {
            InitializeComponent();

            _media = media ?? throw new ArgumentNullException(nameof(media));
            // Clamps out-of-range input, so season 0 or -3 becomes 1.
            _season = Math.Max(1, season);
            _episode = Math.Max(1, episode);
            // Series detection is a case-insensitive match on "tv" or "anime". Any other
            // MediaType, including null, is treated as a movie.
            _isSeries = string.Equals(_media.MediaType, "tv", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(_media.MediaType, "anime", StringComparison.OrdinalIgnoreCase);

            Title = $"VELROREL - {_media.DisplayTitle}";

            // After 4 seconds the hint fades out. The timer stops itself so it fires once per
            // ShowEscHint.
            _hintTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            _hintTimer.Tick += (_, __) =>
            {
                _hintTimer.Stop();
                FadeOutEscHint();
            };

            HookEvents();
        }

        /// <summary>
        /// Live mode: blank URLs are rejected here, so the live branch in LoadSelectedMediaAsync
        /// always has a trimmed, non-empty URL.
        /// </summary>
        public PlayerWindow(string streamUrl, string channelTitle)
        {
            InitializeComponent();

            if (string.IsNullOrWhiteSpace(streamUrl))
                throw new ArgumentException("رابط البث غير صالح.", nameof(streamUrl));

            _liveUrl = streamUrl.Trim();
            // A blank channel title falls back to a fixed label, so _liveTitle is never null in
            // this mode.
            _liveTitle = string.IsNullOrWhiteSpace(channelTitle) ? "بث مباشر" : channelTitle.Trim();
            _isLive = true;

            Title = $"VELROREL - {_liveTitle}";

            _hintTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            _hintTimer.Tick += (_, __) =>
            {
                _hintTimer.Stop();
                FadeOutEscHint();
            };

            HookEvents();
        }

        /// <summary>
        /// Key handling is attached to both the window and the WebView, because the focused WebView
        /// otherwise receives keystrokes before the window sees them.
        /// </summary>
        private void HookEvents()
        {
            PreviewKeyDown += PlayerWindow_PreviewKeyDown;
            PlayerWebView.PreviewKeyDown += PlayerWindow_PreviewKeyDown;
            Loaded += PlayerWindow_Loaded;
            Closed += PlayerWindow_Closed;
        }

        /// <summary>
        /// Does nothing if the overlay already exists or no logo image can be loaded, so a missing
        /// asset just means no watermark.
        /// </summary>
        private void ShowWatermarkOverlay()
        {
            if (_watermarkOverlayWindow != null)
                return;

            var logo = ResolveLogoImageSource();
            if (logo == null)
                return;

            var image = new Image
            {
                Source = logo,
                Width = 88,
                Height = 56,
                Stretch = Stretch.Uniform,
                Opacity = 0.72,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true
            };

            // A borderless, transparent, non-activating topmost window is used because WPF content
            // cannot draw above the WebView2 surface in the same window.
            _watermarkOverlayWindow = new Window
            {
                Owner = this,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                ResizeMode = ResizeMode.NoResize,
                Width = 96,
                Height = 64,
                Content = image
            };

            // Positions the logo before showing it, then follows the player's moves and resizes.
            // These handlers are removed again in PlayerWindow_Closed.
            UpdateWatermarkPosition();
            LocationChanged += PlayerWindow_LocationOrSizeChanged;
            SizeChanged += PlayerWindow_LocationOrSizeChanged;
            _watermarkOverlayWindow.PreviewKeyDown += PlayerWindow_PreviewKeyDown;
            _watermarkOverlayWindow.Show();
        }

        private void PlayerWindow_LocationOrSizeChanged(object? sender, EventArgs e)
        {
            UpdateWatermarkPosition();
        }

        /// <summary>
        /// Places the logo 22 by 18 units from the player's top-left corner. For example, Left 100
        /// and Top 50 put it at 122, 68. Left and Top keep the restored bounds while the window is
        /// maximized, so the screen position of its content is used then.
        /// </summary>
        private void UpdateWatermarkPosition()
        {
            if (_watermarkOverlayWindow == null)
                return;

            const double marginX = 22;
            const double marginY = 18;

            var origin = new Point(Left, Top);
            if (WindowState == WindowState.Maximized && PresentationSource.FromVisual(this) is { CompositionTarget: { } target })
                origin = target.TransformFromDevice.Transform(PointToScreen(new Point(0, 0)));

            _watermarkOverlayWindow.Left = origin.X + marginX;
            _watermarkOverlayWindow.Top = origin.Y + marginY;
        }

        /// <summary>
        /// Tries embedded pack resources first, then loose files under the app base directory,
        /// returning the first image that loads or null if none does.
        /// </summary>
        private static ImageSource? ResolveLogoImageSource()
        {
            string[] packUris =
            {
                "pack://application:,,,/Assets/velrorel_logo.png",
                "pack://application:,,,/Assets/شعار ماكس تي في النيون.png",
                "pack://application:,,,/شعار ماكس تي في النيون.png",
                "pack://application:,,,/velrorel_logo.png"
            };

            foreach (string uri in packUris)
            {
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(uri, UriKind.Absolute);
                    // OnLoad decodes the image inside EndInit, so a missing resource throws there
                    // and the loop moves to the next candidate. Freeze then makes the bitmap
                    // immutable.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    return bitmap;
                }
                catch
                {
                }
            }

            // File fallback for builds where the logo is copied beside the executable instead of
            // being embedded.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] fileCandidates =
            {
                Path.Combine(baseDir, "Assets", "velrorel_logo.png"),
                Path.Combine(baseDir, "Assets", "شعار ماكس تي في النيون.png"),
                Path.Combine(baseDir, "velrorel_logo.png"),
                Path.Combine(baseDir, "شعار ماكس تي في النيون.png")
            };

            foreach (string candidate in fileCandidates)
            {
                // Checking existence first avoids the exception path for ordinary misses.
                if (!File.Exists(candidate))
                    continue;

                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(candidate, UriKind.Absolute);
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    return bitmap;
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Restarts the hint from full opacity and resets the 4-second countdown from now.
        /// </summary>
        private void ShowEscHint()
        {
            // A finished fade holds Opacity at 0, so the animation must be cleared before setting
            // Opacity to 1 has any visible effect.
            EscHintBanner.BeginAnimation(UIElement.OpacityProperty, null);
            EscHintBanner.Opacity = 1;
            EscHintBanner.Visibility = Visibility.Visible;
            _hintTimer.Stop();
            _hintTimer.Start();
        }

        /// <summary>
        /// Fades from 1 to 0 over 550ms, then collapses the banner so it takes no layout space.
        /// </summary>
        private void FadeOutEscHint()
        {
            var anim = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(550)
            };
            anim.Completed += (_, __) =>
            {
                EscHintBanner.Visibility = Visibility.Collapsed;
            };
            EscHintBanner.BeginAnimation(UIElement.OpacityProperty, anim);
        }

        /// <summary>
        /// Escape closes from any of the three hooked sources.
        /// </summary>
        private void PlayerWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
                return;
            }

            if (_isLive)
            {
                // In live mode, pause and seek keys are marked handled in WPF. The page script
                // also intercepts them and resumes playback.
                if (e.Key == Key.Space || e.Key == Key.MediaPlayPause || e.Key == Key.Left || e.Key == Key.Right)
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// async void is needed for the event handler. Failures inside LoadSelectedMediaAsync are
        /// caught there, not here.
        /// </summary>
        private async void PlayerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Maximized;
            ShowWatermarkOverlay();
            ShowEscHint();
            await LoadSelectedMediaAsync();
        }

        /// <summary>
        /// Returns empty when there is no media item. Series URLs add season and episode, for
        /// example id 42, season 2, episode 5 gives /tv/42/2/5.
        /// </summary>
        private string BuildSelectedMediaUrl()
        {
            if (_media == null) return string.Empty;

            if (!_isSeries)
            {
                return $"https://www.vidy.st/movie/{_media.Id}?color=DC2626";
            }
            return $"https://www.vidy.st/tv/{_media.Id}/{_season}/{_episode}?color=DC2626";
        }

        /// <summary>
        /// Builds a self-contained live page. It seeks to 5 seconds behind the newest seekable
        /// point. With a seekable range of 100–160 the target is 155. Unforced calls seek only if
        /// playback drifts more than 3 seconds, so 150 seeks but 153 does not. Every user seek is
        /// forced back to the target, with a 180ms lock against re-entry. Pauses resume
        /// immediately. An error schedules one reload after 3 seconds and re-applies the initial
        /// delay.
        /// </summary>
        private static string BuildHlsPlayerHtml(string streamUrl)
        {
            // Serializing yields a quoted, escaped JavaScript string literal. The default encoder
            // also escapes characters such as < and >, so the URL cannot end the script block.
            string jsUrl = System.Text.Json.JsonSerializer.Serialize(streamUrl);

            // Doubled braces emit literal braces for the CSS and JavaScript inside this
            // interpolated string. The CSS hides the timeline, time and skip controls, so the
            // built-in controls expose no seeking UI.
            return $@"<!DOCTYPE html>
<html lang=""ar"" dir=""rtl"">
<head>
<meta charset=""UTF-8"" />
<style>
  * {{ box-sizing: border-box; margin: 0; padding: 0; user-select: none; }}
  html, body {{
    width: 100%;
    height: 100%;
    background: #090A0D;
    overflow: hidden;
    display: flex;
    align-items: center;
    justify-content: center;
    position: relative;
  }}
  video {{
    width: 100%;
    height: 100%;
    object-fit: contain;
    background: #090A0D;
  }}
  video::-webkit-media-controls-timeline,
  video::-webkit-media-controls-current-time-display,
  video::-webkit-media-controls-time-remaining-display,
  video::-webkit-media-controls-seek-back-button,
  video::-webkit-media-controls-seek-forward-button {{
    display: none !important;
  }}
  #liveBadgeBar {{
    position: fixed;
    bottom: 22px;
    left: 24px;
    z-index: 9999;
    pointer-events: none;
    display: flex;
    align-items: center;
    gap: 8px;
    padding: 7px 14px;
    border-radius: 999px;
    background: rgba(17, 19, 25, 0.88);
    border: 1px solid rgba(229, 9, 20, 0.55);
    color: #FFFFFF;
    font-family: 'Segoe UI', Tahoma, sans-serif;
    font-size: 13px;
    font-weight: 700;
    letter-spacing: 0.2px;
  }}
  #liveDot {{
    width: 9px;
    height: 9px;
    border-radius: 50%;
    background: #E50914;
    box-shadow: 0 0 8px #E50914;
  }}
</style>
</head>
<body oncontextmenu=""return false;"">
  <video id=""video"" controls autoplay playsinline></video>
  <div id=""liveBadgeBar"" aria-hidden=""true"">
    <span id=""liveDot""></span>
    <span>مباشر</span>
  </div>
  <script>
    const src = {jsUrl};
    const video = document.getElementById('video');
    const LIVE_DELAY_SECONDS = 5.0;
    let lockingSeek = false;
    let initialDelayApplied = false;
    let reconnectTimer = null;

    const getDelayedTarget = () => {{
      if (video.seekable && video.seekable.length > 0) {{
        const liveEdge = video.seekable.end(video.seekable.length - 1);
        const startEdge = video.seekable.start(video.seekable.length - 1);
        if (Number.isFinite(liveEdge) && liveEdge > startEdge) {{
          return Math.max(startEdge, liveEdge - LIVE_DELAY_SECONDS);
        }}
      }}
      return null;
    }};

    const seekToDelayedPoint = (force = false) => {{
      if (lockingSeek) return;
      const target = getDelayedTarget();
      if (target === null) return;

      if (force || Math.abs(video.currentTime - target) > 3.0) {{
        lockingSeek = true;
        try {{
          video.currentTime = target;
        }} catch (_) {{}}
        setTimeout(() => {{ lockingSeek = false; }}, 180);
      }}
    }};

    const resumePlayback = () => {{
      if (!initialDelayApplied && video.readyState >= 2) {{
        initialDelayApplied = true;
        seekToDelayedPoint(true);
      }}
      if (video.paused) {{
        video.play().catch(() => {{}});
      }}
    }};

    const reloadStream = () => {{
      if (reconnectTimer) return;
      reconnectTimer = setTimeout(() => {{
        reconnectTimer = null;
        initialDelayApplied = false;
        video.load();
        resumePlayback();
      }}, 3000);
    }};

    video.addEventListener('seeking', () => seekToDelayedPoint(true));
    video.addEventListener('canplay', resumePlayback);
    video.addEventListener('pause', resumePlayback);
    video.addEventListener('error', reloadStream);

    document.addEventListener('keydown', (e) => {{
      if ([' ', 'Spacebar', 'ArrowLeft', 'ArrowRight', 'MediaPlayPause'].includes(e.key)) {{
        e.preventDefault();
        e.stopPropagation();
        resumePlayback();
      }}
    }}, true);

    video.src = src;
    video.load();
    resumePlayback();
  </script>
</body>
</html>";
        }

        /// <summary>
        /// Creates the CoreWebView2 on first call. Later calls return early once initialization has
        /// completed with a core present.
        /// </summary>
        private async Task EnsurePlayerReadyAsync()
        {
            if (_webViewInitialized && PlayerWebView.CoreWebView2 != null)
                return;

            await PlayerWebView.EnsureCoreWebView2Async();

            if (PlayerWebView.CoreWebView2 != null)
            {
                PlayerWebView.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = true;
                PlayerWebView.CoreWebView2.Settings.IsScriptEnabled = true;
                PlayerWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                PlayerWebView.CoreWebView2.Settings.IsStatusBarEnabled = false;

                // Popup windows requested by pages are suppressed instead of opening new browser
                // windows.
                PlayerWebView.CoreWebView2.NewWindowRequested += (_, args) =>
                {
                    args.Handled = true;
                };

                // Registered before any navigation, so the ad-hiding script runs in every later
                // document, including the local live page, before its own scripts.
                await PlayerWebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(TvAdGuardInitScript);

                // The first completed navigation removes the loading overlay. For remote media the
                // script is executed again after each navigation, and script failures are ignored.
                PlayerWebView.CoreWebView2.NavigationCompleted += async (_, _) =>
                {
                    Dispatcher.Invoke(() => LoadingOverlay.Visibility = Visibility.Collapsed);
                    if (!_isLive && PlayerWebView.CoreWebView2 != null)
                    {
                        try
                        {
                            await PlayerWebView.CoreWebView2.ExecuteScriptAsync(TvAdGuardInitScript);
                        }
                        catch { }
                    }
                };
            }

            _webViewInitialized = true;
        }

        /// <summary>
        /// Shows the overlay, makes sure WebView2 is ready, then navigates according to the mode.
        /// </summary>
        private async Task LoadSelectedMediaAsync()
        {
            LoadingOverlay.Visibility = Visibility.Visible;

            try
            {
                await EnsurePlayerReadyAsync();

                // The live page is loaded from a string, so no local file or server is needed.
                if (_isLive && !string.IsNullOrWhiteSpace(_liveUrl))
                {
                    string hlsHtml = BuildHlsPlayerHtml(_liveUrl);
                    PlayerWebView.NavigateToString(hlsHtml);
                    return;
                }

                // The media branch runs only in media mode, because _media is null for live
                // channels.
                if (_media != null)
                {
                    string finalUrl = BuildSelectedMediaUrl();
                    PlayerWebView.Source = new Uri(finalUrl);
                }
            }
            catch (Exception ex)
            {
                // On failure the overlay is hidden and a warning names the item. The title comes
                // from the media item or live channel, with a fixed fallback.
                LoadingOverlay.Visibility = Visibility.Collapsed;
                string displayedName = !_isLive ? (_media?.DisplayTitle ?? "المحتوى") : (_liveTitle ?? "البث المباشر");
                MessageBox.Show("تعذر تشغيل (" + displayedName + "):\n" + ex.Message, "خطأ في المشغل", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Stops the hint timer and unhooks the position handlers before closing the owned logo
        /// window.
        /// </summary>
        private void PlayerWindow_Closed(object? sender, EventArgs e)
        {
            _hintTimer.Stop();
            LocationChanged -= PlayerWindow_LocationOrSizeChanged;
            SizeChanged -= PlayerWindow_LocationOrSizeChanged;

            try
            {
                _watermarkOverlayWindow?.Close();
                _watermarkOverlayWindow = null;
            }
            catch
            {
            }

            // Releases the browser process resources held by the WebView. Exceptions during
            // disposal are ignored.
            try { PlayerWebView.Dispose(); } catch { }
        }
    }
}
