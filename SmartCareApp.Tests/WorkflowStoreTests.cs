/*
 * Checks that recording a follow-up twice for the same appointment keeps a single item, using a
 * fresh in-memory database and a fixed clock.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using SmartCareApp.Api.Data;
using SmartCareApp.Api.Fhir.Models;
using SmartCareApp.Api.Services;

namespace SmartCareApp.Tests;

public class WorkflowStoreTests
{
    [Fact]
    public async Task An_appointment_gets_one_follow_up_however_often_it_is_recorded()
    {
        using var db = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options);
        var store = new WorkflowStore(db, new FixedClock(ApiFactory.Now), NullLogger<WorkflowStore>.Instance);
        var appointment = new Appointment { Id = "a1" };

        await store.RecordFollowUpAsync(appointment, "first", default);
        await store.RecordFollowUpAsync(appointment, "second", default);

        // Single fails on a duplicate row, and the reason shows that the first record was kept
        // rather than replaced.
        Assert.Equal("first", Assert.Single(db.FollowUpItems).Reason);
    }
}
