namespace TelephoneSip;

internal static class ListExtensions
{
    /// <summary>Applique une action à la liste puis la renvoie, pour l'enchaîner dans une expression.</summary>
    public static List<T> Also<T>(this List<T> list, Action<List<T>> action)
    {
        // The same list instance is returned, so the action's changes are visible to the caller.
        action(list);
        return list;
    }
}
