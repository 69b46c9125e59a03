using TelephoneSip.Data;

namespace TelephoneSip.Core;

/// <summary>Une ligne du temps à facturer : un appel répondu, son client, son dossier, ses minutes et son montant.</summary>
public sealed class TimeEntry
{
    public TimeEntry(CallRecord record) => Record = record;

    public CallRecord Record { get; }
    /// <summary>Client : le contact ou l'entreprise du numéro, sinon le numéro.</summary>
    public string ClientText { get; init; } = "";
    /// <summary>Dossier de l'appel, sinon celui du contact ; vide sans dossier.</summary>
    public string Case { get; init; } = "";
    /// <summary>Durée réelle de la conversation, en secondes.</summary>
    public int RealSeconds { get; init; }
    /// <summary>Minutes facturées, d'après la durée retenue et les règles d'arrondi.</summary>
    public int BilledMinutes { get; init; }
    /// <summary>Taux horaire appliqué (€/h) ; 0 quand aucun taux n'est connu.</summary>
    public double Rate { get; init; }
    /// <summary>Montant en euros, arrondi au centime.</summary>
    public double Amount { get; init; }
    public bool Billable { get; init; }
}
