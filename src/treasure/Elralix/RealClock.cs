using System;

namespace Elralix.Clock;

// ─────────────────────────────── реальные часы для сроков (секунды UTC от 1970)
public static class RealClock
{
    /// <summary>
    /// Deadlines below this were saved as world time: a billion seconds is 2001 in real time, and
    /// over thirty years of world time.
    /// </summary>
    private const double WorldTimeLimit = 1e9;

    private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public static double Now => (DateTime.UtcNow - Epoch).TotalSeconds;

    /// <summary>Срок во времени мира: больше нуля и далеко до любого реального.</summary>
    public static bool IsWorldTime(double t) => t > 0 && t < WorldTimeLimit;

    /// <summary>
    /// A world-time t moves onto real time by the offset between the two clocks sampled together;
    /// any other value, such as an inactive state's 0, stays as it is.
    /// </summary>
    public static double FromWorld(double t, double wasWorld, double wasClock) =>
        IsWorldTime(t) ? t + (wasClock - wasWorld) : t;
}
