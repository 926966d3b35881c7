using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace SharedGUIResources.Controls
{
    public class NumericTickBar : TickBar
    {
        protected override void OnRender(DrawingContext dc)
        {
            // Number of tick intervals. With Minimum 0, Maximum 100 and TickFrequency 1, range is
            // 100; at a width of 800 that is 8 pixels per tick, under 13, so only 0, 10, … 100 are
            // drawn as numbers and the rest as dots.
            double range = (Maximum - Minimum) / TickFrequency;
            double shift = ReservedSpace * 0.5;
            bool tooManyTicks = ActualWidth / range < 13;
            for (double i = Minimum; i <= Maximum; i += TickFrequency)
            {
                // Rounding to the nearest integer before the modulo keeps floating steps such as
                // 9.9999 or -10.0001 from being missed as 10 or -10.
                FormattedText formattedText = new FormattedText(tooManyTicks && ((int)System.Math.Round(i)) % 10 != 0 ? "·" : i.ToString(),
                    System.Globalization.CultureInfo.CurrentCulture,
                    System.Windows.FlowDirection.LeftToRight,
                    new Typeface("Verdana"),
                    8,
                    System.Windows.Media.Brushes.Black);
                // Places the label's centre on the tick position, scaled across the width minus
                // ReservedSpace and offset by half of ReservedSpace.
                double locationX = ((i - Minimum) / (Maximum - Minimum)) * (this.ActualWidth - ReservedSpace) + shift - formattedText.Width * 0.5;
                dc.DrawText(formattedText, new System.Windows.Point(locationX, 0));
            }
        }
    }
}
