using FluentValidation;
using FluentValidation.Results;
using SmartCareApp.Api.Exceptions;

namespace SmartCareApp.Api.Validation;

/// <summary>
/// Validates a request and throws a <see cref="RequestValidationException"/>
/// holding the failure messages grouped by property name.
/// </summary>
public static class ValidatorExtensions
{
    public static async Task EnsureValidAsync<T>(
        this IValidator<T> validator,
        T instance,
        CancellationToken ct)
    {
        var result = await validator.ValidateAsync(instance, ct);
        if (result.IsValid)
            return;

        // Failures without a property name go under "request", and repeated messages for the same
        // property are kept once.
        var errors = result.Errors
            .GroupBy(e => string.IsNullOrEmpty(e.PropertyName) ? "request" : e.PropertyName)
            .ToDictionary(
                g => g.Key,
                g => g.Select(e => e.ErrorMessage).Distinct().ToArray());

        throw new RequestValidationException(errors);
    }
}
