/*
 * Markup extension that turns an enum type into an array of value and description pairs that XAML
 * can bind to. Nullable enum types are accepted and unwrapped to their enum type.
 */
using System;
using System.Linq;
using System.Windows.Markup;

namespace GTP.Utils
{
    public class EnumerationExtension : MarkupExtension
    {
        /// <summary>
        /// One entry in the array: the enum value and its display text.
        /// </summary>
        public class EnumerationMember
        {
            public string? Description { get; set; }
            public object? Value { get; set; }
        }

        private Type _enumType;

        /// <summary>
        /// The null check comes first, then the EnumType setter rejects types that are not enums.
        /// </summary>
        public EnumerationExtension(Type enumType)
        {
            if (enumType == null)
            {
                throw new ArgumentNullException(nameof(enumType));
            }

            EnumType = enumType;
        }

        public Type EnumType
        {
            get => _enumType;
            private set
            {
                if (_enumType == value)
                {
                    return;
                }

                // Unwraps Nullable<T>, so a nullable enum passes and a nullable int fails. The
                // stored value still keeps the nullable type.
                var enumType = Nullable.GetUnderlyingType(value) ?? value;

                if (!enumType.IsEnum)
                {
                    throw new ArgumentException("Type must be an Enum.");
                }

                _enumType = value;
            }
        }

        /// <summary>
        /// Builds a new array on each call, with one member per defined enum value, in the order
        /// Enum.GetValues returns them.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var enumValues = Enum.GetValues(Nullable.GetUnderlyingType(EnumType) ?? EnumType)
                .Cast<object>()
                .Select(enumValue => new EnumerationMember
                {
                    Value = enumValue,
                    Description = GetDescription(enumValue)
                })
                .ToArray();

            return enumValues;
        }

        private string GetDescription(object enumValue)
        {
#pragma warning disable CS8603 // Possible null reference return.
            // Uses the DescriptionAttribute text if the field has one, otherwise the value's name.
            return (Nullable.GetUnderlyingType(EnumType) ?? EnumType).GetField(enumValue.ToString())
                .GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false)
                .FirstOrDefault() is System.ComponentModel.DescriptionAttribute descriptionAttribute
                ? descriptionAttribute.Description
                : enumValue.ToString();
#pragma warning restore CS8603 // Possible null reference return.
        }
    }
}
