/*
 * Checks the appointment request validator against a fixed clock and default scheduling options.
 * Each test starts from one valid request, changes one or two fields, and asserts which property
 * name or message text appears among the errors.
 */
using Microsoft.Extensions.Options;
using SmartCareApp.Api.Configuration;
using SmartCareApp.Api.Models;
using SmartCareApp.Api.Validation;

namespace SmartCareApp.Tests;

public class AppointmentCreateRequestValidatorTests
{
    /// <summary>
    /// The valid start, 2026-11-10 10:30 at +05:30, is 05:00 UTC the next day, about 23 hours after
    /// this instant, so it counts as future.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 11, 9, 6, 0, 0, TimeSpan.Zero);

    private readonly AppointmentCreateRequestValidator _validator = new(
        new FixedClock(Now),
        Options.Create(new SchedulingOptions()));

    private static AppointmentCreateRequest Valid() => new()
    {
        PatientId = "patient-1",
        PractitionerId = "practitioner-1",
        Start = "2026-11-10T10:30:00+05:30",
        End = "2026-11-10T11:00:00+05:30",
        Reason = "Check-up",
    };

    [Fact]
    public void Valid_request_passes() =>
        Assert.True(_validator.Validate(Valid()).IsValid);

    [Fact]
    public void Start_without_timezone_fails()
    {
        var request = Valid();
        request.Start = "2026-11-10T10:30:00"; // ambiguous: no offset
        Assert.Contains(_validator.Validate(request).Errors, e => e.PropertyName == "Start");
    }

    [Fact]
    public void Start_in_the_past_fails()
    {
        var request = Valid();
        // 1 November is before Now. End moves too so the intended error is the past start, found
        // by the word future in the message.
        request.Start = "2026-11-01T10:30:00+05:30";
        request.End = "2026-11-01T11:00:00+05:30";
        Assert.Contains(_validator.Validate(request).Errors, e => e.ErrorMessage.Contains("future"));
    }

    [Fact]
    public void End_before_start_fails()
    {
        var request = Valid();
        request.End = "2026-11-10T10:00:00+05:30";
        Assert.Contains(_validator.Validate(request).Errors, e => e.PropertyName == "End");
    }
}
