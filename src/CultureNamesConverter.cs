/*
 * Maps each culture name in an array to a lazily built pair of the name and its first two letters
 * upper-cased, e.g. "de-DE" to ("de-DE", "DE").
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Frontend
{
    public class CultureNamesConverter : OneWayTypeCheckedValueConverter<string[], object>
    {
        protected override object TypeCheckedConvert(string[] input, object param, CultureInfo culture) =>
            input.Select(cultureName => new KeyValuePair<string, string>(cultureName, cultureName.Substring(0, 2).ToUpperInvariant()));
    }
}
