namespace TelephoneSip.Sms;

/// <summary>Fournisseur d'envoi de SMS (OVHcloud, Twilio).</summary>
public interface ISmsProvider
{
    /// <summary>Nom du fournisseur, tel qu'il figure dans le journal.</summary>
    string Name { get; }

    /// <summary>Envoie un SMS au numéro E.164 donné et renvoie la référence du fournisseur ; lève une exception en cas de refus.</summary>
    Task<string> SendAsync(string to, string text, CancellationToken token);
}
