/*
 * Runs the main browsing screen: catalogue pages from TmdbService fill a card grid that loads
 * further pages as the user scrolls, a hero banner cycles through the loaded items, a hover
 * preview appears over a card after a short delay, and two M3U playlists are merged into a
 * filterable grid of live channels. The sidebar's SectionSelected event decides which of the three
 * panels is visible: the main scroll area, the live panel or the settings panel. It then reloads
 * the catalogue, redraws favourites from items already loaded, or loads channels once.
 * ReloadSectionAsync, LoadPageAsync, search and scroll paging share _items, _currentSection,
 * _currentPage, _totalPages, _isLoading and _loadCts, and ReloadSectionAsync resets them before it
 * asks LoadPageAsync for page 1. Four DispatcherTimers on the UI thread handle the hover delay,
 * hover watching, search debounce and banner rotation. Favourites are a local set of ids that is
 * copied to _supabase whenever _supabase has an access token.
 */
using DraroDor.Controls;
using DraroDor.Models;
using DraroDor.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace DraroDor.Views;

public partial class MainShellView : UserControl
{
    /// <summary>
    /// Raised only when the settings panel raises its own LogoutRequested; the constructor forwards
    /// that event, so hosts subscribe here instead of reaching into SettingsPanelView.
    /// </summary>
    public event EventHandler? LogoutRequested;
    private readonly TmdbService _tmdbService = new();
    private readonly M3uService _m3uService = new();
    /// <summary>
    /// Every catalogue item loaded for the current section, across all fetched pages and in load
    /// order. The hero banner indexes into this list and the favourites view filters it, so only
    /// loaded items can appear as favourites.
    /// </summary>
    private readonly List<MediaItem> _items = [];
    /// <summary>
    /// Deduplicated channels from both playlists; only LoadDefaultLiveChannelsAsync refills it,
    /// replacing the whole list at once.
    /// </summary>
    private readonly List<LiveChannel> _liveChannels = [];
    /// <summary>
    /// Ids of favourited items; SetSupabaseSessionAsync clears and refills it, and
    /// HoverCard_FavoriteToggled flips single entries.
    /// </summary>
    private readonly HashSet<int> _favorites = [];

    /// <summary>
    /// Last moment the pointer was known to be over a card or the preview; HoverWatchTimer_Tick
    /// hides the preview once 2000 ms have passed since this value.
    /// </summary>
    private DateTime _leftTimeUtc = DateTime.UtcNow;

    /// <summary>
    /// _hoverTimer is a one-shot 450 ms delay before the preview shows; _hoverWatchTimer polls
    /// every 100 ms while the preview is visible.
    /// </summary>
    private readonly DispatcherTimer _hoverTimer;
    private readonly DispatcherTimer _hoverWatchTimer;
    /// <summary>
    /// Restarted on every keystroke, so the search runs only after 350 ms without typing.
    /// </summary>
    private readonly DispatcherTimer _searchDebounceTimer;
    /// <summary>
    /// Moves the hero banner forward every 5 seconds, unless the tick's guard finds the banner
    /// hidden or covered.
    /// </summary>
    private readonly DispatcherTimer _heroAutoTimer;

    /// <summary>
    /// Null or without an access token means favourites stay local and are not synced.
    /// </summary>
    private SupabaseService? _supabase;
    /// <summary>
    /// Cancelled and replaced by each ReloadSectionAsync, so page results from an older section or
    /// search are dropped.
    /// </summary>
    private CancellationTokenSource? _loadCts;

    /// <summary>
    /// _pendingHoverItem and _pendingHoverAnchor hold the card waiting for the hover delay;
    /// _activeHoverAnchor is the card whose preview is currently shown.
    /// </summary>
    private MediaItem? _pendingHoverItem;
    private FrameworkElement? _pendingHoverAnchor;
    private FrameworkElement? _activeHoverAnchor;

