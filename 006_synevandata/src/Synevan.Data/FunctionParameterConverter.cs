/*
 * Turns strings into FunctionParameter objects through FunctionParameter.Parse; any non-string
 * input converts to null.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Synevan.Data
{
    public class FunctionParameterConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string)
            {
                return FunctionParameter.Parse(value as string);
            }
            return null;
        }
    }
}
