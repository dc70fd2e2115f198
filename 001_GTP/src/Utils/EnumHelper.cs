/*
 * Returns display text for an enum value. OfferingType values use their own GetDescription
 * extension. Any other value reads the first custom attribute on its field as a
 * DescriptionAttribute, or falls back to the value's name.
 */
using GTP.Extensions;
using GTP.Types;
using System.ComponentModel;
using System;

namespace GTP.Utils
{
    public static class EnumHelper
    {
        public static string GetDescription(Enum enumObj)
        {
            if(enumObj is OfferingType)
            {
                var o = (OfferingType)enumObj;
                return o.GetDescription();
            }

            object[] attrib = enumObj.GetType().GetField(enumObj.ToString()).GetCustomAttributes(false);
            if (attrib.Length == 0)
                return enumObj.ToString();
            else
                return (attrib[0] as DescriptionAttribute).Description;
        }
    }
}