    /// <summary>
    /// One-based page of the last successful load and the page total reported for it;
    /// LoadPageAsync and the scroll handler compare them to decide whether more pages remain.
    /// </summary>
    private int _currentPage = 1;
    private int _totalPages = 1;
    /// <summary>
    /// Upper limit on pages: the stored total and the requested page are both clamped to it.
    /// </summary>
    private const int MaxSupportedPages = 500;
    /// <summary>
    /// Cached item counts for the settings statistics; each holds the item count of a first page,
    /// not a catalogue total.
    /// </summary>
    private int _moviesCount = 0;
    private int _seriesCount = 0;
    /// <summary>
    /// Blocks overlapping page loads: LoadPageAsync sets it before its first await and clears it in
    /// finally.
    /// </summary>
    private bool _isLoading = false;
    /// <summary>
    /// Set after the first ReloadSectionAsync finishes its page-1 call; Loaded and IsVisibleChanged
    /// check it so the first load is not repeated.
    /// </summary>
    private bool _initialLoaded = false;
    /// <summary>
    /// _liveLoaded marks that the channel list has been built once; _liveLoading stops a second
    /// merge from starting while one is running.
    /// </summary>
    private bool _liveLoaded = false;
    private bool _liveLoading = false;
    /// <summary>
    /// Sources for LoadDefaultLiveChannelsAsync: ArabicPlaylistUrl is merged in full,
    /// SportsPlaylistUrl is capped at 120 new channels.
    /// </summary>
    private const string ArabicPlaylistUrl = "https://iptv-org.github.io/iptv/languages/ara.m3u";
    private const string SportsPlaylistUrl = "https://iptv-org.github.io/iptv/categories/sports.m3u";
    /// <summary>
    /// Each entry is a substring test against the lowercased name, kind and stream URL; any match
    /// drops the channel both when loading and when rendering.
    /// </summary>
    private static readonly string[] BlockedReligiousKeywords =
    [
        "logos",
        "لوجوس",
        "religious",
        "religion",
        "church",
        "christian",
        "bible",
        "quran",
        "قرآن",
        "قران",
        "islamic",
        "إسلام",
        "اسلام",
        "ديني",
        "دينية",
        "مسجد",
        "كنيسة",
        "موعظة",
        "فتوى",
        "صلاة",
        "تلاوة",
        "إنجيل",
        "انجيل",
        "gospel",
        "catholic",
        "orthodox",
        "sunnah",
        "سنة",
        "شيعة",
        "شيعي"
    ];
    /// <summary>
    /// Any substring match marks a channel as sports. Short entries such as "f1" or "nba" also
    /// match inside longer words and inside the URL, because the whole combined text is searched.
    /// </summary>
    private static readonly string[] SportsKeywords =
    [
        "sport",
        "sports",
        "رياضة",
        "رياضية",
        "كورة",
        "كرة",
        "football",
        "soccer",
        "bein",
        "ssc",
        "alkass",
        "الكأس",
        "abu dhabi sports",
        "أبوظبي الرياضية",
        "dubai sports",
        "دبي الرياضية",
        "arriyadiyah",
        "السعودية الرياضية",
        "espn",
        "sky sports",
        "fox sports",
        "dazn",
        "nba",
        "ufc",
        "wwe",
        "tennis",
        "golf",
        "motorsport",
        "formula",
        "f1",
        "arena sport",
        "super sport"
    ];
    /// <summary>
    /// Set in this class to the section string passed to ReloadSectionAsync, or to "favorites",
    /// "live" or "settings". Other methods compare it with these exact lowercase strings.
    /// </summary>
    private string _currentSection = "movie";
    /// <summary>
    /// Matches the Tag of a filter button: "all", "sports" or "tv".
    /// </summary>
    private string _liveFilter = "all";
    /// <summary>
    /// Index into _items of the item shown in the banner; reset to 0 on every page-1 load.
    /// </summary>
    private int _heroIndex;

    public MainShellView()
    {
        InitializeComponent();
        // Forwards the settings panel's logout so hosts only have to listen on this view.
        SettingsPanelView.LogoutRequested += (_, _) => LogoutRequested?.Invoke(this, EventArgs.Empty);
        _hoverTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        _hoverTimer.Tick += HoverTimer_Tick;
        _hoverWatchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _hoverWatchTimer.Tick += HoverWatchTimer_Tick;
        _searchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        _searchDebounceTimer.Tick += SearchDebounceTimer_Tick;
        _heroAutoTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _heroAutoTimer.Tick += HeroAutoTimer_Tick;
        // Starts right away; its tick does nothing until at least two items are loaded and the
        // banner is in view.
        _heroAutoTimer.Start();
        // Static event, so every later language change re-labels this view; the direct call at the
        // end sets the first texts.
        LocalizationService.LanguageChanged += (_, _) => ApplyLocalization();
        Loaded += MainShellView_Loaded;
        IsVisibleChanged += MainShellView_IsVisibleChanged;
        ApplyLocalization();
    }

    /// <summary>
    /// Takes the larger of each cached count and the matching items in _items. Example:
    /// _moviesCount 20 with 40 movie items after two pages gives 40. Movies match "movie" ignoring
    /// case; series count MediaType "tv" or "anime" exactly.
    /// </summary>
    private void SyncSettingsContentStats()
    {
        var live = _liveChannels.Count;
        var movies = Math.Max(_moviesCount, _items.Count(x => string.Equals(x.MediaType, "movie", StringComparison.OrdinalIgnoreCase)));
        var series = Math.Max(_seriesCount, _items.Count(x => x.MediaType is "tv" or "anime"));
        SettingsPanelView.UpdateContentStats(live, movies, series);
    }

    /// <summary>
    /// Fetches page 1 of discovery only while a cached count is still zero, so it makes no network
    /// calls once both counts are set.
    /// </summary>
    private async Task RefreshContentCountsAsync(CancellationToken ct = default)
    {
        try
        {
            if (_moviesCount == 0)
            {
                var movies = await _tmdbService.DiscoverAsync("movie", 1, ct);
                _moviesCount = movies.Items.Count;
            }

            if (_seriesCount == 0)
            {
                var series = await _tmdbService.DiscoverAsync("tv", 1, ct);
                _seriesCount = series.Items.Count;
            }

            // Builds the channel list for the statistics without drawing cards or showing the
            // spinner.
            if (!_liveLoaded && !_liveLoading)
            {
                await LoadDefaultLiveChannelsAsync(renderImmediately: false, showSpinner: false);
            }

            SyncSettingsContentStats();
        }
        catch
        {
            SyncSettingsContentStats();
        }
    }

