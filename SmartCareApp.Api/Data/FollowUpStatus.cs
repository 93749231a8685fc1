namespace SmartCareApp.Api.Data;

/// <summary>
/// Lifecycle state of the follow-up record created when an appointment is marked no-show,
/// stored as a plain string.
/// </summary>
public static class FollowUpStatus
{
    /// <summary>
    /// These exact strings are what is stored, so changing a value stops it matching rows already
    /// saved.
    /// </summary>
    public const string Open = "open";
    public const string Resolved = "resolved";
}
