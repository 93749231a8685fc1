namespace SmartCareApp.Api.Exceptions;

/// <summary>Base for exceptions the API converts into typed FHIR <c>OperationOutcome</c> responses.</summary>
public abstract class AppException : Exception
{
    protected AppException(string message) : base(message)
    {
    }

    /// <summary>
    /// HTTP status code for the OperationOutcome response.
    /// </summary>
    public abstract int StatusCode { get; }
    public abstract string Title { get; }
}
