using System.ComponentModel;
using System.Reflection;

namespace GTP.Extensions
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The member's [Description] text (the German label), or its name when it has none.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
        }
    }
}
