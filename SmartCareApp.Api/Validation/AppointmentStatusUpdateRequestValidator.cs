/*
 * Limits direct appointment status changes to booked, cancelled or noshow, and requires a reason
 * for cancellations.
 */
using FluentValidation;
using SmartCareApp.Api.Models;

namespace SmartCareApp.Api.Validation;

public sealed class AppointmentStatusUpdateRequestValidator : AbstractValidator<AppointmentStatusUpdateRequest>
{
    public AppointmentStatusUpdateRequestValidator()
    {
        RuleFor(x => x.Status)
            .Must(s => s is "booked" or "cancelled" or "noshow")
            .WithMessage("Status must be booked, cancelled or noshow. Use start-visit / finish-visit for arrived and fulfilled.");

        // The When covers only the NotEmpty before it, so only cancellations need a reason, while
        // the 250-character limit applies to every status.
        RuleFor(x => x.Reason)
            .NotEmpty().WithMessage("A reason is required to cancel an appointment.")
            .When(x => x.Status == "cancelled")
            .MaximumLength(250);
    }
}
