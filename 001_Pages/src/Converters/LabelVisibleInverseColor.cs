/*
 * Does the same as LabelVisibleColor with the colors swapped: false gives "Yellow", true gives
 * "WhiteSmoke", and a null or non-bool value gives an empty string. Converting back is not
 * supported, and ProvideValue returns the instance for inline markup use.
 */
using System;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Valmezo.Converters
{
    internal class LabelVisibleInverseColor : IValueConverter, IMarkupExtension
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool LabelVisible;
            if (value is bool)
                LabelVisible = (bool)value;
            else
                return "";

            if (LabelVisible == false)
                return "Yellow";
            else
                return "WhiteSmoke";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