    /// <summary>
    /// Rewrites every visible text for the current language and flow direction; it also runs when
    /// the language changes while a section is already shown.
    /// </summary>
    private void ApplyLocalization()
    {
        FlowDirection = LocalizationService.GetFlowDirection();
        MainSidebar.FlowDirection = FlowDirection;

        // FindName looks up labels inside the sidebar by name; a label that is not found is
        // skipped, not an error.
        if (MainSidebar.FindName("HomeLabelText") is TextBlock homeText)
            homeText.Text = LocalizationService.T("Home");
        if (MainSidebar.FindName("MoviesLabelText") is TextBlock moviesText)
            moviesText.Text = LocalizationService.T("Movies");
        if (MainSidebar.FindName("SeriesLabelText") is TextBlock seriesText)
            seriesText.Text = LocalizationService.T("Series");
        if (MainSidebar.FindName("AnimeLabelText") is TextBlock animeText)
            animeText.Text = LocalizationService.T("Anime");
        if (MainSidebar.FindName("LiveLabelText") is TextBlock liveText)
            liveText.Text = LocalizationService.T("Live");
        if (MainSidebar.FindName("FavoritesLabelText") is TextBlock favoritesText)
            favoritesText.Text = LocalizationService.T("Favorites");
        if (MainSidebar.FindName("SettingsLabelText") is TextBlock settingsText)
            settingsText.Text = LocalizationService.T("Settings");

        SearchPlaceholder.Text = LocalizationService.T("SearchPlaceholder");
        HeroPlayButton.Content = LocalizationService.T("Play");

        // Favourites recounts from _items; any other section except live, settings included, gets
        // a title from the switch and a page counter.
        if (_currentSection == "favorites")
        {
            SectionTitleText.Text = LocalizationService.T("FavoritesTitle");
            var count = _items.Count(i => _favorites.Contains(i.Id));
            StatusCounterText.Text = LocalizationService.T("ItemsCount", count);
            LoadingMoreText.Text = count == 0 ? LocalizationService.T("EmptyList") : string.Empty;
        }
        else if (_currentSection != "live")
        {
            SectionTitleText.Text = _currentSection switch
            {
                "tv" => LocalizationService.T("Series"),
                "anime" => LocalizationService.T("Anime"),
                _ => LocalizationService.T("RecentMovies")
            };

            // Clamped to MaxSupportedPages so the counter matches the paging limit.
            if (_totalPages > 0)
                StatusCounterText.Text = LocalizationService.T("PageOf", _currentPage, Math.Min(_totalPages, MaxSupportedPages));
        }

        SettingsPanelView.ApplyLocalization();
    }

    /// <summary>
    /// Skips rotation while the view is hidden, the live or settings panel covers the banner, the
    /// preview is open, or fewer than two items exist. Example: 20 items at index 19 wrap to 0.
    /// </summary>
    private void HeroAutoTimer_Tick(object? sender, EventArgs e)
    {
        if (!IsVisible || LivePanelView.Visibility == Visibility.Visible || SettingsPanelView.Visibility == Visibility.Visible || _items.Count <= 1 || HoverCard.Visibility == Visibility.Visible) return;
        _heroIndex = (_heroIndex + 1) % _items.Count;
        UpdateHeroBanner(_items[_heroIndex]);
    }

