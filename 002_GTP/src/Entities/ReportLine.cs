/*
 * One row of a weekly report: a description with one numeric value per weekday, Monday through
 * Friday.
 */
using GTP.Types;

namespace GTP.Entities
{
    public class ReportLine
    {
        #region Properties

        public string Description { get; set; }
        public double Mon { get; set; }
        public double Tue { get; set; }
        public double Wed { get; set; }
        public double Thu { get; set; }
        public double Fri { get; set; }

        #endregion
    }
}
