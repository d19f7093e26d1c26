using System.Linq;
using CrewConnection.ViewModels;
using Xamarin.Forms;

namespace CrewConnection.Utils
{
    /// <summary>
    /// Shapes what is typed in the custom auto-logout entry toward hh:mm:ss and hands it to the
    /// view model, whose binding to the entry is one way.
    /// </summary>
    public class TimeBehavior : Behavior<Entry>
    {
        protected override void OnAttachedTo(Entry entry)
        {
            entry.TextChanged += OnTextChanged;
            base.OnAttachedTo(entry);
        }

        protected override void OnDetachingFrom(Entry entry)
        {
            entry.TextChanged -= OnTextChanged;
            base.OnDetachingFrom(entry);
        }

        /// <summary>Up to six digits, a colon after every two: "002000" becomes "00:20:00".</summary>
        public static string Shape(string text)
        {
            var digits = new string((text ?? "").Where(char.IsDigit).Take(6).ToArray());
            var shaped = "";
            for (int i = 0; i < digits.Length; i += 2)
                shaped += (i > 0 ? ":" : "") + digits.Substring(i, System.Math.Min(2, digits.Length - i));
            return shaped;
        }

        void OnTextChanged(object sender, TextChangedEventArgs args)
        {
            var entry = (Entry)sender;
            var shaped = Shape(args.NewTextValue);
            // Set as the platform does, so the entry's one-way binding stays in place.
            if (entry.Text != shaped)
                ((IElementController)entry).SetValueFromRenderer(Entry.TextProperty, shaped);
            if (entry.BindingContext is ConnectionPageViewModel viewModel)
                viewModel.CustomAutoLogout = shaped;
        }
    }
}
