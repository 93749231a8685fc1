/*
 * Exercises the static scheduling rules: interval overlap, which statuses hold a time slot,
 * no-show detection against a given now and grace minutes, and the status derived from participant
 * replies. All times are offsets from one fixed UTC instant, so results never depend on the real
 * clock.
 */
using SmartCareApp.Api.Fhir.Models;
using SmartCareApp.Api.Services.Rules;

namespace SmartCareApp.Tests;

public class SchedulingRulesTests
{
    private static readonly DateTimeOffset Ten = new(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Overlapping_appointments_are_detected() =>
        Assert.True(SchedulingRules.Overlaps(Ten, Ten.AddMinutes(30), Ten.AddMinutes(15), Ten.AddMinutes(45)));

    /// <summary>
    /// One interval ends at minute 30 and the next starts at minute 30; sharing that boundary is
    /// expected not to count as an overlap.
    /// </summary>
    [Fact]
    public void Back_to_back_appointments_do_not_overlap() =>
        Assert.False(SchedulingRules.Overlaps(Ten, Ten.AddMinutes(30), Ten.AddMinutes(30), Ten.AddMinutes(60)));

    [Theory]
    [InlineData("booked", true)]
    [InlineData("pending", true)]
    [InlineData("cancelled", false)]
    [InlineData("noshow", false)]
    [InlineData("fulfilled", false)]
    public void Only_active_appointments_block_the_slot(string status, bool blocks) =>
        Assert.Equal(blocks, SchedulingRules.BlocksTimeSlot(status));

    [Fact]
    public void Future_appointment_is_never_a_no_show()
    {
        var appointment = new Appointment
        {
            Status = "booked",
            Start = Ten.AddHours(1),
            End = Ten.AddHours(2),
        };
        Assert.False(SchedulingRules.IsNoShowCandidate(appointment, Ten, 15));
    }

    /// <summary>
    /// Start is three hours before Ten, far past the 15-minute grace, so the cancelled status is
    /// what must keep the result false.
    /// </summary>
    [Fact]
    public void Cancelled_appointment_is_never_a_no_show()
    {
        var appointment = new Appointment
        {
            Status = "cancelled",
            Start = Ten.AddHours(-3),
            End = Ten.AddHours(-2),
        };
        Assert.False(SchedulingRules.IsNoShowCandidate(appointment, Ten, 15));
    }

    [Fact]
    public void Booked_appointment_after_grace_period_is_a_no_show()
    {
        // Start is 20 minutes before Ten, beyond the 15-minute grace, while End is still 10
        // minutes ahead, so a no-show is expected before the slot has ended.
        var appointment = new Appointment
        {
            Status = "booked",
            Start = Ten.AddMinutes(-20),
            End = Ten.AddMinutes(10),
        };
        Assert.True(SchedulingRules.IsNoShowCandidate(appointment, Ten, 15));
    }

    [Fact]
    public void Practitioner_accepting_books_the_appointment()
    {
        // Both required participants have accepted, so the derived status is expected to move from
        // pending to booked.
        var appointment = new Appointment
        {
            Status = "pending",
            Participant =
            [
                new AppointmentParticipant
                {
                    Actor = FhirReference.To("Patient", "p1"),
                    Required = "required",
                    Status = "accepted",
                },
                new AppointmentParticipant
                {
                    Actor = FhirReference.To("Practitioner", "d1"),
                    Required = "required",
                    Status = "accepted",
                },
            ],
        };
        Assert.Equal("booked", SchedulingRules.DeriveStatusFromParticipants(appointment));
    }
}
