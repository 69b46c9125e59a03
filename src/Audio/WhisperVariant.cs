using System.IO;
using TelephoneSip.Core;

namespace TelephoneSip.Audio;

/// <summary>
/// Un modèle Whisper téléchargeable : nom, fichier, taille attendue et empreinte SHA-256.
/// </summary>
public sealed class WhisperVariant
{
    public WhisperVariant(string name, string fileName, long fileSize, string sha256)
    {
        Name = name;
        FileName = fileName;
        FileSize = fileSize;
        Sha256 = sha256;
    }

    public string Name { get; }
    public string FileName { get; }
    public long FileSize { get; }
    public string Sha256 { get; }

    /// <summary>
    /// Sources de téléchargement : le dépôt public d'abord, puis le miroir.
    /// </summary>
    public string[] Urls => [
        $"https://huggingface.co/ggerganov/whisper.cpp/resolve/main/{FileName}",
        $"https://downloads.example/download/whisper/{FileName}"];

    /// <summary>
    /// Integer division in decimal megabytes: 142,000,000 bytes shows as "142 Mo", and anything
    /// under 1,000,000 bytes shows as "0 Mo".
    /// </summary>
    public string SizeText => $"{FileSize / 1_000_000} Mo";

    public string FilePath => Path.Combine(AppPaths.SpeechModelDirectory, FileName);

    /// <summary>Le fichier existe et sa taille est celle du modèle attendu.</summary>
    public bool IsInstalled
    {
        get
        {
            try
            {
                var info = new FileInfo(FilePath);
                // Only the file size is compared here; the SHA-256 is not checked.
                return info.Exists && info.Length == FileSize;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
