namespace SELSAREN.Desktop.Services.Communication.WhatsApp;

/// <summary>Seam over <see cref="Random"/> so human-timing tests stay deterministic.</summary>
public interface IHumanRandom
{
    /// <summary>
    /// The upper bound is excluded, as with Random.Next.
    /// </summary>
    int Next(int minInclusive, int maxExclusive);
}
