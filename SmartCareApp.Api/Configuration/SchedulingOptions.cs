namespace SmartCareApp.Api.Configuration;

/// <summary>Appointment scheduling settings, bound from the "Scheduling" section of configuration.</summary>
public sealed class SchedulingOptions
{
    public const string SectionName = "Scheduling";

    /// <summary>
    /// Durations are in minutes and the look-ahead is in days; the defaults give a 10–240 minute
    /// window.
    /// </summary>
    public int MinDurationMinutes { get; set; } = 10;

    public int MaxDurationMinutes { get; set; } = 240;

    public int MaxDaysAhead { get; set; } = 180;

    public int NoShowGraceMinutes { get; set; } = 15;
}
