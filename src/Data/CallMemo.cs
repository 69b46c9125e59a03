namespace TelephoneSip.Data;

/// <summary>Résumé d'un contact pour l'écran d'appel : ce qui a déjà été échangé avec lui, pour ne pas avoir à
/// relire tout l'historique avant de décrocher, et ce qui a été épinglé comme devant sauter aux yeux.</summary>
public sealed record CallMemo(
    string? Note,
    bool Pinned,
    string? Level,
    DateTimeOffset? NoteDate,
    DateTimeOffset? LastExchange)
{
    /// <summary>Vrai quand la note est marquée comme « point d'attention » — rendue plus visible à l'écran.</summary>
    public bool IsAttention => Pinned && Level == "attention";

    /// <summary>Petit libellé du bloc mémo sur l'écran d'appel : note épinglée, dernière note, ou simple rappel d'un appel précédent.</summary>
    public string Title => Note is null ? "Déjà appelé" : $"{(Pinned ? "Note épinglée" : "Dernière note")}{(NoteDate is { } when ? $" · {when.LocalDateTime:dd/MM/yyyy}" : "")}";

    /// <summary>Date du dernier échange, mise en forme pour l'affichage (chaîne vide si aucun échange).</summary>
    public string LastExchangeText => LastExchange is { } d ? $"Dernier échange le {d.LocalDateTime:dd/MM/yyyy} à {d.LocalDateTime:HH:mm}" : "";
}
