/*
 * Checks the time texts OfferingTimeConfiguration and AdHocOffering derive for printouts, and the
 * GetDescription extension on enums.
 */
using GTP.Config;
using GTP.Entities;
using GTP.Extensions;
using GTP.Types;
using Xunit;

namespace GTP.Tests;

/// <summary>
/// Times and names the entities and types work out for the printouts.
/// </summary>
public class EntitiesTimesTests
{
    [Fact]
    public void OfferingTime_EndAndRangeFollowFromStartAndDuration()
    {
        var lunch = new OfferingTimeConfiguration(startTime: "13:00", duration: 45);
        var unset = new OfferingTimeConfiguration { StartTime = "", DurationMinutes = 45 };

        // End is start plus duration: 13:00 plus 45 minutes gives 13:45.
        Assert.Equal("13:45", lunch.EndTime);
        Assert.Equal("13:00 - 13:45", lunch.TimeRange);
        // An empty start time gives an empty end time instead of an error.
        Assert.Equal("", unset.EndTime);
    }

    [Fact]
    public void DayOffering_TimeRangeDropsMissingParts()
    {
        Assert.Equal("14:00 - 15:00", new AdHocOffering { StartTime = "14:00", EndTime = "15:00" }.TimeRange);
        Assert.Equal("14:00", new AdHocOffering { StartTime = "14:00" }.TimeRange);
        // With only an end time the range reads bis and the end, with the leading space trimmed.
        Assert.Equal("bis 15:00", new AdHocOffering { EndTime = " 15:00" }.TimeRange);
        Assert.Equal("", new AdHocOffering().TimeRange);
    }

    [Fact]
    public void GetDescription_ReadsTheDescriptionOrFallsBackToTheName()
    {
        Assert.Equal("Mittagessen", ((Enum)OfferingType.LUNCH).GetDescription());
        Assert.Equal("Donnerstag", Day.THURSDAY.GetDescription());
        // A member without a description returns its own name.
        Assert.Equal("WholeSchool", DocumentScope.WholeSchool.GetDescription());
    }
}
