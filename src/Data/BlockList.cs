using TelephoneSip.Core;

namespace TelephoneSip.Data;

/// <summary>La liste des numéros bloqués, chargée en mémoire : intercepter un appel entrant se
/// fait au rythme du téléphone, pas de la base.</summary>
public static class BlockList
{
    private static volatile HashSet<string> _keys = new();
    private static volatile List<string> _numbers = new();

    public static int Count => _keys.Count;

    /// <summary>Les numéros eux-mêmes (forme saisie), dans l'ordre de chargement — sert aux
    /// filtres de l'application sans passer par la base.</summary>
    public static IReadOnlyList<string> Numbers => _numbers;

    public static void Load(IEnumerable<BlockedNumber> numbers)
    {
        var keys = new HashSet<string>();
        var list = new List<string>();
        foreach (var n in numbers)
        {
            var key = PhoneNumberFormatter.ToKey(n.Number);
            if (key.Length > 0) { keys.Add(key); list.Add(n.Number); }
        }
        // Both collections are built fully and then swapped in, so a concurrent IsBlocked sees the
        // old or the new list, never a half-filled one.
        _keys = keys;
        _numbers = list;
        Changed?.Invoke();
    }

    /// <summary>Levé après chaque changement de la liste (pour que les filtres suivent).</summary>
    public static event Action? Changed;

    public static bool IsBlocked(string? number)
    {
        var key = PhoneNumberFormatter.ToKey(number);
        // A number with an empty key is never blocked.
        return key.Length > 0 && _keys.Contains(key);
    }
}
