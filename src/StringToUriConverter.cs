/*
 * Parses a bound string into an absolute Uri; relative or malformed text makes the Uri constructor
 * throw UriFormatException.
 */
using System;
using System.Globalization;
using System.Windows;

namespace Frontend
{
    public class StringToUriConverter : OneWayTypeCheckedValueConverter<string, object>
    {
        /// <inheritdoc/>
        protected override object TypeCheckedConvert(string input, object param, CultureInfo culture)
        {
            return new Uri(input, UriKind.Absolute);
        }
    }
}
