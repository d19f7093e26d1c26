using Xamarin.Forms;

namespace CrewConnection.CustomCells
{
    /// <summary>The login page's entry, drawn without an underline by the platform.</summary>
    public class CustomEntry : Entry
    {
    }

    public class CustomFrame : Frame
    {
    }

    /// <summary>The XAML sets BorderRadius and BorderColor, which Button holds.</summary>
    public class CustomButton : Button
    {
    }

    /// <summary>A view cell whose row collapses to nothing while IsVisible is false.</summary>
    public class CollapsableViewCell : ViewCell
    {
        public static readonly BindableProperty IsVisibleProperty =
            BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(CollapsableViewCell), true,
                propertyChanged: (bindable, oldValue, newValue) => ((CollapsableViewCell)bindable).Collapse((bool)newValue));

        double expandedHeight = -1;

        public bool IsVisible
        {
            get => (bool)GetValue(IsVisibleProperty);
            set => SetValue(IsVisibleProperty, value);
        }

        void Collapse(bool visible)
        {
            if (expandedHeight < 0)
                expandedHeight = Height;
            Height = visible ? expandedHeight : 0;
            if (View != null)
                View.IsVisible = visible;
            ForceUpdateSize();
        }
    }
}
