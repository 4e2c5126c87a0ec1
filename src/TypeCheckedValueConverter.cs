/*
 * Adapts WPF's untyped IValueConverter to typed abstract methods. Convert and ConvertBack first
 * check that the value and the converter parameter are null or of the expected types. Otherwise
 * they throw ArgumentException, and after a passing check they cast and delegate to the subclass.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Frontend
{
    public abstract class TypeCheckedValueConverter<TSource, TTarget, TParam> : IValueConverter
    {
        protected abstract object TypeCheckedConvert(TSource input, TParam param, CultureInfo culture);
        protected abstract object TypeCheckedConvertBack(TTarget input, TParam param, CultureInfo culture);

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            CheckTypes<TSource>(value, parameter);
            return TypeCheckedConvert((TSource)value, (TParam)parameter, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // ConvertBack checks the value against TTarget, the type produced by the binding
            // target.
            CheckTypes<TTarget>(value, parameter);
            return TypeCheckedConvertBack((TTarget)value, (TParam)parameter, culture);
        }

        private static void CheckTypes<TInput>(object input, object param)
        {
            // Null passes both checks and reaches the typed method as a null input or parameter.
            if ((input is not null) && (input is not TInput))
            {
                throw new ArgumentException($"bad input type: {input.GetType()}");
            }

            if ((param is not null) && (param is not TParam))
            {
                throw new ArgumentException($"bad param type: {param.GetType()}");
            }
        }
    }
}
