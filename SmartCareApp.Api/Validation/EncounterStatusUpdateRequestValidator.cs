/*
 * Accepts an encounter status update only when the status is exactly one of the four listed
 * lowercase values.
 */
using FluentValidation;
using SmartCareApp.Api.Models;

namespace SmartCareApp.Api.Validation;

public sealed class EncounterStatusUpdateRequestValidator : AbstractValidator<EncounterStatusUpdateRequest>
{
    public EncounterStatusUpdateRequestValidator()
    {
        // The match is case-sensitive, and null fails.
        RuleFor(x => x.Status)
            .Must(s => s is "in-progress" or "onleave" or "finished" or "cancelled")
            .WithMessage("Status must be in-progress, onleave, finished or cancelled.");
    }
}