    /// <summary>
    /// Shows or hides the spinner overlay; the spinner storyboard runs only while the overlay is
    /// visible.
    /// </summary>
    private void SetLoadingOverlay(bool show)
    {
        if (FindResource("SpinnerStoryboard") is Storyboard spinnerStoryboard)
        {
            if (show)
            {
                LoadingOverlay.Visibility = Visibility.Visible;
                // Begin with isControllable true is what lets Stop(this) end the Forever-repeating
                // rotation later.
                spinnerStoryboard.Begin(this, true);
            }
            else
            {
                spinnerStoryboard.Stop(this);
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }
            return;
        }

        // If the storyboard resource is not found, the overlay is toggled without animation.
        LoadingOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Entry point when the signed-in session changes. Favourites are cleared first, then refetched
    /// only for a session with an access token, so signing out leaves an empty set. The overlay is
    /// hidden in finally, and exceptions from the favourites fetch pass on to the caller.
    /// </summary>
    public async Task SetSupabaseSessionAsync(SupabaseService? supabase)
    {
        SetLoadingOverlay(true);
        try
        {
            _supabase = supabase;
            _favorites.Clear();

            if (_supabase is not null && !string.IsNullOrWhiteSpace(_supabase.AccessToken))
            {
                var favs = await _supabase.GetFavoritesAsync();
                foreach (var id in favs)
                    _favorites.Add(id);
            }

            // Reloads movies only if nothing has been loaded yet; otherwise the current grid is
            // kept.
            if (!_initialLoaded || _items.Count == 0)
                await ReloadSectionAsync("movie");

            await RefreshContentCountsAsync();
            if (SettingsPanelView.Visibility == Visibility.Visible)
            {
                SyncSettingsContentStats();
                await SettingsPanelView.LoadAccountDataAsync(_supabase);
            }
            // Redraws favourites so cards match the set fetched for the new session.
            if (_currentSection == "favorites")
                ShowFavoritesSection();
        }
        finally
        {
            SetLoadingOverlay(false);
        }
    }

    /// <summary>
    /// Loaded and IsVisibleChanged can both fire at startup. LoadPageAsync sets _isLoading before
    /// its first await, so whichever handler runs second sees the flag and skips.
    /// </summary>
    private async void MainShellView_Loaded(object sender, RoutedEventArgs e)
    {
        if (IsVisible && !_initialLoaded && !_isLoading)
        {
            await ReloadSectionAsync("movie");
            await RefreshContentCountsAsync();
        }
    }

    /// <summary>
    /// Besides the first load, this also reloads movies when the view becomes visible with an empty
    /// list.
    /// </summary>
    private async void MainShellView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible && (!_initialLoaded || _items.Count == 0) && !_isLoading)
        {
            await ReloadSectionAsync("movie");
            await RefreshContentCountsAsync();
        }
    }

    /// <summary>
    /// Switches panels for the chosen sidebar section. Settings and live return early; every other
    /// section shows the main scroll area. Any exception is shown in a warning box instead of
    /// escaping the async void handler.
    /// </summary>
    private async void MainSidebar_SectionSelected(object? sender, string section)
    {
        try
        {
            // Hides any open preview so it is not left over the new panel.
            HideHoverCard();

            if (string.Equals(section, "settings", StringComparison.OrdinalIgnoreCase))
            {
                _currentSection = "settings";
                MainScrollViewer.Visibility = Visibility.Collapsed;
                LivePanelView.Visibility = Visibility.Collapsed;
                SettingsPanelView.Visibility = Visibility.Visible;
                // Counts are refreshed before account data so the statistics are current when the
                // panel shows.
                await RefreshContentCountsAsync();
                await SettingsPanelView.LoadAccountDataAsync(_supabase);
                return;
            }

            if (string.Equals(section, "live", StringComparison.OrdinalIgnoreCase))
            {
                _currentSection = "live";
                MainScrollViewer.Visibility = Visibility.Collapsed;
                SettingsPanelView.Visibility = Visibility.Collapsed;
                LivePanelView.Visibility = Visibility.Visible;
                LiveScrollViewer.ScrollToTop();
                // First visit builds and renders the channel list with the spinner; later visits
                // only redraw with the current filter.
                if (!_liveLoaded && !_liveLoading)
                    await LoadDefaultLiveChannelsAsync(renderImmediately: true, showSpinner: true);
                else if (_liveLoaded)
                    RenderLiveChannels();
                return;
            }

            LivePanelView.Visibility = Visibility.Collapsed;
            SettingsPanelView.Visibility = Visibility.Collapsed;
            MainScrollViewer.Visibility = Visibility.Visible;

MainScrollViewer.ScrollToHome();

            // "home" is handled as the movie section; other names go to ReloadSectionAsync
            // unchanged.
            if (string.Equals(section, "home", StringComparison.OrdinalIgnoreCase))
                await ReloadSectionAsync("movie");
            else if (string.Equals(section, "favorites", StringComparison.OrdinalIgnoreCase))
                ShowFavoritesSection();
            else
                await ReloadSectionAsync(section);
        }
        catch (Exception ex)
        {
            MessageBox.Show("حدث خطأ أثناء فتح القسم:\n" + ex.Message, "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Joins name, kind and URL into one lowercased string and tests each blocked keyword against
    /// it. Example: a name containing "Church" matches "church", so the channel is excluded.
    /// </summary>
    private static bool IsReligiousChannel(LiveChannel ch)
    {
        var name = ch.Name ?? string.Empty;
        var kind = ch.Kind ?? string.Empty;
        var url = ch.StreamUrl ?? string.Empty;
        var combined = $"{name} {kind} {url}".ToLowerInvariant();
        return BlockedReligiousKeywords.Any(k => combined.Contains(k, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// An exact kind of "sports" or "sport" (ignoring case) decides at once; otherwise the same
    /// combined-text keyword search as IsReligiousChannel is used.
    /// </summary>
    private static bool IsSportsChannel(LiveChannel ch)
    {
        var kind = ch.Kind ?? string.Empty;
        if (string.Equals(kind, "sports", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(kind, "sport", StringComparison.OrdinalIgnoreCase))
            return true;

        var name = ch.Name ?? string.Empty;
        var url = ch.StreamUrl ?? string.Empty;
        var combined = $"{name} {kind} {url}".ToLowerInvariant();
        return SportsKeywords.Any(k => combined.Contains(k, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Builds _liveChannels by merging two playlists. The first keeps source order and tags
    /// matching channels as sports; the second then adds at most 120 new channels, all tagged
    /// sports. Duplicates are found by trimmed stream URL, ignoring case, across both lists. A
    /// source that fails counts as empty, and the list is replaced only after both are processed.
    /// </summary>
    private async Task LoadDefaultLiveChannelsAsync(bool renderImmediately = true, bool showSpinner = true)
    {
        // Re-entry guard; a second caller returns at once without waiting for the running load.
        if (_liveLoading) return;
        _liveLoading = true;

        if (showSpinner)
            SetLoadingOverlay(true);

        try
        {
            var merged = new List<LiveChannel>();
            var seenUrls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            List<LiveChannel> arabicChannels = [];
            try
            {
                arabicChannels = await _m3uService.LoadFromSourceAsync(ArabicPlaylistUrl) ?? [];
            }
            catch
            {
                // Keep loading even if one source fails.
            }

            foreach (var ch in arabicChannels)
            {
                if (ch is null || string.IsNullOrWhiteSpace(ch.StreamUrl)) continue;
                if (IsReligiousChannel(ch)) continue;
                var url = ch.StreamUrl.Trim();
                // HashSet.Add returns false for a URL already kept, so the first occurrence wins.
                if (!seenUrls.Add(url)) continue;
                if (IsSportsChannel(ch))
                    ch.Kind = "sports";
                merged.Add(ch);
            }

            List<LiveChannel> sportsChannels = [];
            try
            {
                sportsChannels = await _m3uService.LoadFromSourceAsync(SportsPlaylistUrl) ?? [];
            }
            catch
            {
                // Keep loading even if one source fails.
            }

            var sportPicked = 0;
            foreach (var ch in sportsChannels)
            {
                // Only channels actually added count toward the 120 limit; skipped duplicates and
                // blocked channels do not.
                if (sportPicked >= 120) break;
                if (ch is null || string.IsNullOrWhiteSpace(ch.StreamUrl)) continue;
                if (IsReligiousChannel(ch)) continue;
                var url = ch.StreamUrl.Trim();
                if (!seenUrls.Add(url)) continue;
                ch.Kind = "sports";
                merged.Add(ch);
                sportPicked++;
            }

            _liveChannels.Clear();
            _liveChannels.AddRange(merged);
            _liveLoaded = true;
            SyncSettingsContentStats();

            // Draws cards only when the user is on the live section; otherwise the list waits for
            // the next visit.
            if (renderImmediately && _currentSection == "live")
                RenderLiveChannels();
        }
        catch (Exception ex)
        {
            // Reached only by failures outside the two guarded source fetches.
            LiveCountText.Text = "0 قناة";
            SyncSettingsContentStats();
            if (renderImmediately)
                MessageBox.Show("تعذر تحميل القنوات تلقائياً:\n" + ex.Message, "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Cleared in finally so a later visit can retry after a failure.
            _liveLoading = false;
            if (showSpinner)
                SetLoadingOverlay(false);
        }
    }
    
    /// <summary>
    /// Reads the filter key from the clicked button's Tag, then scrolls to the top and redraws.
    /// </summary>
    private void LiveFilter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is string filter)
        {
            _liveFilter = filter;
            LiveScrollViewer.ScrollToTop();
            UpdateFilterButtonsStyle(filter);
            RenderLiveChannels();
        }
    }

    /// <summary>
    /// The active and inactive colours equal the XAML starting colours of the "all" and other
    /// buttons, so restyling keeps their look.
    /// </summary>
    private void UpdateFilterButtonsStyle(string activeFilter)
    {
        var buttons = new[] { BtnFilterAll, BtnFilterSports, BtnFilterTv };
        foreach (var btn in buttons)
        {
            var btnFilter = btn.Tag?.ToString();
            bool isActive = string.Equals(btnFilter, activeFilter, StringComparison.OrdinalIgnoreCase);

            btn.Background = isActive
                ? new SolidColorBrush(Color.FromRgb(37, 48, 74))
                : new SolidColorBrush(Color.FromRgb(27, 32, 48));

            btn.Foreground = isActive
                ? Brushes.White
                : new SolidColorBrush(Color.FromRgb(197, 202, 217));
        }
    }
    /// <summary>
    /// Clears and rebuilds every channel card each call. "sports" uses IsSportsChannel, "all" keeps
    /// everything not blocked, and any other key ("tv") keeps the channels that IsSportsChannel
    /// does not match. Errors clear the count and show a warning.
    /// </summary>
    private void RenderLiveChannels()
    {
        try
        {
            LiveChannelsPanel.Children.Clear();

var filtered = (_liveFilter switch
            {
                "sports" => _liveChannels.Where(c => c is not null && !IsReligiousChannel(c) && IsSportsChannel(c)),
                "all" => _liveChannels.Where(c => c is not null && !IsReligiousChannel(c)),
                _ => _liveChannels.Where(c => c is not null && !IsReligiousChannel(c) && !IsSportsChannel(c))
            }).ToList();

            LiveCountText.Text = $"{filtered.Count} قناة";
            SyncSettingsContentStats();

            // Created once per render and shared by all cards of that pass.
            var cardBg = new SolidColorBrush(Color.FromRgb(21, 24, 33));
            var cardBorder = new SolidColorBrush(Color.FromRgb(37, 42, 56));
            var hoverBorder = new SolidColorBrush(Color.FromRgb(229, 9, 20));
            var secondary = new SolidColorBrush(Color.FromRgb(158, 164, 184));

            foreach (var channel in filtered)
            {
                var scale = new ScaleTransform(1, 1);
                var card = new Border
                {
                    Width = 210,
                    Height = 135,
                    Margin = new Thickness(0, 0, 14, 14),
                    CornerRadius = new CornerRadius(10),
                    Background = cardBg,
                    BorderBrush = cardBorder,
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(12),
                    Cursor = Cursors.Hand,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = scale
                };

                var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                // The logo is optional: without an absolute URI, or if loading throws, the card
                // keeps only its text.
                if (!string.IsNullOrWhiteSpace(channel.LogoUrl) && Uri.TryCreate(channel.LogoUrl, UriKind.Absolute, out var logoUri))
                {
                    try
                    {
                        var image = new Image
                        {
                            Height = 42,
                            Stretch = Stretch.Uniform,
                            HorizontalAlignment = HorizontalAlignment.Left,
                            Margin = new Thickness(0, 0, 0, 8)
                        };
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.UriSource = logoUri;
                        // Decodes to 120 px wide to keep memory small for a 42 px high logo;
                        // OnLoad reads the image fully when it loads.
                        bmp.DecodePixelWidth = 120;
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.EndInit();
                        image.Source = bmp;
                        content.Children.Add(image);
                    }
                    catch
                    {
                        // Keep text fallback when logo parsing/loading fails.
                    }
                }

                content.Children.Add(new TextBlock
                {
                    Text = channel.Name ?? "قناة",
                    Foreground = Brushes.White,
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                // The subtitle shows the sports label whenever IsSportsChannel matches; otherwise
                // it shows Kind, or the default text when Kind is null.
                content.Children.Add(new TextBlock
                {
                    Text = IsSportsChannel(channel) ? "رياضية" : (channel.Kind ?? "تلفزيونية"),
                    Foreground = secondary,
                    FontSize = 12,
                    Margin = new Thickness(0, 4, 0, 0)
                });
                card.Child = content;

                card.MouseEnter += (_, _) =>
                {
                    AnimateScale(scale, 1.025);
                    card.BorderBrush = hoverBorder;
                };
                card.MouseLeave += (_, _) =>
                {
                    AnimateScale(scale, 1.0);
                    card.BorderBrush = cardBorder;
                };
                // Local copies, so each click handler keeps its own channel's URL and name.
                var streamUrl = channel.StreamUrl;
                var channelName = channel.Name ?? "بث مباشر";
                // Each click opens a new player window owned by the hosting window; a channel
                // without a URL does nothing.
                card.MouseLeftButtonUp += (_, _) =>
                {
                    if (!string.IsNullOrWhiteSpace(streamUrl))
                        new PlayerWindow(streamUrl, channelName) { Owner = Window.GetWindow(this) }.Show();
                };

                LiveChannelsPanel.Children.Add(card);
            }

            LiveChannelsPanel.UpdateLayout();
        }
        catch (Exception ex)
        {
            LiveCountText.Text = "0 قناة";
            MessageBox.Show("تعذر عرض القنوات:\n" + ex.Message, "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    /// <summary>
    /// Draws favourites from _items without any network call, so only favourites among the items
    /// already loaded appear. The empty-list text shows when none match.
    /// </summary>
    private void ShowFavoritesSection()
    {
        _currentSection = "favorites";
        SectionTitleText.Text = LocalizationService.T("FavoritesTitle");
        MediaGridPanel.Children.Clear();

        var itemsToShow = _items.Where(i => _favorites.Contains(i.Id)).ToList();
        StatusCounterText.Text = LocalizationService.T("ItemsCount", itemsToShow.Count);
        LoadingMoreText.Text = itemsToShow.Count == 0 ? LocalizationService.T("EmptyList") : string.Empty;

        foreach (var item in itemsToShow)
        {
            var card = CreateMediaCard(item);
            card.Opacity = 0;
            MediaGridPanel.Children.Add(card);

            // Each card fades in over 180 ms from the opacity of 0 set just before.
            var anim = new DoubleAnimation { To = 1, Duration = TimeSpan.FromMilliseconds(180), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            card.BeginAnimation(OpacityProperty, anim);
        }

        MediaGridPanel.UpdateLayout();
    }

    /// <summary>
    /// Starts a section from scratch: the previous load is cancelled, paging and items are reset,
    /// and the grid is cleared before page 1 is requested under the overlay. _initialLoaded is set
    /// even when LoadPageAsync handled an error itself.
    /// </summary>
    private async Task ReloadSectionAsync(string section)
    {
        _loadCts?.Cancel();
        _loadCts = new CancellationTokenSource();

        _currentSection = section;
        _currentPage = 1;
        _totalPages = 1;
        _items.Clear();
        MediaGridPanel.Children.Clear();

MainScrollViewer.ScrollToHome();
        SectionTitleText.Text = section switch
        {
            "tv" => LocalizationService.T("Series"),
            "anime" => LocalizationService.T("Anime"),
            _ => LocalizationService.T("RecentMovies")
        };

        SetLoadingOverlay(true);
        try
        {
            await LoadPageAsync(1, _loadCts.Token);
            _initialLoaded = true;
        }
        finally
        {
            SetLoadingOverlay(false);
        }
    }

    /// <summary>
    /// Fetches one page by discovery, or by search when the box has text, then appends items and
    /// cards. The page limit is the stored total clamped to 500. Example: _totalPages 3 rejects
    /// page 4, while page 1 is always allowed. A call made while another load runs returns at once.
    /// </summary>
    private async Task LoadPageAsync(int page, CancellationToken ct, bool showSpinner = false)
    {
        var maxPage = Math.Min(_totalPages > 0 ? _totalPages : MaxSupportedPages, MaxSupportedPages);
        if (_isLoading || (page > 1 && page > maxPage)) return;
        _isLoading = true;
        LoadingMoreText.Text = LocalizationService.T("Loading");

        if (showSpinner)
            SetLoadingOverlay(true);

        try
        {
            // Search covers only "tv" or "movie", so anime searches go out as "tv".
            var query = SearchBox.Text.Trim();
            var result = string.IsNullOrWhiteSpace(query)
                ? await _tmdbService.DiscoverAsync(_currentSection, page, ct)
                : await _tmdbService.SearchAsync(query, _currentSection == "tv" || _currentSection == "anime" ? "tv" : "movie", page, ct);

            // Drops results from a load that a newer ReloadSectionAsync has cancelled.
            if (ct.IsCancellationRequested) return;

            _currentPage = result.Page;
            // Example: TotalPages 0 becomes 1 and 800 becomes 500, which keeps later page checks
            // inside the cap.
            _totalPages = Math.Min(result.TotalPages > 0 ? result.TotalPages : 1, MaxSupportedPages);
            // Only an unfiltered first page updates the cached counts; search results do not.
            if (string.IsNullOrWhiteSpace(query) && page == 1)
            {
                if (_currentSection is "tv" or "anime")
                    _seriesCount = Math.Max(_seriesCount, result.Items.Count);
                else
                    _moviesCount = Math.Max(_moviesCount, result.Items.Count);
            }

            foreach (var item in result.Items)
            {
                // Fills a missing MediaType from the section, so OpenPlayer can choose the window
                // later.
                if (string.IsNullOrWhiteSpace(item.MediaType))
                    item.MediaType = _currentSection is "tv" or "anime" ? "tv" : "movie";
                _items.Add(item);
                var card = CreateMediaCard(item);
                card.Opacity = 0;
                MediaGridPanel.Children.Add(card);

                var anim = new DoubleAnimation { To = 1, Duration = TimeSpan.FromMilliseconds(180), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
                card.BeginAnimation(OpacityProperty, anim);
            }

            MediaGridPanel.UpdateLayout();
            // Only page 1 resets the banner; later pages leave the current banner item in place.
            if (_items.Count > 0 && page == 1)
            {
                _heroIndex = 0;
                UpdateHeroBanner(_items[0], animate: false);
            }

            StatusCounterText.Text = LocalizationService.T("PageOf", _currentPage, _totalPages);
            SyncSettingsContentStats();
            // Shows whether more pages remain, by comparing the loaded page with the clamped
            // total.
            LoadingMoreText.Text = _currentPage < _totalPages
                ? LocalizationService.T("LoadingMore")
                : LocalizationService.T("AllLoaded");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            LoadingMoreText.Text = ex.Message;
        }
        finally
        {
            _isLoading = false;

            if (showSpinner)
                SetLoadingOverlay(false);
        }
    }

    /// <summary>
    /// Builds one poster card with the item in Tag. It has a 225 px poster row above a title and
    /// meta row, a small scale-up on hover, and hooks that drive the delayed preview and open a
    /// player on click.
    /// </summary>
    private Border CreateMediaCard(MediaItem item)
    {
        var scale = new ScaleTransform(1, 1);
        var card = new Border
        {
            Width = 171,
            Height = 280,
            Margin = new Thickness(0, 0, 14, 15),
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Color.FromRgb(21, 24, 33)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(37, 42, 56)),
            BorderThickness = new Thickness(1),
            ClipToBounds = true,
            Cursor = Cursors.Hand,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = scale,
            Tag = item
        };

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(225) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var img = new Image { Stretch = Stretch.UniformToFill };
        // A missing or invalid poster URL leaves the image empty, with the dark card background
        // behind it.
        if (!string.IsNullOrWhiteSpace(item.PosterUrl) && Uri.TryCreate(item.PosterUrl, UriKind.Absolute, out var poster))
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = poster;
            image.DecodePixelWidth = 300;
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            img.Source = image;
        }
        Grid.SetRow(img, 0);
        grid.Children.Add(img);

        var info = new StackPanel { Margin = new Thickness(8, 6, 8, 4) };
        info.Children.Add(new TextBlock { Text = item.DisplayTitle, Foreground = Brushes.White, FontSize = 13, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        info.Children.Add(new TextBlock { Text = item.Year + " • ★ " + item.RatingText, Foreground = new SolidColorBrush(Color.FromRgb(158, 164, 184)), FontSize = 11, Margin = new Thickness(0, 2, 0, 0) });
        Grid.SetRow(info, 1);
        grid.Children.Add(info);

        card.Child = grid;

        // Restarting the timer means the preview opens only after 450 ms of continuous hover over
        // this card.
        card.MouseEnter += (_, _) =>
        {
            AnimateScale(scale, 1.03);
            _leftTimeUtc = DateTime.UtcNow;
            _pendingHoverItem = item;
            _pendingHoverAnchor = card;
            _hoverTimer.Stop();
            _hoverTimer.Start();
        };

        // Clears the pending hover only if it still belongs to this card; a quick move onto a
        // neighbour keeps the neighbour's pending state.
        card.MouseLeave += (_, _) =>
        {
            AnimateScale(scale, 1.0);
            _hoverTimer.Stop();
            _leftTimeUtc = DateTime.UtcNow;
            if (ReferenceEquals(_pendingHoverAnchor, card))
            {
                _pendingHoverItem = null;
                _pendingHoverAnchor = null;
            }
        };

        // Closes any preview before opening the item, so it is not left floating over the grid.
        card.MouseLeftButtonUp += (_, _) =>
        {
            HideHoverCard();
            OpenPlayer(item);
        };

        return card;
    }

    /// <summary>
    /// With no From, each animation starts from the current scale, so reversing halfway through
    /// stays smooth. One animation object drives both axes, which keeps them in step.
    /// </summary>
    private static void AnimateScale(ScaleTransform transform, double target)
    {
        var anim = new DoubleAnimation
        {
            To = target,
            Duration = TimeSpan.FromMilliseconds(160),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        transform.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        transform.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
    }

    /// <summary>
    /// One-shot step after the hover delay: it gives up if the pointer has left the pending card,
    /// then places the preview relative to that card. Example: the card at x=20 gives left -55,
    /// clamped to 12. On a 1000 px canvas with a 320 px preview, left can be at most 668. The
    /// vertical clamp allows 340 px for the preview.
    /// </summary>
    private void HoverTimer_Tick(object? sender, EventArgs e)
{
    _hoverTimer.Stop();
    if (_pendingHoverItem is null || _pendingHoverAnchor is null || !_pendingHoverAnchor.IsMouseOver)
        return;

    _activeHoverAnchor = _pendingHoverAnchor;
    _leftTimeUtc = DateTime.UtcNow;

    var point = _pendingHoverAnchor.TranslatePoint(new Point(0, 0), PreviewOverlayCanvas);
    var left = point.X - 75;
    var top = point.Y - 40;

    left = Math.Clamp(left, 12, Math.Max(12, PreviewOverlayCanvas.ActualWidth - HoverCard.Width - 12));
    top = Math.Clamp(top, 12, Math.Max(12, PreviewOverlayCanvas.ActualHeight - 340));

    Canvas.SetLeft(HoverCard, left);
    Canvas.SetTop(HoverCard, top);
HoverCard.BindItem(_pendingHoverItem, _favorites.Contains(_pendingHoverItem.Id));
    HoverCard.Visibility = Visibility.Visible;
    // From here on, closing the preview depends on the watch timer.
    _hoverWatchTimer.Start();
}

/// <summary>
/// Stops itself once the preview is hidden. While the pointer is over the preview or its card, it
/// keeps refreshing the timestamp; otherwise it hides the preview after 2000 ms.
/// </summary>
private void HoverWatchTimer_Tick(object? sender, EventArgs e)
{
    if (HoverCard.Visibility != Visibility.Visible)
    {
        _hoverWatchTimer.Stop();
        return;
    }

    var mouseOverCard = HoverCard.IsMouseOver;
    var mouseOverAnchor = _activeHoverAnchor is not null && _activeHoverAnchor.IsMouseOver;

    if (mouseOverCard || mouseOverAnchor)
    {
        _leftTimeUtc = DateTime.UtcNow;
        return;
    }

    if ((DateTime.UtcNow - _leftTimeUtc).TotalMilliseconds >= 2000)
        HideHoverCard();
}

/// <summary>
/// Starts the 2000 ms grace period when the pointer leaves the preview.
/// </summary>
private void HoverCard_MouseLeave(object sender, MouseEventArgs e)
{
    _leftTimeUtc = DateTime.UtcNow;
}
    /// <summary>
    /// Stops both timers and hides the preview; pending hover state is left for the card's own
    /// MouseLeave to clear.
    /// </summary>
    private void HideHoverCard()
    {
        _hoverTimer.Stop();
        _hoverWatchTimer.Stop();
        _activeHoverAnchor = null;
        HoverCard.Visibility = Visibility.Collapsed;
    }

    private void HoverCard_PlayRequested(object? sender, MediaItem item)
    {
        HideHoverCard();
        OpenPlayer(item);
    }

    /// <summary>
    /// HashSet.Add returns false if the id was already present; in that case the id is removed, so
    /// isFav is true only when the item was just added. A failed remote update is ignored and the
    /// local state is kept. The favourites view is redrawn to reflect the change.
    /// </summary>
    private async void HoverCard_FavoriteToggled(object? sender, MediaItem item)
    {
        var isFav = _favorites.Add(item.Id);
        if (!isFav) _favorites.Remove(item.Id);

        HoverCard.SetFavoriteState(isFav);

        if (_supabase is not null && !string.IsNullOrWhiteSpace(_supabase.AccessToken))
        {
            try
            {
                var mediaType = string.IsNullOrWhiteSpace(item.MediaType) ? "movie" : item.MediaType;
                await _supabase.ToggleFavoriteAsync(item.Id, mediaType, isFav);
            }
            catch { }
        }

        if (_currentSection == "favorites")
            ShowFavoritesSection();
    }

    /// <summary>
    /// Opens the series details window when the item's type is tv or anime, or when the current
    /// section is tv or anime; otherwise it opens the player.
    /// </summary>
    private void OpenPlayer(MediaItem item)
    {
        var mediaType = (item.MediaType ?? string.Empty).Trim().ToLowerInvariant();
        if (mediaType is "tv" or "anime" || string.Equals(_currentSection, "tv", StringComparison.OrdinalIgnoreCase) || string.Equals(_currentSection, "anime", StringComparison.OrdinalIgnoreCase))
        {
            new SeriesDetailsWindow(item) { Owner = Window.GetWindow(this) }.Show();
            return;
        }

        new PlayerWindow(item) { Owner = Window.GetWindow(this) }.Show();
    }

    /// <summary>
    /// Shows an item's title, year and rating in the banner. A missing or invalid backdrop URL
    /// leaves the previous image in place. The text fades in from 0.45 opacity, except on page-1
    /// loads, which pass animate false.
    /// </summary>
    private void UpdateHeroBanner(MediaItem item, bool animate = true)
    {
        HeroTitleText.Text = item.DisplayTitle;
        HeroMetaText.Text = item.Year + " • ★ " + item.RatingText;
        // The Play button reads the item back from this Tag.
        HeroPlayButton.Tag = item;

        if (!string.IsNullOrWhiteSpace(item.BackdropUrl) && Uri.TryCreate(item.BackdropUrl, UriKind.Absolute, out var backdrop))
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = backdrop;
            image.DecodePixelWidth = 1280;
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            HeroBackdropImage.Source = image;
        }

        if (animate)
        {
            var fade = new DoubleAnimation
            {
                From = 0.45,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(260),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            HeroContentPanel.BeginAnimation(OpacityProperty, fade);
        }
    }

    /// <summary>
    /// Tag is empty until the first banner update, so an early click does nothing.
    /// </summary>
    private void HeroPlayButton_Click(object sender, RoutedEventArgs e)
    {
        if (HeroPlayButton.Tag is not MediaItem item) return;
        OpenPlayer(item);
    }

    /// <summary>
    /// Adding Count before the modulo keeps the index non-negative. Example: index 0 with 20 items
    /// goes to 19.
    /// </summary>
    private void PrevHero_Click(object sender, RoutedEventArgs e)
    {
        if (_items.Count == 0) return;
        _heroIndex = (_heroIndex - 1 + _items.Count) % _items.Count;
        UpdateHeroBanner(_items[_heroIndex]);
    }

    private void NextHero_Click(object sender, RoutedEventArgs e)
    {
        if (_items.Count == 0) return;
        _heroIndex = (_heroIndex + 1) % _items.Count;
        UpdateHeroBanner(_items[_heroIndex]);
    }

    /// <summary>
    /// Shows the placeholder or the clear button depending on whether the box has text, then
    /// restarts the debounce timer.
    /// </summary>
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var hasText = !string.IsNullOrWhiteSpace(SearchBox.Text);
        SearchPlaceholder.Visibility = hasText ? Visibility.Collapsed : Visibility.Visible;
        ClearSearchBtn.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;

        _searchDebounceTimer.Stop();
        _searchDebounceTimer.Start();
    }

    /// <summary>
    /// The reload reads the current SearchBox text inside LoadPageAsync. In favourites and live the
    /// search box has no effect.
    /// </summary>
    private async void SearchDebounceTimer_Tick(object? sender, EventArgs e)
    {
        _searchDebounceTimer.Stop();
if (_currentSection != "favorites" && _currentSection != "live")
            await ReloadSectionAsync(_currentSection);
    }

    /// <summary>
    /// Clears the search and reloads the section right away, without waiting for the debounce.
    /// </summary>
    private async void ClearSearchBtn_Click(object sender, RoutedEventArgs e)
    {
        SearchBox.Clear();
if (_currentSection != "favorites" && _currentSection != "live")
            await ReloadSectionAsync(_currentSection);
    }

    /// <summary>
    /// Any scroll closes the preview, because the cards move under it. The next page loads when the
    /// offset is within 180 px of the end. Example: extent 3000 and viewport 800 give 2200, so any
    /// offset of 2020 or more loads. Content no taller than the viewport never triggers a load.
    /// </summary>
    private async void MainScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        HideHoverCard();

        if (_currentSection == "favorites" || _currentSection == "live" || _isLoading || _currentPage >= _totalPages) return;
        var remaining = Math.Max(0, e.ExtentHeight - e.ViewportHeight);
        if (remaining > 0 && e.VerticalOffset >= remaining - 180)
        {
            // Reuses the section's token, so a later ReloadSectionAsync also cancels this page.
            _loadCts ??= new CancellationTokenSource();
            await LoadPageAsync(_currentPage + 1, _loadCts.Token);
        }
    }
}
