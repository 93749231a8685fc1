/*
 * Table-driven checks of the appointment and encounter status transition rules. Each row gives a
 * from status, a to status and whether the change is allowed, including rows where fulfilled,
 * cancelled or finished may not return to an earlier state.
 */
using SmartCareApp.Api.Services.Rules;

namespace SmartCareApp.Tests;

public class StatusRulesTests
{
    [Theory]
    [InlineData("pending", "booked", true)]
    [InlineData("booked", "arrived", true)]
    [InlineData("arrived", "fulfilled", true)]
    [InlineData("pending", "noshow", false)]
    [InlineData("fulfilled", "booked", false)]
    [InlineData("cancelled", "booked", false)]
    public void Appointment_transitions(string from, string to, bool allowed) =>
        Assert.Equal(allowed, StatusRules.CanChangeAppointment(from, to));

    [Theory]
    [InlineData("in-progress", "finished", true)]
    [InlineData("finished", "in-progress", false)]
    public void Encounter_transitions(string from, string to, bool allowed) =>
        Assert.Equal(allowed, StatusRules.CanChangeEncounter(from, to));
}
