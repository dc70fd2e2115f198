/*
 * Event data for a grid filter request: either a flag to clear filters, or a member, Telerik
 * operator, value and expression.
 */
using System;
using Telerik.Windows.Data;

namespace GTP.ViewModels
{
    public class FilterEventArgs : EventArgs
    {
        public bool ClearFilters { get; set; }
        public string FilterExpression { get; set; } = null!;
        public string Member { get; set; } = null!;
        public FilterOperator Operator { get; set; }
        public object Value { get; set; } = null!;
    }
    
}
