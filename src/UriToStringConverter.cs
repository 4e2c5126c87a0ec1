/*
 * Returns a Uri's OriginalString, the exact text it was created from, without normalizing it;
 * converts one way only.
 */
using System;
using System.Globalization;
using System.Windows;

namespace Frontend
{
    public class UriToStringConverter : OneWayTypeCheckedValueConverter<Uri, object>
    {
        /// <inheritdoc/>
        protected override object TypeCheckedConvert(Uri input, object param, CultureInfo culture)
        {
            return input.OriginalString;
        }
    }
}
