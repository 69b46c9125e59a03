using System.IO;
using System.Security.Cryptography;
using System.Windows;
using TelephoneSip.Audio;
using TelephoneSip.Ovh;
using TelephoneSip.UI;

namespace TelephoneSip;

public partial class App : Application
{
    /// <summary>
    /// Prépare le son d'un message de la ligne et l'envoie chez OVH s'il a changé depuis le dernier envoi.
    /// Renvoie l'enregistrement à conserver, l'identifiant de l'ancien son OVH s'il y en avait un, et si un envoi a eu lieu.
    /// </summary>
    private async Task<(OvhSoundRecord Record, long? OldSoundId, bool Changed)> PublishMessageAsync(
        OvhMessageSource source, OvhSoundRecord? previous, OvhClient ovh, OvhLine line)
    {
        // The key identifies the source inputs; an unchanged key plus a matching size on OVH skips
        // all audio work.
        string sourceKey = SourceKeyOf(source);
        // Les sonneries d'accueil et d'attente sont des tonalités de la ligne, sans identifiant de son.
        bool isTone = source.Kind == "accueil" || source.Kind == "attente";

        // Tones carry no sound id, so only a zero id is checked; messages also compare the size
        // OVH reports with the expected byte count.
        async Task<bool> StillOnOvh(long expectedSize) =>
            isTone
                ? previous!.SoundId == 0L
                : previous!.SoundId > 0L
                  && await ovh.GetSoundSizeAsync(previous.SoundId, default).ConfigureAwait(false) == expectedSize;

        // Même source que lors du dernier envoi : rien à refaire.
        if (previous != null && previous.SourceKey == sourceKey && await StillOnOvh(previous.Size))
        {
            // A null old id tells the caller there is no OVH sound to remove.
            return (previous, null, false);
        }

        byte[] bytes;
        if (source.Raw)
        {
            // Raw sources are only re-encoded to MP3, without synthesis or assembly.
            bytes = Mp3Encoder.FromFile(source.File);
        }
        else if (source.Kind == "accueil")
        {
            bytes = VoicemailGreeting.ToWavBytes(
                MessagesEditor.BuildWelcome(source.Text, source.File, source.Name, source.Recording, source.Voice));
        }
        else
        {
            // A readable file takes precedence over text; missing text is synthesized from an
            // empty string.
            var first = !string.IsNullOrWhiteSpace(source.File) && File.Exists(source.File)
                ? VoicemailGreeting.Build(null, source.File, source.Name, source.Voice)
                : VoicemailGreeting.Synthesize(source.Text ?? "", source.Voice);
            // The second part is optional: with neither file nor text it stays null.
            var second = source.File2 != null && File.Exists(source.File2)
                ? VoicemailGreeting.Build(null, source.File2, source.Name, source.Voice)
                : source.Text2 != null ? VoicemailGreeting.Synthesize(source.Text2, source.Voice) : null;
            bytes = VoicemailGreeting.ToWavBytes(Concat(first, second));
        }
        if (isTone && !source.Raw)
        {
            // Tones are built as WAV and then converted, so every tone path ends up
            // as MP3.
            bytes = Mp3Encoder.FromWav(bytes);
        }

        // The hash covers the final uploaded bytes, so identical audio from different sources
        // matches.
        string hash = Convert.ToHexString(SHA256.HashData(bytes));

        // Même contenu sous une autre source : le son déjà chez OVH est repris tel quel.
        if (previous != null && previous.Sha256 == hash && await StillOnOvh(bytes.Length))
        {
            // The record is cloned so the caller's previous record stays unchanged; only the key
            // is updated, and Changed is true so the new key gets saved.
            OvhSoundRecord kept = previous.Clone();
            kept.SourceKey = sourceKey;
            return (kept, null, true);
        }

        // Only a positive id points to an OVH sound the caller may remove; tones keep zero.
        long? oldSoundId = previous?.SoundId > 0L ? previous!.SoundId : null;

        if (isTone)
        {
            // The tone name depends on the line and the kind, so each line keeps one file per
            // kind.
            await ovh.UploadToneAsync(line.BillingAccount, line.ServiceName,
                source.Kind == "accueil" ? "ringback" : "onHold",
                "allodesk-" + line.ServiceName + "-" + source.Kind + ".mp3", bytes, default).ConfigureAwait(false);
            _log.Info(Category, "Ligne OVH " + line.ServiceName + " : son « " + source.Kind + " » importé chez OVH (" + bytes.Length + " octets).");
            return (new OvhSoundRecord
            {
                Kind = source.Kind,
                SourceKey = sourceKey,
                Sha256 = hash,
                Size = bytes.Length,
                SoundId = 0L
            }, oldSoundId, true);
        }

        // The extension must match the encoding chosen above: MP3 for raw and welcome, WAV
        // otherwise.
        string extension = source.Raw || source.Kind == "accueil" ? ".mp3" : ".wav";
        long soundId = await ovh.UploadSoundAsync("allodesk-" + line.ServiceName + "-" + source.Kind + extension,
            "AlloDesk " + line.NumberText + " " + source.Kind, bytes, default).ConfigureAwait(false);
        _log.Info(Category, "Ligne OVH " + line.ServiceName + " : message « " + source.Kind + " » envoyé chez OVH (" + bytes.Length + " octets).");
        return (new OvhSoundRecord
        {
            Kind = source.Kind,
            SourceKey = sourceKey,
            Sha256 = hash,
            Size = bytes.Length,
            SoundId = soundId
        }, oldSoundId, true);
    }
}
