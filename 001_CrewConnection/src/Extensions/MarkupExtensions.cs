using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CrewConnection.Extensions.MarkupExtensions
{
    /// <summary>The resource string named by Text.</summary>
    [ContentProperty(nameof(Text))]
    public class TranslateExtension : IMarkupExtension
    {
        public string Text { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider) =>
            Text == null ? "" : Resx.Resources.ResourceManager.GetString(Text, Resx.Resources.Culture) ?? Text;
    }

    /// <summary>An image embedded in the shared assembly, by its file name.</summary>
    [ContentProperty(nameof(Source))]
    public class ImageResourceExtension : IMarkupExtension
    {
        public string Source { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider) =>
            Source == null ? null : ImageSource.FromResource(Source, typeof(ImageResourceExtension).Assembly);
    }
}
