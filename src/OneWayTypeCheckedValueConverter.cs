/*
 * Base for converters that only convert from source to target: the target type is fixed to object,
 * and ConvertBack always throws NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows;

namespace Frontend
{
    public abstract class OneWayTypeCheckedValueConverter<TSource, TParam> : TypeCheckedValueConverter<TSource, object, TParam>
    {
        /// <inheritdoc/>
        protected sealed override object TypeCheckedConvertBack(object input, TParam param, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
