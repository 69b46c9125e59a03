using System.Windows.Media;
using System.Windows.Media.Imaging;
using TelephoneSip.Core;

namespace TelephoneSip.Data;

/// <summary>
/// Photos des contacts et logos des entreprises : copies réduites en PNG dans le cache d'images du
/// dossier de données (<c>img</c>), lues une fois puis gardées en mémoire.
/// </summary>
public static class ContactImages
{
    /// <summary>Only images that loaded are kept: a file written later under a missing path is still read.</summary>
    private static readonly Dictionary<string, ImageSource> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static string CacheDirectory => Path.Combine(AppPaths.DataDirectory, "img");

    /// <summary>Image du fichier, ou null s'il manque ou ne se lit pas.</summary>
    public static ImageSource? Load(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        lock (Cache)
        {
            if (Cache.TryGetValue(path, out var hit)) return hit;
            if (!File.Exists(path)) return null;
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file now, so it is not left locked and can be deleted.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(path);
                bitmap.EndInit();
                bitmap.Freeze();
                Cache[path] = bitmap;
                return bitmap;
            }
            catch (Exception) { return null; }
        }
    }

    /// <summary>Supprime le fichier (s'il existe) et l'oublie du cache.</summary>
    public static void Delete(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        lock (Cache) Cache.Remove(path);
        try { File.Delete(path); }
        catch (Exception) { }
    }

    /// <summary>
    /// Copie l'image dans le cache, réduite à <paramref name="maxPx"/> pixels de côté au plus ; renvoie
    /// le chemin de la copie. Lève une exception si le fichier n'est pas une image lisible.
    /// </summary>
    public static string SaveFile(string sourceFile, string prefix, int maxPx)
    {
        BitmapSource image;
        using (var stream = File.OpenRead(sourceFile))
        {
            image = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        }
        // The largest frame side sets the scale; a smaller image keeps its size.
        var scale = Math.Min(1.0, maxPx / (double)Math.Max(image.PixelWidth, image.PixelHeight));
        if (scale < 1.0) image = new TransformedBitmap(image, new ScaleTransform(scale, scale));
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        Directory.CreateDirectory(CacheDirectory);
        var path = Path.Combine(CacheDirectory, $"{prefix}-{Guid.NewGuid():N}.png");
        using (var output = File.Create(path))
        {
            encoder.Save(output);
        }
        return path;
    }
}
