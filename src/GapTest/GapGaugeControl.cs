/*
 * Draws a horizontal gap scale during WPF's render pass: a ruler from FromValue to ToValue with
 * labelled long ticks every TickStep, short ticks between them, a shaded band, and an arrow marker
 * for Value. pos maps a scale value to a whole-pixel x inside a 16-pixel margin on each side, and
 * OnRender uses it for every tick, label and marker. The settings are plain public fields, so
 * changing them does not redraw the control by itself.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Megatester.GapTest
{
  public class GapGaugeControl: Control
  {
    private const double LongTickLength = 12;
    private const double ShortTickLength = 6;

    public double FromValue = 0;
    public double ToValue = 15;
    public double TickStep = 1;
    public double SubTicks = 5;
    public double? Value = null;

    public GapGaugeControl()
    {
      MinHeight = Math.Max(68, MinHeight);
      Focusable = false;
    }

    /// <summary>
    /// Linear mapping rounded to whole pixels, which requires ToValue to differ from FromValue. For
    /// example, with zero 16, width 300 and the default 0–15 range, value 5 gives 16 + 300·5/15 =
    /// 116.
    /// </summary>
    private double pos(double zero, double width, double value)
    {
      return Math.Round(zero + width * (value - FromValue) / (ToValue - FromValue));
    }

    protected override void OnRender(DrawingContext dc)
    {
      base.OnRender(dc);

      // Shifts all drawing by half a pixel so lines at rounded coordinates fall on pixel centres.
      dc.PushTransform(new TranslateTransform(0.5, 0.5));
      Pen pen = new Pen(Foreground, 1.5);

      Typeface typeface = new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

      double zero = 16;
      double width = ActualWidth - 32;

      // With the default FromValue of 0, the grey band and the line at y 38 run from the left edge
      // to the position of value 1.
      dc.DrawRectangle(Brushes.LightGray, null, new Rect(zero, 16, pos(0, width, 1), 28));
      dc.DrawLine(pen, new Point(zero, 38), new Point(pos(zero, width, 1), 38));
      dc.DrawLine(pen, new Point(zero, 48), new Point(zero + width, 48));

      // With the defaults this loop runs for x = 0 to 15 and draws 16 long ticks with labels.
      for (double x = FromValue; x <= ToValue; x += TickStep) {
        double p = pos(zero, width, x);
        dc.DrawLine(pen, new Point(p, 16), new Point(p, 16 + LongTickLength));

        // SubTicks 5 splits each step into fifths and draws short ticks at x+0.2 through x+0.8.
        // The break stops sub-ticks beyond ToValue, so none follow the last long tick.
        for (int i = 1; i < SubTicks; i++) {
          double x1 = x + i * TickStep / SubTicks;
          if (x1 > ToValue) break;
          double p1 = pos(zero, width, x1);
          dc.DrawLine(pen, new Point(p1, 16 + LongTickLength - ShortTickLength), new Point(p1, 16 + LongTickLength));
        }

        // Labels are right-aligned in three characters with no decimals, use the invariant culture
        // and a font size equal to LongTickLength, and sit 10 px left of their tick.
        FormattedText ft = new FormattedText(string.Format("{0,3:f0}", x), CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, typeface, LongTickLength, Foreground, 96);
        dc.DrawText(ft, new Point(p - 10, 0));
      }

      // A null Value draws no marker, and so does a value below FromValue; a value above ToValue
      // shows the ArrowRight image past the right end instead.
      if (Value != null) {
        if (Value >= FromValue && Value <= ToValue) {
          DrawingImage img = (DrawingImage)Application.Current.Resources["Arrow"];
          // The 12-px-wide arrow image is shifted left by 6 px so that it is centred on the
          // value's position.
          dc.DrawImage(img, new Rect(pos(zero, width, Value.Value) - 6, 16 + LongTickLength - 2, LongTickLength, 3 * LongTickLength));
        }
        else if (Value > ToValue) {
          DrawingImage img = (DrawingImage)Application.Current.Resources["ArrowRight"];
          dc.DrawImage(img, new Rect(zero + width, 16 + LongTickLength + 3, LongTickLength, LongTickLength));
        }
      }
    }
  }
}
