/*
 * Counts the students in a grid aggregate who take part in at least one full-day offering, on the
 * set Day or on any day when Day is null.
 */
using GTP.Entities;
using GTP.Functions;
using GTP.Types;
using System.Linq;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace GTP.Functions;

public class FullTimeCountFunction : AggregateFunction<Student, int>
{
    public Day? Day { get; set; }

    public FullTimeCountFunction()
    {
        // Day is read each time the expression runs, so changing it later changes the result; each
        // match adds 1.
        AggregationExpression = items =>
                                    items.
                                    Where(student => student.Participations.Any(participation => (Day == null || participation.Offering.Day == Day) && participation.Offering.FullDay)).
                                    Sum(student => 1);
    }
}
