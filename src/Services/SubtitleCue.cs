/*
 * Holds one subtitle entry: its display interval and its text.
 */
namespace DraroDor.Services;

public sealed class SubtitleCue
{
    public TimeSpan Start { get; init; }

    public TimeSpan End { get; init; }

    public string Text { get; init; } = string.Empty;
}
