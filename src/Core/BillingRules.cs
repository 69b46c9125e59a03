namespace TelephoneSip.Core;

/// <summary>
/// Règles de facturation des appels : taux horaire (€/h) et minutage arrondi au palier
/// supérieur de RoundingMinutes minutes, avec un minimum facturé de MinimumMinutes.
/// </summary>
public sealed class BillingRules
{
    public double DefaultRate { get; set; }
    public int RoundingMinutes { get; set; } = 1;
    public int MinimumMinutes { get; set; }

    /// <summary>Durée facturée en minutes (0 si l'appel n'a pas duré).</summary>
    public int BilledMinutes(int seconds)
    {
        if (seconds <= 0) return 0;
        // A rounding value of zero or less is treated as 1 minute.
        int step = Math.Max(1, RoundingMinutes);
        // For 61 s, step 1 gives 2 minutes and step 5 gives 5. Exactly 60 s with step 1 gives 1.
        int byRounding = (int)Math.Ceiling(seconds / (step * 60.0)) * step;
        // The minimum applies only to calls that lasted. With a minimum of 3, a 30 s call is
        // billed 3 minutes.
        return Math.Max(byRounding, MinimumMinutes);
    }
}
