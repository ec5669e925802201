/*
 * The start window. It restores the saved session, or signs the user in or up, then checks the
 * subscription: an account without active days sees only the activation-code box, and only an
 * active subscription or a redeemed code opens the main shell. Logging out returns here.
 */
using System.Windows;
using DraroDor.Services;
using DraroDor.Views;

namespace DraroDor;

public partial class MainWindow : Window
{
    private readonly SupabaseService _supabase = new();
    private MainShellView? _shell;

    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A restored session whose subscription is inactive stays signed in, so it goes straight to
    /// the activation box.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            var auto = await _supabase.TryAutoLoginAsync();
            if (auto.Success)
                await ShowShellAsync();
            else if (_supabase.IsAuthenticated)
                ShowPanel(activation: true, auto.Message);
            else
                ShowPanel(activation: false, auto.Message);
        });
    }

    private async void BtnSignIn_Click(object sender, RoutedEventArgs e)
        => await RunAsync(async () => await AfterAuthAsync(await _supabase.SignInWithNumericCredentialsAsync(UsernameBox.Text, PasswordBox.Password)));

    private async void BtnSignUp_Click(object sender, RoutedEventArgs e)
        => await RunAsync(async () => await AfterAuthAsync(await _supabase.SignUpWithNumericCredentialsAsync(UsernameBox.Text, PasswordBox.Password)));

    /// <summary>
    /// RemainingDays 0 means no active subscription.
    /// </summary>
    private async Task AfterAuthAsync(AuthResult result)
    {
        StatusText.Text = result.Message;
        if (!result.Success)
            return;

        var device = await _supabase.RegisterOrCheckDeviceAsync();
        if (device.RemainingDays > 0)
            await ShowShellAsync();
        else
            ShowPanel(activation: true, result.Message);
    }

    private async void BtnRedeem_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync(async () =>
        {
            var result = await _supabase.RedeemCodeAsync(ActivationCodeBox.Text);
            StatusText.Text = result.Message;
            if (result.Success)
                await ShowShellAsync();
        });
    }

    private async Task ShowShellAsync()
    {
        if (_shell is null)
        {
            _shell = new MainShellView();
            _shell.LogoutRequested += (_, _) => ShowPanel(activation: false, string.Empty);
            ShellHost.Content = _shell;
        }

        AuthPanel.Visibility = Visibility.Collapsed;
        ShellHost.Visibility = Visibility.Visible;
        await _shell.SetSupabaseSessionAsync(_supabase);
    }

    private void ShowPanel(bool activation, string message)
    {
        ShellHost.Visibility = Visibility.Collapsed;
        AuthPanel.Visibility = Visibility.Visible;
        SignInPanel.Visibility = activation ? Visibility.Collapsed : Visibility.Visible;
        ActivationPanel.Visibility = activation ? Visibility.Visible : Visibility.Collapsed;
        StatusText.Text = message;
    }

    /// <summary>
    /// The service lets network failures through; they are shown under the form, and the form
    /// stays usable.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        AuthPanel.IsEnabled = false;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            if (SignInPanel.Visibility != Visibility.Visible && ActivationPanel.Visibility != Visibility.Visible)
                ShowPanel(activation: false, string.Empty);
            StatusText.Text = ex.Message;
        }
        finally
        {
            AuthPanel.IsEnabled = true;
        }
    }
}
