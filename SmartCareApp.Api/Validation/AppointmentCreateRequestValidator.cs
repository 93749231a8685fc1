/*
 * Checks a new appointment request before booking. Patient and practitioner ids are required, and
 * they and any location id must pass the FHIR id check. Start and end must parse with an offset. A
 * request-level rule then tests the parsed times against the injected clock and the scheduling
 * limits, which are read from options on each validation.
 */
using FluentValidation;
using Microsoft.Extensions.Options;
using SmartCareApp.Api.Common;
using SmartCareApp.Api.Configuration;
using SmartCareApp.Api.Models;

namespace SmartCareApp.Api.Validation;

public sealed class AppointmentCreateRequestValidator : AbstractValidator<AppointmentCreateRequest>
{
    public AppointmentCreateRequestValidator(TimeProvider clock, IOptions<SchedulingOptions> options)
    {
        RuleFor(x => x.PatientId)
            .NotEmpty().WithMessage("Select a patient.")
            .Must(FhirId.IsValid).WithMessage("Patient id is not a valid FHIR id.");

        RuleFor(x => x.PractitionerId)
            .NotEmpty().WithMessage("Select a practitioner.")
            .Must(FhirId.IsValid).WithMessage("Practitioner id is not a valid FHIR id.");

        // Location is optional, so a null, empty or whitespace id passes and the FHIR id check
        // runs only for a non-blank value.
        RuleFor(x => x.LocationId)
            .Must(FhirId.IsValid).WithMessage("Location id is not a valid FHIR id.")
            .When(x => !string.IsNullOrWhiteSpace(x.LocationId));

        // Stop cascade means an empty value reports only "required", not the offset message as
        // well.
        RuleFor(x => x.Start)
            .Cascade(CascadeMode.Stop)
            .NotEmpty().WithMessage("Start time is required.")
            .Must(v => IsoDateTime.TryParseWithOffset(v, out _))
            .WithMessage(IsoDateTime.OffsetRequiredMessage);

        RuleFor(x => x.End)
            .Cascade(CascadeMode.Stop)
            .NotEmpty().WithMessage("End time is required.")
            .Must(v => IsoDateTime.TryParseWithOffset(v, out _))
            .WithMessage(IsoDateTime.OffsetRequiredMessage);

        RuleFor(x => x.Reason).NotEmpty().WithMessage("Reason for visit is required.").MaximumLength(250);
        RuleFor(x => x.Description).MaximumLength(500);

        // This runs on every validation, even when property rules fail, so it has to guard its own
        // parsing.
        RuleFor(x => x).Custom((request, context) =>
        {
            // If either time fails to parse, the property rules already report it, so nothing is
            // added here.
            if (!IsoDateTime.TryParseWithOffset(request.Start, out var start)
                || !IsoDateTime.TryParseWithOffset(request.End, out var end))
            {
                return;
            }

            // DateTimeOffset comparisons use the instant, so a start in any offset is compared
            // correctly with this UTC value.
            var now = clock.GetUtcNow();
            var sched = options.Value;
            var duration = (end - start).TotalMinutes;

            if (start <= now)
                context.AddFailure(nameof(request.Start), "Appointment start must be in the future.");

            if (start > now.AddDays(sched.MaxDaysAhead))
                context.AddFailure(nameof(request.Start), $"Appointments can be booked at most {sched.MaxDaysAhead} days ahead.");

            // When end is not after start, no duration message is added. With a minimum of 15 and
            // a maximum of 60, a 10:00 to 10:30 slot gives 30 minutes and passes, while 10:00 to
            // 11:30 gives 90 and fails.
            if (end <= start)
                context.AddFailure(nameof(request.End), "End must be after start.");
            else if (duration < sched.MinDurationMinutes || duration > sched.MaxDurationMinutes)
                context.AddFailure(nameof(request.End), $"Duration must be between {sched.MinDurationMinutes} and {sched.MaxDurationMinutes} minutes.");
        });
    }
}
