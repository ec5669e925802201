/*
 * Shows one series' details and takes the user from season to episode to playback. The constructor
 * fills the poster and text panels from the given item. The Loaded handler then darkens the title
 * bar and builds the season list. Selecting the first season fires the season handler, which
 * fetches and lists that season's episodes. Both fetches parse the JSON by hand and fall back to
 * generated numbered lists when nothing usable comes back, and choosing an episode opens a player
 * window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using DraroDor.Models;

namespace DraroDor.Views
{
    public partial class SeriesDetailsWindow : Window
    {
        /// <summary>
        /// Set once in the constructor and never null; its Id goes into both request URLs.
        /// </summary>
        private readonly MediaItem _series;
        /// <summary>
        /// Refilled by each LoadSeasonsAsync call; it keeps seasons in arrival order until they are
        /// sorted for display.
        /// </summary>
        private readonly List<SeasonEntry> _seasons = new();
        /// <summary>
        /// Shared by every instance of the window; a request running past 12 seconds throws and
        /// ends in the fallback lists.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };

        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_CAPTION_COLOR = 35;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// Title and Subtitle feed the season list template; EpisodeCount sizes the fallback
        /// episode list when the season request yields no episodes.
        /// </summary>
        private sealed record SeasonEntry(int SeasonNumber, string Title, string Subtitle, int EpisodeCount);
        /// <summary>
        /// Carries its season number so the episode handler can open playback without looking up
        /// the selected season.
        /// </summary>
        private sealed record EpisodeEntry(int SeasonNumber, int EpisodeNumber, string DisplayName, string AirDate);

        public SeriesDetailsWindow(MediaItem series)
        {
            InitializeComponent();
            _series = series ?? throw new ArgumentNullException(nameof(series));

            Title = "VELROREL - " + _series.DisplayTitle;
            TitleText.Text = _series.DisplayTitle;
            MetaText.Text = _series.Year + " • ★ " + _series.RatingText;
            OverviewText.Text = string.IsNullOrWhiteSpace(_series.Overview)
                ? "لا يتوفر وصف لهذا المسلسل حالياً."
                : _series.Overview;

            // Uses the poster first and the backdrop second; with neither, or with a URL that is
            // not absolute, the image stays empty.
            var imgUrl = !string.IsNullOrWhiteSpace(_series.PosterUrl) ? _series.PosterUrl : _series.BackdropUrl;
            if (!string.IsNullOrWhiteSpace(imgUrl) && Uri.TryCreate(imgUrl, UriKind.Absolute, out var uri))
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = uri;
                // Decodes at 300 pixels wide, just above the 260-pixel column, to keep the bitmap
                // small; OnLoad reads the image fully during loading.
                bmp.DecodePixelWidth = 300;
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                PosterImage.Source = bmp;
            }

            // Deferred to Loaded because the title bar call needs a native handle.
            Loaded += SeriesDetailsWindow_Loaded;
        }

        private async void SeriesDetailsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyDarkTitleBar();
            await LoadSeasonsAsync();
        }

        private async Task LoadSeasonsAsync()
        {
            // Cleared first so a repeated call does not duplicate seasons.
            _seasons.Clear();
            try
            {
                var url = $"{Services.TmdbService.BaseUrl}/tv/{_series.Id}?api_key={Services.TmdbService.ApiKey}&language=ar-SA";
                var body = await Http.GetStringAsync(url);
                using var doc = JsonDocument.Parse(body);

                if (doc.RootElement.TryGetProperty("seasons", out var seasonsEl) && seasonsEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var s in seasonsEl.EnumerateArray())
                    {
                        // A missing or non-positive season number yields 0 or less and the entry
                        // is dropped, so only numbered seasons reach the list.
                        var seasonNum = s.TryGetProperty("season_number", out var sn) && sn.TryGetInt32(out var n) ? n : 0;
                        if (seasonNum <= 0) continue;

                        // Example: if episode_count is missing or 0, the count becomes 10, so a
                        // season named X shows "X • 10 حلقات" and falls back to ten numbered
                        // episodes.
                        var episodeCount = s.TryGetProperty("episode_count", out var ec) && ec.TryGetInt32(out var ecNum) && ecNum > 0 ? ecNum : 10;
                        var name = s.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(nameEl.GetString())
                            ? nameEl.GetString()!
                            : $"الجزء {seasonNum}";

                        _seasons.Add(new SeasonEntry(
                            seasonNum,
                            $"الجزء {seasonNum}",
                            $"{name} • {episodeCount} حلقات",
                            episodeCount));
                    }
                }
            }
            catch
            {
            }

            // Network, timeout and JSON errors reach this point with whatever seasons were already
            // parsed. Only an empty list triggers three generated seasons of 12 episodes each.
            if (_seasons.Count == 0)
            {
                for (int i = 1; i <= 3; i++)
                    _seasons.Add(new SeasonEntry(i, $"الجزء {i}", "12 حلقة", 12));
            }

            var orderedSeasons = _seasons.OrderBy(x => x.SeasonNumber).ToList();
            SeasonsListBox.ItemsSource = orderedSeasons;
            // Setting index 0 raises SelectionChanged, which loads the first season's episodes
            // without a click.
            if (orderedSeasons.Count > 0)
                SeasonsListBox.SelectedIndex = 0;
        }

        private async void SeasonsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null or non-season selection, such as when the list is cleared, ends the handler
            // here.
            if (SeasonsListBox.SelectedItem is not SeasonEntry season) return;

            EpisodesHeaderText.Text = "حلقات " + season.Title;
            var episodes = new List<EpisodeEntry>();

            try
            {
                var url = $"{Services.TmdbService.BaseUrl}/tv/{_series.Id}/season/{season.SeasonNumber}?api_key={Services.TmdbService.ApiKey}&language=ar-SA";
                var body = await Http.GetStringAsync(url);
                using var doc = JsonDocument.Parse(body);

                if (doc.RootElement.TryGetProperty("episodes", out var epsEl) && epsEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var ep in epsEl.EnumerateArray())
                    {
                        // Uses the same rule as seasons: entries without a positive number are
                        // skipped.
                        var epNum = ep.TryGetProperty("episode_number", out var en) && en.TryGetInt32(out var n) ? n : 0;
                        if (epNum <= 0) continue;

                        var name = ep.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(nameEl.GetString())
                            ? nameEl.GetString()!
                            : $"الحلقة {epNum}";

                        // An empty date leaves the second line of the episode template blank.
                        var airDate = ep.TryGetProperty("air_date", out var aEl) && aEl.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(aEl.GetString())
                            ? "تاريخ العرض: " + aEl.GetString()!
                            : string.Empty;

                        episodes.Add(new EpisodeEntry(season.SeasonNumber, epNum, $"الحلقة {epNum} — {name}", airDate));
                    }
                }
            }
            catch
            {
            }

            // Example: a season with EpisodeCount 12 and no usable response produces "الحلقة 1"
            // through "الحلقة 12" with no dates.
            if (episodes.Count == 0)
            {
                for (int i = 1; i <= season.EpisodeCount; i++)
                    episodes.Add(new EpisodeEntry(season.SeasonNumber, i, $"الحلقة {i}", string.Empty));
            }

            // A response for a season that is no longer selected arrived late and is dropped.
            if (!ReferenceEquals(SeasonsListBox.SelectedItem, season)) return;

            // Sorted by number so the list does not depend on the response order; a new list
            // replaces the old one on each season change.
            EpisodesListBox.ItemsSource = episodes.OrderBy(x => x.EpisodeNumber).ToList();
        }

        private void EpisodesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (EpisodesListBox.SelectedItem is not EpisodeEntry episode) return;
            // The player is owned by this window's owner when there is one, otherwise by this
            // window, and it is shown modeless.
            var player = new PlayerWindow(_series, episode.SeasonNumber, episode.EpisodeNumber)
            {
                Owner = Owner ?? this
            };
            player.Show();
            // Clearing the selection lets the same episode be picked again; the SelectionChanged
            // this raises sees null and returns at the type check.
            EpisodesListBox.SelectedItem = null;
        }

        private void ApplyDarkTitleBar()
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // The handle is zero before the native window exists, and in that case the title bar
            // keeps its default look.
            if (hwnd == IntPtr.Zero) return;
            int value = 1;
            // The size 4 is the byte size of the int passed by reference, and the value 1 turns
            // dark mode on.
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, 4);
            int captionColor = 0x00140F0D;
            DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref captionColor, 4);
        }
    }
}
