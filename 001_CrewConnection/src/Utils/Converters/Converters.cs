/*
 * Value converters for XAML bindings: a bool inversion, a row span for the login fields, and the
 * first of a list of validation errors. The first two also serve as markup extensions by returning
 * themselves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CrewConnection.Utils.Converters
{
    public class InvertBoolConverter : IValueConverter, IMarkupExtension
    {
        /// <summary>
        /// Anything but a true bool, null included, becomes true; ConvertBack inverts the same way.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);

        /// <summary>
        /// Returning this lets XAML use the converter inline, with no resource entry.
        /// </summary>
        public object ProvideValue(IServiceProvider serviceProvider) => this;
    }

    /// <summary>
    /// The login fields' grid spans both rows while the suggestions show (the logo is hidden
    /// then), one row otherwise.
    /// </summary>
    public class LoginPageSuggestedUsernamesConverter : IValueConverter, IMarkupExtension
    {
        /// <summary>
        /// True gives a span of 2; false, null or a non-bool gives 1.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is bool b && b ? 2 : 1;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();

        public object ProvideValue(IServiceProvider serviceProvider) => this;
    }

    public class FirstValidationErrorConverter : IValueConverter
    {
        /// <summary>
        /// Null, or a value that is not a string sequence, gives null, and so does an empty list;
        /// otherwise the first error shows, such as ValidateableObject's Errors.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            (value as IEnumerable<string>)?.FirstOrDefault();

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
