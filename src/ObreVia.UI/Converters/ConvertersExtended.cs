/*
 * WPF binding converters that turn view-model values into display values: a bool picks one of two
 * brushes, text maps to and from a nullable long, a bool is negated, and a bool maps inversely to
 * Visibility. None of the classes keeps state between calls.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace ObreVia.UI.Converters
{
    public class BoolToBrushMVConverter : System.Windows.Data.IMultiValueConverter
    {
        /// <summary>
        /// Expects values as [flag, brushWhenTrue, brushWhenFalse]. Fewer than three values or a
        /// non-bool flag, such as DependencyProperty.UnsetValue, gives Transparent instead of an
        /// error.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length < 3)
                return Brushes.Transparent;

            if (values[0] is not bool flag)
                return Brushes.Transparent;

            Brush? trueBrush = TryGetBrush(values[1]);
            Brush? falseBrush = TryGetBrush(values[2]);

            return flag ? trueBrush : falseBrush;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // One-way binding assumption
            return System.Array.Empty<object>();
        }

        /// <summary>
        /// Accepts a Brush as is, or a color string such as "#6934EF" parsed by BrushConverter. An
        /// unparsable string or any other type yields Transparent.
        /// </summary>
        private Brush? TryGetBrush(object value)
        {
            if (value is Brush b)
                return b;

            if (value is string hex)
            {
                try
                {
                    return (Brush)new BrushConverter().ConvertFromString(hex);
                }
                catch
                {
                    return Brushes.Transparent;
                }
            }

            return Brushes.Transparent;
        }
    }


    public class EmptyToNullableLongConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Blank or whitespace text becomes null and "42" parses to 42L. Anything else, such as
        /// "4x", returns UnsetValue, so the binding transfers no value to the source.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var s = value?.ToString();

            if (string.IsNullOrWhiteSpace(s))
                return null;

            if (long.TryParse(s, out var result))
                return result;

            return DependencyProperty.UnsetValue; // indicates validation failure
        }
    }

    public class InverseBoolConverter : IValueConverter
    {
        /// <summary>
        /// Negates a bool in both directions; any other input, null included, throws.
        /// </summary>
        private static bool RevertBool(object value)
        {
            if (value is bool b)
                return !b;
            throw new NullReferenceException();
        }

        public object Convert(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            return RevertBool(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            return RevertBool(value);
        }
    }

    public class InverseBoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool b)
                return b ? Visibility.Collapsed : Visibility.Visible;
            return Visibility.Visible; // fallback
        }

        /// <summary>
        /// Collapsed or Hidden map back to true; Visible or a non-Visibility value maps to false.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is Visibility v && v != Visibility.Visible;
        }
    }
}
