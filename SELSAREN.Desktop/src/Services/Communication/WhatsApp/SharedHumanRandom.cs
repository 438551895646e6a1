/*
 * Random.Shared-backed source; maxExclusive is excluded, as in Random.Next.
 */
namespace SELSAREN.Desktop.Services.Communication.WhatsApp;

public sealed class SharedHumanRandom : IHumanRandom
{
    public int Next(int minInclusive, int maxExclusive) =>
        Random.Shared.Next(minInclusive, maxExclusive);
}
