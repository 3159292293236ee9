using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Dalsavan.Infrastructure.Platform;

namespace Dalsavan.Desktop.Controls;

/// <summary>
/// An image loaded from a URL (or a local file path). Downloads are kept in a disk cache under
/// <see cref="AppDataPaths.CacheRoot"/>, and the image is decoded at <see cref="DecodeWidth"/>
/// pixels wide when set. A failed load leaves the image empty, so what lies beneath shows.
/// </summary>
public class RemoteImage : Image
{
    public static readonly StyledProperty<string?> UrlProperty =
        AvaloniaProperty.Register<RemoteImage, string?>(nameof(Url));

    public static readonly StyledProperty<int> DecodeWidthProperty =
        AvaloniaProperty.Register<RemoteImage, int>(nameof(DecodeWidth));

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    static RemoteImage()
    {
        UrlProperty.Changed.AddClassHandler<RemoteImage>((image, _) => image.Load());
    }

    public string? Url
    {
        get => GetValue(UrlProperty);
        set => SetValue(UrlProperty, value);
    }

    public int DecodeWidth
    {
        get => GetValue(DecodeWidthProperty);
        set => SetValue(DecodeWidthProperty, value);
    }

    protected override Type StyleKeyOverride => typeof(Image);

    private async void Load()
    {
        var url = Url;
        Source = null;
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        var decodeWidth = DecodeWidth;
        try
        {
            var bitmap = await Task.Run(async () =>
            {
                var bytes = await ReadAsync(url);
                using var stream = new MemoryStream(bytes);
                return decodeWidth > 0 ? Bitmap.DecodeToWidth(stream, decodeWidth) : new Bitmap(stream);
            });
            // The URL may have changed while loading (recycled item containers); only the latest wins.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (Url == url)
                {
                    Source = bitmap;
                }
            });
        }
        catch (Exception)
        {
        }
    }

    private static async Task<byte[]> ReadAsync(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.IsFile)
        {
            return await File.ReadAllBytesAsync(uri?.LocalPath ?? url);
        }

        var cacheFile = Path.Combine(AppDataPaths.CacheRoot, "images", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url))));
        if (File.Exists(cacheFile))
        {
            return await File.ReadAllBytesAsync(cacheFile);
        }

        var bytes = await Http.GetByteArrayAsync(uri);
        Directory.CreateDirectory(Path.GetDirectoryName(cacheFile)!);
        await File.WriteAllBytesAsync(cacheFile, bytes);
        return bytes;
    }
}
