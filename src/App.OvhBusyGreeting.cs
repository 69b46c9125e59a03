/*
 * Keeps the busy-line greeting of an OVH line in step with the local setting, using the shared
 * records list as the memory of what was uploaded. EnsureBusyGreetingAsync builds a source key
 * with SourceKeyOf, compares it with the stored "occupe" record and then keeps, repairs, deletes
 * or replaces the remote greeting, editing the records list to match. It returns true whenever the
 * list or a record in it changed. Concat joins two sample arrays with a silent gap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace TelephoneSip;

public partial class App : System.Windows.Application
{
    private async Task<bool> EnsureBusyGreetingAsync(TelephoneSip.Ovh.OvhClient ovh, TelephoneSip.Ovh.OvhLine line, List<TelephoneSip.Ovh.OvhSoundRecord> records, string mode, string text, string file, string? voice = null) {
        TelephoneSip.Ovh.OvhSoundRecord? previous = records.FirstOrDefault(r => r.Kind == "occupe");
        // A missing file in "fichier" mode leaves the remote greeting and the records untouched.
        if (mode == "fichier" && file is null) {
            _log.Warn(Category, "Ligne OVH " + line.ServiceName + " : le fichier du message de ligne occupée est introuvable, le message en place chez OVH est conservé.");
            return false;
        }
        // Any other mode means no busy greeting: the existing one is deleted, and true is returned
        // only when there was one to delete.
        if (mode != "message" && mode != "fichier") {
            if (previous is null) return false;
            await ovh.DeleteGreetingAsync(line.BillingAccount, line.ServiceName, previous.SoundId).ConfigureAwait(false);
            records.Remove(previous);
            return true;
        }
        // The file only counts in "fichier" mode, so a leftover path does not change the key of a
        // spoken message.
        string key = SourceKeyOf(new OvhMessageSource { Text = text, File = mode == "fichier" ? file : null, Voice = Audio.AiVoice.Normalize(voice) });
        if (previous is not null && previous.SourceKey == key) {
            // Same key: only check whether the uploaded greeting is still there.
            List<long> busyIds = await ovh.GetGreetingIdsAsync(line.BillingAccount, line.ServiceName, "busy").ConfigureAwait(false);
            if (busyIds.Contains(previous.SoundId)) return false;
            // An empty busy list whose voicemail announce already carries the busy greeting name
            // also counts as in place.
            if (busyIds.Count == 0
                && await ovh.GetVoicemailAnnounceAsync(line.BillingAccount, line.ServiceName).ConfigureAwait(false) == TelephoneSip.Ovh.OvhClient.BusyGreetingName(line.ServiceName)) {
                return false;
            }
            // With ids [5, 8, 9], the record adopts 9 and ids 5 and 8 are deleted; a failing
            // delete is ignored.
            if (busyIds.Count > 0) {
                previous.SoundId = busyIds[busyIds.Count - 1];
                foreach (long stale in busyIds.Take(busyIds.Count - 1)) {
                    try {
                        await ovh.DeleteGreetingAsync(line.BillingAccount, line.ServiceName, stale).ConfigureAwait(false);
                    } catch (TelephoneSip.Ovh.OvhException) {
                    }
                }
                return true;
            }
        }
        // Reached with a changed key, with no record, or when the remote greeting is gone; the old
        // one is deleted before the new upload.
        if (previous is not null) {
            await ovh.DeleteGreetingAsync(line.BillingAccount, line.ServiceName, previous.SoundId).ConfigureAwait(false);
            records.Remove(previous);
        }
        byte[] wav = Audio.VoicemailGreeting.ToWavBytes(mode == "fichier"
            ? Audio.VoicemailGreeting.Build(null, file, line.ServiceName, voice)
            : Audio.VoicemailGreeting.Synthesize(text, voice));
        long soundId = await ovh.UploadBusyGreetingAsync(line.BillingAccount, line.ServiceName, wav).ConfigureAwait(false);
        records.Add(new TelephoneSip.Ovh.OvhSoundRecord {
            Kind = "occupe",
            SourceKey = key,
            Sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(wav)),
            Size = wav.Length,
            SoundId = soundId
        });
        _log.Info(Category, "Ligne OVH " + line.ServiceName + " : message de ligne occupée déposé sur le répondeur OVH.");
        return true;
    }
    /// <summary>
    /// Returns first itself when second is null or empty; otherwise 10 and 6 samples give 4016,
    /// with second starting at index 4010.
    /// </summary>
    private static short[] Concat(short[] first, short[] second) {
        if (second is null || second.Length == 0) return first;
        short[] output = new short[first.Length + 4000 + second.Length];
        Array.Copy(first, output, first.Length);
        Array.Copy(second, 0, output, first.Length + 4000, second.Length);
        return output;
    }

    /// <summary>Empreinte du corps d'un message : le nom de fichier chez OVH est
    /// opaque, c'est elle qui dit à quoi correspond un message déjà déposé.
    /// Fichier modifié en place (même chemin) : la taille ET la date décalées
    /// donnent une autre empreinte, donc une nouvelle téléversion.</summary>
    private static string SourceKeyOf(OvhMessageSource source) {
        // Second-part suffix: an existing File2 adds its size and write ticks, otherwise Text2
        // adds its hash and voice signature, else nothing.
        string secondPartKey = source.File2 is not null && File.Exists(source.File2)
            ? "|2file:" + new System.IO.FileInfo(source.File2).Length + "|" + new System.IO.FileInfo(source.File2).LastWriteTimeUtc.Ticks
            : source.Text2 is not null
                ? "|2tts:" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(source.Text2))) + "|" + Audio.AiVoice.Signature(source.Voice)
                : string.Empty;
        // A missing file falls through to the text key, so a deleted file changes the key.
        if (!string.IsNullOrWhiteSpace(source.File) && File.Exists(source.File)) {
            System.IO.FileInfo info = new System.IO.FileInfo(source.File);
            return "file:" + info.FullName + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks + (source.Kind == "accueil" || source.Raw ? "|tone" : "") + secondPartKey;
        }
        // The same text gives different keys when recorded or used as "accueil".
        return "tts:" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(source.Text + (source.Recording ? "|enregistrement" : "") + (source.Kind == "accueil" ? "|tone" : "")))) + "|" + Audio.AiVoice.Signature(source.Voice) + secondPartKey;
    }
}
