using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZenviVo.Models;

namespace ZenviVo.Services;

/// <summary>
/// The promo tiles the manifest fills: which slot a tile goes to, its colours and its image.
/// </summary>
public class PromoService
{
    private static readonly string[] Slots = ["hero", "side-top", "side-bottom", "banner", "wide"];
    private const int MaxImageBytes = 4 * 1024 * 1024;
    private static readonly TimeSpan ImageTimeout = TimeSpan.FromSeconds(15);
    private static readonly HttpClient HttpClient = new();

    public static string NormalizeSlot(string? slot) => (slot ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>A tile for a known slot with a title, text or image to show.</summary>
    public static bool IsValid(PromoTile tile)
    {
        return Slots.Contains(NormalizeSlot(tile.Slot))
               && (!string.IsNullOrWhiteSpace(tile.Title) || !string.IsNullOrWhiteSpace(tile.Text) || !string.IsNullOrWhiteSpace(tile.Image));
    }

    /// <summary>
    /// "#RRGGBB" or "#RRGGBBAA" gives a plain brush, two of them separated by a comma a
    /// top-to-bottom gradient; both come frozen.
    /// </summary>
    public static bool TryParseBrush(string? colors, [NotNullWhen(true)] out Brush? brush)
    {
        brush = null;
        var parts = (colors ?? string.Empty).Split(',', StringSplitOptions.TrimEntries);
        if (parts.Length > 2 || !parts.All(part => Regexes.HexColorRegex().IsMatch(part)))
        {
            return false;
        }
        var parsed = parts.Select(ParseColor).ToArray();
        brush = parsed.Length == 1
            ? new SolidColorBrush(parsed[0])
            : new LinearGradientBrush(parsed[0], parsed[1], new Point(0, 0), new Point(0, 1));
        brush.Freeze();
        return true;
    }

    // The alpha byte comes last ("#RRGGBBAA"); without it the colour is opaque.
    private static Color ParseColor(string hex)
    {
        byte Byte(int index) => Convert.ToByte(hex.Substring(index, 2), 16);
        return Color.FromArgb(hex.Length == 9 ? Byte(7) : (byte)255, Byte(1), Byte(3), Byte(5));
    }

    /// <summary>The image at an http(s) address, loaded in full and frozen; null for any other address.</summary>
    public async Task<BitmapImage?> GetImageAsync(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return null;
        }
        using var timeoutCts = new CancellationTokenSource(ImageTimeout);
        using var response = await HttpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }
        var bytes = await SyncService.ReadLimitedAsync(response, MaxImageBytes, "promo image", timeoutCts.Token);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = new MemoryStream(bytes);
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
