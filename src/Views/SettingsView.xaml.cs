/*
 * Shows the account, subscription, device, update and sign-out sections of the settings screen and
 * handles their buttons. LoadAccountDataAsync fetches subscription and device data into private
 * fields. ApplyLocalization then draws every label from those fields and the current language, so
 * any change to the state is followed by a call to it. The update checks share _latestDownloadUrl
 * with the download handler, which fetches the installer, starts it and shuts the application
 * down. Logout ends by raising LogoutRequested for the host, even when sign-out fails.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DraroDor.Services;

namespace DraroDor.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Serves the silent check after loading, the manual check button and the installer download.
    /// </summary>
    private readonly UpdateService _updateService = new();
    private SupabaseService? _supabase;
    /// <summary>
    /// Token for the current account load; each new load cancels the old token and replaces it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Whether the password is shown in clear; every account load resets it to hidden.
    /// </summary>
    private bool _passwordVisible;
    private bool _isSubActive;
    private DateTimeOffset? _subStart;
    private DateTimeOffset? _subEnd;
    private int _remainingDays;
    private int _devicesCount;
    /// <summary>
    /// Set only when an update check reports an update with a non-blank URL; the download handler
    /// does nothing while it is empty.
    /// </summary>
    private string _latestDownloadUrl = string.Empty;

    public event EventHandler? LogoutRequested;

    public SettingsView()
    {
        InitializeComponent();

        // Redraws every label on each LanguageChanged event, then once now so the view starts in
        // the current language.
        LocalizationService.LanguageChanged += (_, _) => ApplyLocalization();
        ApplyLocalization();
    }

    /// <summary>
    /// Each count gets group separators under the invariant culture, so 12345 shows as 12,345
    /// whatever the UI language.
    /// </summary>
    public void UpdateContentStats(int liveCount, int moviesCount, int seriesCount)
    {
        LiveStatsCountText.Text = liveCount.ToString("N0", CultureInfo.InvariantCulture);
        MoviesStatsCountText.Text = moviesCount.ToString("N0", CultureInfo.InvariantCulture);
        SeriesStatsCountText.Text = seriesCount.ToString("N0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Keeps the service for later drawing and logout, cancels any load still running, and fetches
    /// the subscription status and then the device count with one shared token.
    /// </summary>
    public async Task LoadAccountDataAsync(SupabaseService supabase)
    {
        _supabase = supabase;
        _passwordVisible = false;
        _cts?.Cancel();
        _cts = new CancellationTokenSource();

        // Cleared first, so no user, or a failed or cancelled request, leaves no previous load's
        // values.
        _isSubActive = false;
        _subStart = null;
        _subEnd = null;
        _remainingDays = 0;
        _devicesCount = 0;

        if (_supabase == null || string.IsNullOrWhiteSpace(_supabase.UserId))
        {
            ApplyLocalization();
            return;
        }

        try
        {
            // The subscription fields are set before the device count is requested, so if only the
            // second call fails, the real subscription is shown while the device count stays 0.
            var status = await _supabase.CheckSubscriptionAsync(_cts.Token);
            _isSubActive = status.IsActive;
            _subStart = status.CreatedAt;
            _subEnd = status.ExpiresAt;
            _remainingDays = status.RemainingDays;

            _devicesCount = await _supabase.GetConnectedDevicesCountAsync(_cts.Token);
        }
        catch
        {
        }

        // Draws whatever the fields now hold, then starts the update check without awaiting it, so
        // this method does not wait on the update server.
        ApplyLocalization();
        _ = CheckUpdateSilentlyAsync();
    }

    /// <summary>
    /// Works like the manual check but shows no loading text, and it swallows errors, so a failed
    /// check keeps the earlier status text and button state.
    /// </summary>
    private async Task CheckUpdateSilentlyAsync()
    {
        try
        {
            var update = await _updateService.CheckForUpdateAsync(_supabase?.AccessToken);
            UpdateStatusText.Text = update.Message;
            if (update.HasUpdate && !string.IsNullOrWhiteSpace(update.DownloadUrl))
            {
                _latestDownloadUrl = update.DownloadUrl;
                BtnDownloadUpdate.Visibility = Visibility.Visible;
            }
            else
            {
                _latestDownloadUrl = string.Empty;
                BtnDownloadUpdate.Visibility = Visibility.Collapsed;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Rebuilds every text, style and value in the view from the current language and the stored
    /// account fields; callers change a field and then call this to show it.
    /// </summary>
    public void ApplyLocalization()
    {
        FlowDirection = LocalizationService.GetFlowDirection();

        SettingsTitleText.Text = LocalizationService.T("SettingsTitle");
        LanguageSectionText.Text = LocalizationService.T("LanguageSection");
        BtnLangAr.Content = LocalizationService.T("Arabic");
        BtnLangEn.Content = LocalizationService.T("English");

        // The button of the active language gets the primary style and the other button gets the
        // secondary one.
        BtnLangAr.Style = (Style)FindResource(LocalizationService.IsEnglish ? "SecondaryDarkButton" : "PrimaryRedButton");
        BtnLangEn.Style = (Style)FindResource(LocalizationService.IsEnglish ? "PrimaryRedButton" : "SecondaryDarkButton");

        SubscriptionSectionText.Text = LocalizationService.T("SubscriptionSection");
        PasswordLabelText.Text = LocalizationService.T("PasswordLabel");
        StartDateLabelText.Text = LocalizationService.T("StartDateLabel");
        EndDateLabelText.Text = LocalizationService.T("EndDateLabel");

        // Uses the numeric username first, then the part of the email before the first '@', and
        // shows '-' when neither is set or no service is loaded.
        var safeUsername = !string.IsNullOrWhiteSpace(_supabase?.NumericUsername)
            ? _supabase.NumericUsername
            : !string.IsNullOrWhiteSpace(_supabase?.UserEmail)
                ? _supabase.UserEmail.Split('@')[0]
                : "-";
        UsernameValueText.Text = safeUsername;

        var password = _supabase?.UserPassword ?? string.Empty;
        if (string.IsNullOrEmpty(password))
        {
            PasswordValueText.Text = "-";
            BtnTogglePassword.Visibility = Visibility.Collapsed;
        }
        else
        {
            BtnTogglePassword.Visibility = Visibility.Visible;
            // The mask is one bullet per character, capped at ten, so a 4-character password shows
            // 4 bullets and a 14-character one shows 10.
            PasswordValueText.Text = _passwordVisible
                ? password
                : new string('•', Math.Min(password.Length, 10));
            BtnTogglePassword.Content = LocalizationService.T(_passwordVisible ? "Hide" : "Show");
        }

        // The badge text and colour depend only on the active flag, so a subscription that is
        // inactive or was never loaded reads as expired.
        SubStatusBadgeText.Text = LocalizationService.T(_isSubActive ? "StatusActive" : "StatusExpired");
        SubStatusBadgeText.Foreground = _isSubActive
            ? new SolidColorBrush(Color.FromRgb(56, 211, 153))
            : new SolidColorBrush(Color.FromRgb(255, 77, 86));

        StartDateValueText.Text = FormatGregorianDate(_subStart);
        EndDateValueText.Text = FormatGregorianDate(_subEnd);
        // The remaining days appear only for an active subscription; otherwise the text is fixed
        // and _remainingDays is ignored.
        RemainingDaysValueText.Text = _isSubActive
            ? (LocalizationService.IsEnglish ? $"{_remainingDays} days remaining" : $"{_remainingDays} يوم متبقي")
            : (LocalizationService.IsEnglish ? "0 days" : "منتهي");

        DevicesSectionText.Text = LocalizationService.T("DevicesSection");
        ConnectedDevicesText.Text = LocalizationService.T("ConnectedDevicesCount", _devicesCount);

        UpdatesSectionText.Text = LocalizationService.T("UpdatesSection");
        CurrentVersionText.Text = LocalizationService.T("CurrentVersionLabel", "1.0.0");
        BtnCheckUpdates.Content = LocalizationService.T("CheckForUpdates");
        BtnDownloadUpdate.Content = LocalizationService.T("DownloadUpdate");

        // These sign-out labels are picked inline by language rather than taken from the
        // translation table.
        LogoutSectionText.Text = LocalizationService.IsEnglish ? "Sign Out" : "تسجيل الخروج";
        LogoutDescText.Text = LocalizationService.IsEnglish
            ? "End the current session and return to the login screen"
            : "إنهاء الجلسة الحالية والعودة إلى شاشة تسجيل الدخول";
        BtnLogout.Content = LocalizationService.IsEnglish ? "Sign Out" : "تسجيل خروج";
    }

    /// <summary>
    /// Disables the button while signing out and raises LogoutRequested in finally, so the host is
    /// told even when there is no service or sign-out throws.
    /// </summary>
    private async void BtnLogout_Click(object sender, RoutedEventArgs e)
    {
        BtnLogout.IsEnabled = false;
        try
        {
            if (_supabase != null)
            {
                await _supabase.SignOutAsync();
            }
        }
        catch
        {
        }
        finally
        {
            BtnLogout.IsEnabled = true;
            LogoutRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Returns '-' when there is no date; otherwise gives the local-time date as yyyy-MM-dd under
    /// the invariant culture, which keeps the Gregorian calendar even when the UI is in Arabic.
    /// </summary>
    private static string FormatGregorianDate(DateTimeOffset? date)
    {
        if (!date.HasValue)
        {
            return "-";
        }

        return date.Value.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    private void BtnLangAr_Click(object sender, RoutedEventArgs e)
    {
        LocalizationService.SetLanguage("ar");
    }

    private void BtnLangEn_Click(object sender, RoutedEventArgs e)
    {
        LocalizationService.SetLanguage("en");
    }

    private void BtnTogglePassword_Click(object sender, RoutedEventArgs e)
    {
        // Flipping the flag and redrawing also switches the toggle's Show/Hide text.
        _passwordVisible = !_passwordVisible;
        ApplyLocalization();
    }

    /// <summary>
    /// Clears any earlier link and hides the download button before checking, so a stale URL cannot
    /// be downloaded while the new check runs; the check button stays disabled until the check
    /// finishes.
    /// </summary>
    private async void BtnCheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        BtnCheckUpdates.IsEnabled = false;
        BtnDownloadUpdate.Visibility = Visibility.Collapsed;
        _latestDownloadUrl = string.Empty;
        UpdateStatusText.Text = LocalizationService.T("Loading");

        try
        {
            var result = await _updateService.CheckForUpdateAsync(_supabase?.AccessToken);
            UpdateStatusText.Text = result.Message;
            if (result.HasUpdate && !string.IsNullOrWhiteSpace(result.DownloadUrl))
            {
                _latestDownloadUrl = result.DownloadUrl;
                BtnDownloadUpdate.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            BtnCheckUpdates.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns at once when no update URL is known. Otherwise it locks both update buttons, shows
    /// progress while downloading, starts the downloaded installer through the shell and shuts the
    /// application down.
    /// </summary>
    private async void BtnDownloadUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_latestDownloadUrl))
        {
            return;
        }

        BtnDownloadUpdate.IsEnabled = false;
        BtnCheckUpdates.IsEnabled = false;

        DownloadProgressPanel.Visibility = Visibility.Visible;
        DownloadProgressText.Text = LocalizationService.T("DownloadingUpdate", 0);

        var storyboard = Resources["DownloadSpinnerStoryboard"] as Storyboard;
        if (storyboard != null)
        {
            // Begun as controllable, with this view as owner, so the finally block can stop it
            // through Stop(this).
            storyboard.Begin(this, true);
        }

        // A Progress<int> created on the UI thread posts each report back to that thread, so the
        // handler can set the text directly.
        var progress = new Progress<int>(percent =>
        {
            DownloadProgressText.Text = LocalizationService.T("DownloadingUpdate", percent);
        });

        try
        {
            var installerPath = await _updateService.DownloadUpdateAsync(_latestDownloadUrl, progress);

            UpdateStatusText.Text = LocalizationService.T("UpdateDownloadedReady");

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = installerPath,
                UseShellExecute = true
            });

            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // Shows the error message and re-enables the download button so the same URL can be
            // tried again.
            UpdateStatusText.Text = LocalizationService.T("UpdateDownloadFailed", ex.Message);
            BtnDownloadUpdate.IsEnabled = true;
        }
        finally
        {
            // Runs after success or failure: stops the spinner, hides the progress panel and
            // re-enables the check button.
            var sb = Resources["DownloadSpinnerStoryboard"] as Storyboard;
            if (sb != null)
            {
                sb.Stop(this);
            }

            DownloadProgressPanel.Visibility = Visibility.Collapsed;
            BtnCheckUpdates.IsEnabled = true;
        }
    }
}
