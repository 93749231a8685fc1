namespace SmartCareApp.Api.Models;

/// <summary>One sweep of the no-show detector.</summary>
public sealed record NoShowRunResult(
    int Checked,
    int MarkedNoShow,
    IReadOnlyList<string> MarkedAppointmentIds,
    IReadOnlyList<string> Skipped);

/// <summary>Status breakdown for reports.</summary>
public sealed record AppointmentSummaryReport(
    DateTimeOffset From,
    DateTimeOffset To,
    int Total,
    int Completed,
    int Cancelled,
    int NoShow,
    int Upcoming,
    int PendingConfirmation,
    int InProgress);
