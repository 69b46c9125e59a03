using TelephoneSip.Core;

namespace TelephoneSip.Audio;

/// <summary>
/// Le module de reconnaissance de la parole : le modèle Whisper « base » multilingue, téléchargé
/// une fois par l'utilisateur dans le dossier des modèles.
/// </summary>
public static class SpeechModel
{
    public static WhisperVariant Variant { get; } = new("base", "ggml-base.bin", 147_951_465,
        "60ed5bc3dd14eea856493d334349b405782ddcaf0028d4b5df4088345fba2efe");

    public static string SizeText => Variant.SizeText;
    public static string FilePath => Variant.FilePath;
    public static bool IsInstalled => Variant.IsInstalled;

    /// <summary>Télécharge le modèle, vérifie sa taille et son empreinte, puis le met en place.</summary>
    public static Task DownloadAsync(IProgress<double>? progress, CancellationToken cancel) =>
        FileDownload.DownloadAsync(Variant.Urls, Variant.FilePath, Variant.FileSize, Variant.Sha256, progress, cancel);
}
