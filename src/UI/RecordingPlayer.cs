using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using TelephoneSip.Data;

namespace TelephoneSip.UI;

/// <summary>
/// Lecture des enregistrements d'appel : les WAV s'ouvrent dans le lecteur
/// par défaut de Windows, comme les messages téléphoniques.
/// </summary>
public static class RecordingPlayer
{
    public static void Open(Window? owner, string path)
    {
        // An empty or missing path ends in a message rather than letting the shell throw.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            MessageWindow.Info(owner, "Enregistrement introuvable", "Le fichier de cet enregistrement n'existe plus :\n" + path + "\n\nIl a peut-être été déplacé ou supprimé.");
            return;
        }

        try
        {
            // UseShellExecute is required to open a file through its associated application;
            // without it Process.Start would try to run the WAV as an executable.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageWindow.Info(owner, "Lecture impossible", ex.Message);
        }
    }

    /// <summary>
    /// Dépose une copie lisible de l'enregistrement sur le Bureau, avec un
    /// nom porteur de sens (correspondant et date) au lieu du nom technique.
    /// </summary>
    public static void CopyToDesktop(Window? owner, CallRecord record)
    {
        if (record.RecordingPath is null || !File.Exists(record.RecordingPath))
        {
            MessageWindow.Info(owner, "Fichier introuvable", "L'enregistrement n'existe plus sur le disque.", true);
            return;
        }
        try
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var correspondant = record.DisplayText;
            // The display text can hold characters forbidden in file names; they are replaced by
            // spaces, then trimmed.
            foreach (var c in Path.GetInvalidFileNameChars())
                correspondant = correspondant.Replace(c, ' ');
            // Example: "ValdaRa Dupont 2024-03-05 14h07.wav", in local time with the source
            // file's extension.
            var nom = "ValdaRa " + correspondant.Trim() + " "
                      + record.StartedAt.LocalDateTime.ToString("yyyy-MM-dd HH'h'mm")
                      + Path.GetExtension(record.RecordingPath);
            var cible = Path.Combine(desktop, nom);
            var n = 2;
            // Never overwrites: an existing name becomes "… (2).wav", then "(3)", and so on until
            // a free name is found.
            while (File.Exists(cible))
                cible = Path.Combine(desktop, Path.GetFileNameWithoutExtension(nom) + " (" + n++ + ")" + Path.GetExtension(nom));
            File.Copy(record.RecordingPath, cible);
            MessageWindow.Info(owner, "Copie déposée sur le Bureau", Path.GetFileName(cible));
        }
        catch (Exception ex)
        {
            MessageWindow.Info(owner, "Copie impossible", ex.Message, true);
        }
    }

    public static void OpenFolder(Window? owner, string folder)
    {
        try
        {
            // Created first so that Explorer opens the folder even before any recording exists.
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageWindow.Info(owner, "Ouverture impossible", ex.Message);
        }
    }
}
