/*
 * Checks that IsoDateTime.ResolveRange refuses a range with no offset, a reversed range, or one
 * longer than 93 days, and reports each error under the field named.
 */
using SmartCareApp.Api.Common;
using SmartCareApp.Api.Exceptions;

namespace SmartCareApp.Tests;

public class IsoDateTimeTests
{
    [Theory]
    [InlineData("2026-11-10T10:00:00", "2026-11-11T10:00:00Z", "from", "explicit timezone")]
    [InlineData("2026-11-11T10:00:00Z", "2026-11-10T10:00:00+00:00", "to", "must be after")]
    [InlineData("2026-01-01T00:00:00Z", "2026-04-04T00:00:01Z", "to", "93 days")]
    public void A_range_without_offsets_reversed_or_over_93_days_is_refused(string from, string to, string field, string message)
    {
        // In the third case, 1 Jan to 4 Apr is exactly 93 days (31+28+31+3). The extra second puts
        // the range just over the limit.
        var ex = Assert.Throws<RequestValidationException>(() => IsoDateTime.ResolveRange(from, to, default, default));
        Assert.Contains(message, Assert.Single(ex.Errors[field]));
    }
}
