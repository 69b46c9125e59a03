namespace TelephoneSip.Ai;

/// <summary>Une chose à faire après l'appel : quoi, par qui, pour quand.</summary>
public sealed class SummaryAction
{
    public string What { get; set; } = "";
    public string? Who { get; set; }
    public string? When { get; set; }

    /// <summary>« quoi (qui, quand) », la forme que la fenêtre Conversation relit après correction.</summary>
    public string Text
    {
        get
        {
            var who = Who?.Trim() ?? "";
            var when = When?.Trim() ?? "";
            if (when.Length > 0) return $"{What} ({who}, {when})";
            return who.Length > 0 ? $"{What} ({who})" : What;
        }
    }
}
