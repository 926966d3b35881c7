/*
 * Converts a string into an image of that text, drawn with the Foreground brush in the FontAwesome
 * font packed with the assembly. As a markup extension whose value is itself, it can be created
 * inline wherever XAML expects a converter. CreateImageSource does the drawing and can also be
 * called directly.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

namespace SharedGUIResources.Converters
{
    public class FontAwesomeToImage : MarkupExtension, IValueConverter
    {
        private static readonly FontFamily FontAwesomeFontFamily =
            new FontFamily(new Uri("pack://application:,,,/SharedGUIResources;component/Resources/Fonts/#FontAwesome"), "./#FontAwesome");

        private static readonly Typeface FontAwesomeTypeface = new Typeface(FontAwesomeFontFamily,
            FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

        public Brush Foreground { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string)
            {
                return CreateImageSource(value as string, Foreground);
            }

            // Any non-string value, null included, yields an empty image instead of an error.
            return new DrawingImage();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Renders the text into a DrawingVisual at the given em size, 100 by default, and wraps
        /// the recorded drawing as an image, so it scales without loss.
        /// </summary>
        public static ImageSource CreateImageSource(string text, Brush foregroundBrush, double emSize = 100)
        {
            var drawingVisual = new DrawingVisual();
            using (var dc = drawingVisual.RenderOpen())
                dc.DrawText(
                    new FormattedText(
                        text,
                        CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight,
                        FontAwesomeTypeface, emSize,
                        foregroundBrush)
                    { TextAlignment = TextAlignment.Center },
                    new Point(0, 0));
            return new DrawingImage(drawingVisual.Drawing);
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
