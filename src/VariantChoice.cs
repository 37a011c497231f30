namespace CraftTodo;

/// <summary>
/// Which of a group need's variants the tree shows.
/// </summary>
internal static class VariantChoice
{
    /// <summary>
    /// The preferred variant while it still holds what is wanted, so the row does not jump between
    /// variants as stock changes; otherwise the one with the most in stock, ties going to the
    /// preferred one, then to the earlier one. -1 with no variants.
    /// </summary>
    public static int Pick(int[] haves, int preferred, int wanted)
    {
        if (haves == null || haves.Length == 0)
        {
            return -1;
        }
        var hasPreferred = preferred >= 0 && preferred < haves.Length;
        if (hasPreferred && wanted > 0 && haves[preferred] >= wanted)
        {
            return preferred;
        }
        var best = hasPreferred ? preferred : 0;
        for (var i = 0; i < haves.Length; i++)
        {
            // Only more stock replaces the current pick, which keeps ties on it.
            if (haves[i] > haves[best])
            {
                best = i;
            }
        }
        return best;
    }
}
