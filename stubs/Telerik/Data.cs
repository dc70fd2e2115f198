// Stand-in for Telerik.Windows.Data of Telerik UI for WPF: aggregate functions and the filter descriptors RadGridView applies to its items.
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq.Expressions;

namespace Telerik.Windows.Data
{
    public abstract class AggregateFunction
    {
        protected AggregateFunction() => FunctionName = GetType().Name;

        public string FunctionName { get; set; }
    }

    /// <summary>An aggregate computed from a column's items by AggregationExpression.</summary>
    public class AggregateFunction<TElement, TResult> : AggregateFunction
    {
        /// <summary>
        /// Only stored: nothing here runs it, whereas Telerik's grid evaluates it over a column's
        /// items and shows the result in the column's footer.
        /// </summary>
        public Expression<Func<IEnumerable<TElement>, TResult>> AggregationExpression { get; set; }
    }

    public class AggregateFunctionCollection : ObservableCollection<AggregateFunction> { }

    public enum FilterOperator { IsEqualTo, IsNotEqualTo, IsGreaterThanOrEqualTo, Contains, DoesNotContain }

    public enum FilterCompositionLogicalOperator { And, Or }

    public interface IFilterDescriptor { }

    public abstract class FilterDescriptorBase : IFilterDescriptor
    {
        internal abstract bool Matches(object item);
    }

    public class FilterDescriptorCollection : ObservableCollection<IFilterDescriptor> { }

    /// <summary>Keeps an item whose Member (a dotted property path) stands in the Operator's relation to Value.</summary>
    public class FilterDescriptor : FilterDescriptorBase
    {
        public FilterDescriptor() { }

        public FilterDescriptor(string member, FilterOperator filterOperator, object filterValue)
        {
            Member = member;
            Operator = filterOperator;
            Value = filterValue;
        }

        public string Member { get; set; }

        public FilterOperator Operator { get; set; }

        public object Value { get; set; }

        public bool IsCaseSensitive { get; set; }

        internal override bool Matches(object item)
        {
            object value = item;
            foreach (var name in (Member ?? "").Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                value = value?.GetType().GetProperty(name)?.GetValue(value);
            }

            var options = IsCaseSensitive ? CompareOptions.None : CompareOptions.IgnoreCase;
            return Operator switch
            {
                FilterOperator.IsEqualTo => Compare(value, options) == 0,
                FilterOperator.IsNotEqualTo => Compare(value, options) != 0,
                FilterOperator.IsGreaterThanOrEqualTo => value != null && Value != null && Compare(value, options) >= 0,
                FilterOperator.Contains => Contains(value, options),
                FilterOperator.DoesNotContain => !Contains(value, options),
                _ => true
            };
        }

        private int Compare(object value, CompareOptions options)
        {
            if (value == null || Value == null) return value == Value ? 0 : (value == null ? -1 : 1);
            if (value is string text) return CultureInfo.CurrentCulture.CompareInfo.Compare(text, Value.ToString(), options);
            var target = Value;
            if (target.GetType() != value.GetType() && value is IConvertible && target is IConvertible)
            {
                target = Convert.ChangeType(target, value.GetType(), CultureInfo.CurrentCulture);
            }
            return Comparer.Default.Compare(value, target);
        }

        private bool Contains(object value, CompareOptions options) =>
            value != null && CultureInfo.CurrentCulture.CompareInfo.IndexOf(value.ToString(), Value?.ToString() ?? "", options) >= 0;
    }

    /// <summary>Joins its FilterDescriptors with And or Or.</summary>
    public class CompositeFilterDescriptor : FilterDescriptorBase
    {
        public FilterCompositionLogicalOperator LogicalOperator { get; set; }

        public FilterDescriptorCollection FilterDescriptors { get; } = new();

        internal override bool Matches(object item)
        {
            var filters = FilterDescriptors.OfType<FilterDescriptorBase>();
            return LogicalOperator == FilterCompositionLogicalOperator.And
                ? filters.All(f => f.Matches(item))
                : !filters.Any() || filters.Any(f => f.Matches(item));
        }
    }
}
