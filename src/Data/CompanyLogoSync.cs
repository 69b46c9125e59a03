using TelephoneSip.Core;

namespace TelephoneSip.Data;

/// <summary>
/// Recherche en tâche de fond le logo d'une société à partir de son site web, ou à défaut du domaine
/// de l'une de ses adresses courriel. Appelé après chaque rechargement des contacts.
/// </summary>
public static class CompanyLogoSync
{
    /// <summary>Active ou coupe la recherche automatique des logos.</summary>
    public static bool Enabled { get; set; } = true;

    /// <summary>
    /// Holds the ids of companies with a lookup in flight, shared across calls to Run so a later
    /// reload does not start a second download for the same company. It is only touched under its
    /// own lock because the tasks remove entries from pool threads.
    /// </summary>
    static readonly HashSet<long> Busy = [];

    /// <summary>Lance les recherches manquantes des sociétés présentes parmi les contacts données, dans l'ordre du répertoire.</summary>
    public static void Run(CompanyRepository repository, IReadOnlyList<Contact> contacts, Action onUpdated)
    {
        if (!Enabled) return;
        // Local to this run: one company referenced by several contacts is examined once.
        var started = new HashSet<long>();
        foreach (var company in contacts.SelectMany(c => c.CompanyRefs))
        {
            if (company.LogoPath is not null) continue; // déjà une image (manuelle ou récupérée)
            if (!started.Add(company.Id)) continue; // même société déjà examinée pour ce rechargement
            var target = CompanyLogos.DomainOfWebsite(company.Website)
                ?? company.EmailDomain
                ?? contacts.Where(c => c.CompanyRefs.Contains(company)).SelectMany(c => c.Emails).Select(e => CompanyLogos.DomainOfEmail(e.Email)).FirstOrDefault(d => d is not null);
            // If this domain was already tried, the lookup is skipped even when it found nothing,
            // so a failed domain is not fetched again on every reload.
            if (target is null || string.Equals(company.LogoChecked, target, StringComparison.OrdinalIgnoreCase)) continue;
            lock (Busy) if (!Busy.Add(company.Id)) continue;
            var id = company.Id;
            _ = Task.Run(async () =>
            {
                string? file = null;
                try
                {
                    // The result is null when no logo was found; SetLogo still records the domain
                    // so it is not tried again.
                    file = await CompanyLogos.FetchAsync(target).ConfigureAwait(false);
                    // Écriture même sans fichier : le domaine est noté comme déjà examiné.
                    repository.SetLogo(id, file, target);
                }
                catch (Exception) { }
                finally { lock (Busy) Busy.Remove(id); }
                // The callback runs on a pool thread and only when a file was obtained, so a
                // failed or empty lookup never triggers a refresh.
                if (file is not null) onUpdated();
            });
        }
    }
}
