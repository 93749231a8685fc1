/*
 * Checks a participant's reply to an appointment: who is answering, a FHIR id for them, the reply
 * status and an optional comment.
 */
using FluentValidation;
using SmartCareApp.Api.Common;
using SmartCareApp.Api.Models;

namespace SmartCareApp.Api.Validation;

public sealed class AppointmentReplyRequestValidator : AbstractValidator<AppointmentReplyRequest>
{
    public AppointmentReplyRequestValidator()
    {
        // The pattern match is exact and case-sensitive, so "patient" or null fails.
        RuleFor(x => x.ActorType)
            .Must(t => t is "Practitioner" or "Patient")
            .WithMessage("ActorType must be 'Practitioner' or 'Patient'.");

        RuleFor(x => x.ActorId)
            .NotEmpty()
            .Must(FhirId.IsValid).WithMessage("ActorId must be a valid FHIR id.");

        RuleFor(x => x.Status)
            .Must(s => s is "accepted" or "declined" or "tentative")
            .WithMessage("Status must be accepted, declined or tentative.");

        // Comment is not required, and only its length is limited.
        RuleFor(x => x.Comment).MaximumLength(250);
    }
}
