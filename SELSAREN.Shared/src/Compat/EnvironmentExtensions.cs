using System.Diagnostics;

namespace System;

/// <summary>
/// Environment.TickCount64, which .NET Framework lacks.
/// </summary>
public static class EnvironmentExtensions
{
    private static readonly Stopwatch Uptime = Stopwatch.StartNew();
    private static readonly long StartTicks = Environment.TickCount & int.MaxValue;

    extension(Environment)
    {
        /// <summary>
        /// Milliseconds on a clock that does not wrap; only differences between readings matter.
        /// </summary>
        public static long TickCount64 => StartTicks + Uptime.ElapsedMilliseconds;
    }
}
