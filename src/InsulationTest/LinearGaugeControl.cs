/*
 * Draws a horizontal scale from FromValue to ToValue with labelled ticks, and below it a light
 * grey strip that is filled in red from the left up to Value. Value is clamped to the range before
 * drawing, and NaN leaves only the grey strip. The settings are plain fields, so changing them
 * does not redraw the control by itself.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Megatester.InsulationTest
{
  public class LinearGaugeControl: Control
  {
    private const double IndicatorWidth = 8;
    private const double LongTickLength = 8;
    private const double ShortTickLength = 4;

    public double FromValue = 0;
    public double ToValue = 1000;
    public double TickStep = 100;
    public double SubTicks = 5;
    public double Value = 0;

    public LinearGaugeControl()
    {
      MinHeight = Math.Max(35, MinHeight);
      Focusable = false;
    }

    Brush IndicatorBrush = Brushes.Red;
    Brush IndicatorBackgroundBrush = new SolidColorBrush(Color.FromRgb(240, 240, 240));

    protected override void OnRender(DrawingContext dc)
    {
      base.OnRender(dc);

      dc.PushTransform(new TranslateTransform(0.5, 0.5));
      Pen pen = new Pen(Foreground, 1);

      Typeface typeface = new Typeface("Arial");

      double zero = 16;
      double width = ActualWidth - 32;

      for (double x = FromValue; x <= ToValue; x += TickStep) {
        // Maps the tick value into the area inside the 16-px margins. For example, with the
        // default 0–1000 range and width 300, x = 300 gives 16 + 90 = 106.
        double p = zero + Math.Round(width * (x - FromValue) / (ToValue - FromValue));
        dc.DrawLine(pen, new Point(p, 16), new Point(p, 24));

        for (int i = 1; i < SubTicks; i++) {
          double x1 = x + i * TickStep / SubTicks;
          if (x1 > ToValue) break;
          double p1 = Math.Round(zero + width * (x1 - FromValue) / (ToValue - FromValue));
          dc.DrawLine(pen, new Point(p1, 20), new Point(p1, 24));
        }

        FormattedText ft = new FormattedText(string.Format("{0,3:f0}", x), CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, typeface, 12, Foreground, 96);
        dc.DrawText(ft, new Point(p - 10, 0));
      }

      double indicatorY = 27;

      // The background strip extends one pixel past the scale on each side.
      dc.DrawRectangle(IndicatorBackgroundBrush, null, new Rect(zero - 1, indicatorY, width + 2, IndicatorWidth));

      double value = Value;

      if (!double.IsNaN(value)) {
        // Clamping keeps the bar inside the strip: a Value of 1200 fills it completely, and -5
        // leaves it empty.
        if (value < FromValue) value = FromValue;
        if (value > ToValue) value = ToValue;

        // The fill width is proportional and is not rounded. For example, with width 300 and Value
        // 250 it is 302 · 0.25 = 75.5 px.
        dc.DrawRectangle(IndicatorBrush, null, new Rect(zero - 1, indicatorY + 0, (width + 2) * (value - FromValue) / (ToValue - FromValue), IndicatorWidth));
      }
    }
  }
}
