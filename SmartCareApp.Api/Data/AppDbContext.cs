using Microsoft.EntityFrameworkCore;

namespace SmartCareApp.Api.Data;

/// <summary>
/// PostgreSQL store for the operational rows that sit beside the FHIR data: appointment workflow
/// state, encounter links, follow-ups and the audit trail.
/// </summary>
public sealed class AppDbContext(DbContextOptions<AppDbContext> options) : DbContext(options)
{
    public DbSet<AppointmentWorkflow> AppointmentWorkflows => Set<AppointmentWorkflow>();
    public DbSet<EncounterLink> EncounterLinks => Set<EncounterLink>();
    public DbSet<FollowUpItem> FollowUpItems => Set<FollowUpItem>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
}

/// <summary>The local status history of one FHIR Appointment.</summary>
public sealed class AppointmentWorkflow
{
    public Guid Id { get; set; }
    public string AppointmentFhirId { get; set; } = "";
    public string PatientFhirId { get; set; } = "";
    public string PractitionerFhirId { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>Links a visit (FHIR Encounter) to the appointment it was started from.</summary>
public sealed class EncounterLink
{
    public Guid Id { get; set; }
    public string EncounterFhirId { get; set; } = "";
    public string AppointmentFhirId { get; set; } = "";
    public string PatientFhirId { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
}

/// <summary>A follow-up task for staff, created when an appointment is marked no-show.</summary>
public sealed class FollowUpItem
{
    public Guid Id { get; set; }
    public string AppointmentFhirId { get; set; } = "";
    public string PatientFhirId { get; set; } = "";
    public string PractitionerFhirId { get; set; } = "";
    public string Reason { get; set; } = "";
    public DateTimeOffset DueAt { get; set; }
    /// <summary>One of the <see cref="FollowUpStatus"/> values.</summary>
    public string Status { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>One row per business write: what was done, to which resource, by whom, under which correlation id.</summary>
public sealed class AuditLog
{
    public Guid Id { get; set; }
    public string Action { get; set; } = "";
    public string ResourceType { get; set; } = "";
    public string ResourceId { get; set; } = "";
    public string Outcome { get; set; } = "";
    public string? CorrelationId { get; set; }
    public string ActorId { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
}
