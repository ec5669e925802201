using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using DraroDor.Models;
using DraroDor.Services;

namespace DraroDor.Controls;

/// <summary>
/// The preview card MainShellView places over a hovered poster. It shows one bound item and hands
/// it back through PlayRequested or FavoriteToggled; the host keeps the favourite set.
/// </summary>
public partial class HoverPreviewPopup : UserControl
{
    private MediaItem? _item;

    public event EventHandler<MediaItem>? PlayRequested;
    public event EventHandler<MediaItem>? FavoriteToggled;

    public HoverPreviewPopup()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Uses the backdrop first and the poster second; without either the image is cleared.
    /// </summary>
    public void BindItem(MediaItem item, bool isFavorite)
    {
        _item = item;
        TitleText.Text = item.DisplayTitle;
        MetaText.Text = item.Year + " • ★ " + item.RatingText;
        OverviewText.Text = item.Overview;
        PlayButton.Content = LocalizationService.T("Play");

        var imgUrl = !string.IsNullOrWhiteSpace(item.BackdropUrl) ? item.BackdropUrl : item.PosterUrl;
        PreviewImage.Source = null;
        if (!string.IsNullOrWhiteSpace(imgUrl) && Uri.TryCreate(imgUrl, UriKind.Absolute, out var uri))
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = uri;
            image.DecodePixelWidth = 640;
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            PreviewImage.Source = image;
        }

        SetFavoriteState(isFavorite);
    }

    public void SetFavoriteState(bool isFavorite)
    {
        FavoriteButton.Content = isFavorite ? "♥" : "♡";
    }

    private void PlayButton_Click(object sender, RoutedEventArgs e)
    {
        if (_item is not null)
            PlayRequested?.Invoke(this, _item);
    }

    private void FavoriteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_item is not null)
            FavoriteToggled?.Invoke(this, _item);
    }
}
