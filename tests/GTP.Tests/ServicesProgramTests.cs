/*
 * Tests call the handbook search, offering time resolution, AG wish planning and licence reading
 * directly, as their view models do. Each fact builds its own inputs and asserts on the returned
 * values. The only thing the facts share is the fixture folder reached through DataFile.
 */
using System.Collections.ObjectModel;
using GTP.Config;
using GTP.Entities;
using GTP.Helpers;
using GTP.Import;
using GTP.Models;
using GTP.Services;
using GTP.Types;
using GTP.Utils;
using Xunit;

namespace GTP.Tests;

/// <summary>
/// The planning, help, update and licence services of the program (GTP.dll), called as their view
/// models call them.
/// </summary>
public class ServicesProgramTests
{
    /// <summary>
    /// Fixtures are looked up in the Data folder beside the test assembly, so they must be copied
    /// into the build output.
    /// </summary>
    private static string DataFile(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    [Fact]
    public void HandbookSearch_FindsLinesWithTheirChapterAndSection()
    {
        var results = new HandbookSearchService().SearchHandbook("kinder", DataFile("Handbuch"));

        // The lower-case query still finds "Kinder", so matching ignores case. Hits come in
        // chapter order, then line order, each carrying the heading of its section.
        Assert.Equal(new[] { ("01", 1, "Kinder"), ("01", 3, "Kinder"), ("02", 5, "Sichern") },
            results.Select(r => (r.ChapterNumber, r.LineNumber, r.SectionHeading)));
        Assert.Equal("Sicherung", results[2].ChapterTitle);
        Assert.Equal("Der Reiter <<Kinder>> zeigt alle <<Kinder>>.", results[1].Context);

        var bold = new HandbookSearchService().SearchHandbook("Klassen", DataFile("Handbuch")).Single();
        Assert.Equal(("2 Drucken", "Laufzettel nach Klassen drucken"), (bold.SectionHeading, bold.ContextSnippet));
        // A folder that does not exist gives an empty result rather than an exception.
        Assert.Empty(new HandbookSearchService().SearchHandbook("kinder", DataFile("fehlt")));
    }

    [Fact]
    public void OfferingTimeResolver_PrefersOwnTimesOverTheTypeTimes()
    {
        var times = new Dictionary<OfferingType, OfferingTimeConfiguration>
        {
            { OfferingType.LUNCH, new OfferingTimeConfiguration { StartTime = "13:00", DurationMinutes = 45 } }
        };
        var typeOnly = new Offering { OfferingType = OfferingType.LUNCH };
        var ownStart = new Offering { OfferingType = OfferingType.LUNCH, StartTime = "12:30" };
        var ownBoth = new Offering { OfferingType = OfferingType.LUNCH, StartTime = "8:00", EndTime = "09:30" };
        var none = new Offering { OfferingType = OfferingType.AG, StartTime = "später" };

        // With no own times, the LUNCH type applies: a start of 13:00 plus 45 minutes gives 13:45.
        Assert.Equal("13:00 - 13:45", OfferingTimeResolver.FormatEffectiveRange(typeOnly, times));
        // The offering's own start replaces the type's start, but the type's 45 minutes still
        // apply: 12:30 becomes 12:30 - 13:15.
        Assert.Equal("12:30 - 13:15", OfferingTimeResolver.FormatEffectiveRange(ownStart, times));
        // The own start "8:00" comes back padded as "08:00", and the own end is used as it stands.
        Assert.Equal(("08:00", "09:30"), (OfferingTimeResolver.EffectiveStart(ownBoth, times), OfferingTimeResolver.EffectiveEnd(ownBoth, times)));
        // AG has no type times and "später" does not parse as a time, so the range is empty.
        Assert.Equal("", OfferingTimeResolver.FormatEffectiveRange(none, times));
        // Such an offering sorts after every offering that has a start time.
        Assert.Equal(TimeSpan.MaxValue, OfferingTimeResolver.EffectiveStartSortKey(none, times));
        Assert.Equal("", OfferingTimeResolver.FormatEffectiveRange(null, times));
    }

    [Fact]
    public void OfferingWishPlanner_ClassifiesWishesOfTheAgsWeekday()
    {
        var offerings = new Dictionary<int, OfferingWishInfo>
        {
            [1] = new(1, "FB", "Fußball", Day.MONDAY, OfferingType.AG, 2),
            [2] = new(2, "KU", "Kunst", Day.MONDAY, OfferingType.AG, null),
            [3] = new(3, "TH", "Theater", Day.MONDAY, OfferingType.AG, 10),
            [4] = new(4, "CH", "Chor", Day.TUESDAY, OfferingType.AG, 10),
            [5] = new(5, "ME", "", Day.MONDAY, OfferingType.LUNCH, null)
        };
        // Offering 5 is a LUNCH and 4 is on Tuesday, so for Monday's AGs the first wish is
        // offering 1.
        var first = new List<int> { 5, 1, 4 };
        var second = new List<int> { 2 };
        var third = new List<int> { 3 };

        var asFirst = OfferingWishPlanner.Classify(first, second, third, offerings, 1);
        // For offering 1 on Monday, the planner fills in the second and third wishes of the same
        // weekday: offerings 2 and 3.
        Assert.Equal((OfferingWishRelation.FirstWish, 2, 3), (asFirst.Relation, asFirst.SecondOffering!.Id, asFirst.ThirdOffering!.Id));

        var asSecond = OfferingWishPlanner.Classify(first, second, third, offerings, 2);
        Assert.Equal((OfferingWishRelation.SecondWish, 1), (asSecond.Relation, asSecond.FirstOffering!.Id));
        Assert.Equal(OfferingWishRelation.ThirdWish, OfferingWishPlanner.Classify(first, second, third, offerings, 3).Relation);
        // Offering 2 appears only in the second list; once that list is null, it has no relation.
        Assert.Equal(OfferingWishRelation.None, OfferingWishPlanner.Classify(first, null, null, offerings, 2).Relation);

        var week = OfferingWishPlanner.BuildWeek(first, second, third, offerings);
        // On Tuesday only Chor is wished, as a first wish, so the other two slots are null and
        // shown as "-".
        Assert.Equal(new[] { "Montag: Fußball (FB) / Kunst (KU) / Theater (TH)", "Dienstag: Chor (CH) / - / -" },
            week.Select(d => $"{d.DayName}: {d.FirstWish?.Display ?? "-"} / {d.SecondWish?.Display ?? "-"} / {d.ThirdWish?.Display ?? "-"}"));
    }

    [Fact]
    public void OfferingWishPlanner_WarnsWhenAMoveFillsOrOverbooksTheAg()
    {
        // A count equal to the capacity already counts as full. A null capacity is never full,
        // whatever the count.
        Assert.True(OfferingWishPlanner.IsAtOrOverCapacity(2, 2));
        Assert.False(OfferingWishPlanner.IsAtOrOverCapacity(50, null));
        Assert.Equal("3/2 belegt", OfferingWishPlanner.FormatOccupancy(3, 2));

        // The fourth argument shows up as the wish rank. A null previous AG gives "noch keine AG",
        // and 2 of 2 places after the move gives "voll".
        var full = OfferingWishPlanner.BuildMoveMessage("Lea Schmidt", "Montag", "Fußball (FB)", 2, null, 2, 2, true);
        Assert.Contains("Lea Schmidt am Montag in „Fußball (FB)“ einteilen (2. Wunsch)?", full);
        Assert.Contains("noch keine AG", full);
        Assert.EndsWith("Die AG ist danach voll.", full);

        // 3 booked against a capacity of 2 gives "überbelegt". A named previous AG is reported as
        // replaced.
        var over = OfferingWishPlanner.BuildMoveMessage("Lea Schmidt", "Montag", "Fußball (FB)", 3, "Kunst (KU)", 3, 2, false);
        Assert.Contains("Bisher: Kunst (KU)", over);
        Assert.Contains("wird ersetzt", over);
        Assert.EndsWith("Die AG ist danach überbelegt.", over);
    }

    [Fact]
    public void LicenceTester_NeverCountsAMissingOrMalformedKeyAsLicensed()
    {
        // None of the keys in this fact, whether null, wrongly shaped, hex-like or the evaluation
        // marker without an evaluation service, yields a licence.
        Assert.Null(LicenceTester.ReadLicence(null, null));
        Assert.Null(LicenceTester.ReadLicence("ABCDE-12345-XYZ", null));
        Assert.Null(LicenceTester.ReadLicence("00112233445566778899AABBCCDDEEFF", null));
        Assert.Null(LicenceTester.ReadLicence(LicenceTester.EvaluationLicenceKey, null));
    }
}
