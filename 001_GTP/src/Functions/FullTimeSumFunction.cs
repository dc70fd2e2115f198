/*
 * Weighted version of the full-day student count: each student with a full-day offering on Day, or
 * any day if null, adds 1, or the configured special-education factor if flagged.
 */
using static GTP.Config.ServiceLocator;
using GTP.Entities;
using GTP.Functions;
using GTP.Types;
using System.Linq;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace GTP.Functions;

public class FullTimeSumFunction : AggregateFunction<Student, int>
{
    public Day? Day { get; set; }

    public FullTimeSumFunction()
    {
        AggregationExpression = items =>
                                    items.
                                    Where(student => student.Participations.Any(participation => (Day == null || participation.Offering.Day == Day) && participation.Offering.FullDay)).
                                    Sum(student => student.NeedsSpecialEducation ? ConfigurationService.Configuration.FactorSpecialEducation : 1);
    }
}
