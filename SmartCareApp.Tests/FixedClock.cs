namespace SmartCareApp.Tests;

/// <summary>Deterministic clock so past/future rules can be tested.</summary>
internal sealed class FixedClock(DateTimeOffset now) : TimeProvider
{
    /// <summary>The instant every call returns until a test moves it.</summary>
    public DateTimeOffset Now { get; set; } = now;

    /// <summary>
    /// Returns the same instant on every call, so past and future checks are repeatable.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => Now;
}
