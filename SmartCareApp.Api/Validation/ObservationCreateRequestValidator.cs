/*
 * Checks a vital-sign observation. The code must be a catalog key, a value is required, and the
 * value must fall within that vital's catalog range.
 */
using FluentValidation;
using SmartCareApp.Api.Fhir;
using SmartCareApp.Api.Models;

namespace SmartCareApp.Api.Validation;

public sealed class ObservationCreateRequestValidator : AbstractValidator<ObservationCreateRequest>
{
    public ObservationCreateRequestValidator()
    {
        RuleFor(x => x.Code)
            .Must(c => VitalSignCatalog.All.ContainsKey(c ?? ""))
            .WithMessage($"Code must be one of: {string.Join(", ", VitalSignCatalog.All.Keys)}.");

        RuleFor(x => x.Value)
            .NotNull().WithMessage("Value is required.");

        RuleFor(x => x).Custom((request, context) =>
        {
            // Range checking is skipped when the value is missing or the code is unknown, because
            // the rules above already report those cases. With Min 30 and Max 250, a value of 300
            // fails.
            if (request.Value is not decimal value
                || !VitalSignCatalog.All.TryGetValue(request.Code ?? "", out var vital)) return;

            if (value < vital.Min || value > vital.Max)
                context.AddFailure(nameof(request.Value), $"{vital.Display} must be between {vital.Min} and {vital.Max} {vital.Unit}.");
        });

        RuleFor(x => x.Note).MaximumLength(500);
    }
}
