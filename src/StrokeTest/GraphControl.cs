/*
 * Draws a voltage–elongation chart: OnRender lays out a plot area with fixed margins, draws a fine
 * and a coarse grid, draws ticks and labels on two axes that cross at zero, and then plots
 * CompareData and StrokeData through DrawGraph. OnRender also fills the shared xz, yz, w and h
 * fields, which DrawGraph reads, so DrawGraph is only valid after them within the same render
 * pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Megatester.StrokeTest {
  public class GraphControl: Control {
    /// <summary>
    /// These are plain public fields, not dependency properties, so assigning them or replacing the
    /// data sequences does not redraw the control by itself.
    /// </summary>
    public double MinVoltage;
    public double MinElongation;
    public string VoltageUnit = "В";
    public string ElongationUnit = "мкм";
    public double MaxVoltage = 160;
    public double MaxElongation = 50;
    public IEnumerable<Stroke> StrokeData;
    public IEnumerable<Stroke> CompareData;

    Pen GridPen = new Pen(Brushes.LightGray, 1);
    Pen SubgridPen = new Pen(new SolidColorBrush(Color.FromRgb(240, 240, 240)), 1);
    Pen ForthPen = new Pen(Brushes.Blue, 2);
    Pen BackPen = new Pen(new SolidColorBrush(Color.FromRgb(255, 128, 0)), 2);
    Pen ComparePen = new Pen(Brushes.LightGray, 2);

    /// <summary>
    /// This is the smallest pixel span wanted between major grid lines; OnRender turns it into a
    /// data span before passing it to M.HumRoundUp.
    /// </summary>
    double MinPPS = 40;

    /// <summary>
    /// These hold the pixel origin of the plot (xz is the left edge, yz the bottom edge) and the
    /// plot size, and they are rewritten at the start of every OnRender.
    /// </summary>
    double xz, yz, w, h; // current coord and size

    public GraphControl() {
      Focusable = false;
    }

    protected override void OnInitialized(EventArgs e) {
      base.OnInitialized(e);
      // Since OnRender takes 40 px of margins, these minimums leave at least 60 px of plot in each
      // direction whenever layout honors them.
      if (MinWidth < 100) MinWidth = 100;
      if (MinHeight < 100) MinHeight = 100;
    }

    /// <summary>
    /// Each stroke is mapped to a pixel point, with y flipped so that larger elongation appears
    /// higher, and gets a 4×4 square plus a line from the previous valid point. A stroke with a
    /// null value resets previous, so the curve breaks there and restarts at the next point.
    /// </summary>
    void DrawGraph(DrawingContext dc, IEnumerable<Stroke> data, Pen penforth, Pen penback) {
      Stroke previous = null;
      foreach (var curr in data) {
        if (curr.Voltage == null || curr.Elongation == null) {
          previous = null;
          continue;
        }
        double x = ((double)curr.Voltage - MinVoltage) / (MaxVoltage - MinVoltage) * w;
        double y = ((double)curr.Elongation - MinElongation) / (MaxElongation - MinElongation) * h;
        // The first point of a segment, and any point whose voltage rises over the previous one,
        // use the forward pen. An equal or lower voltage uses the back pen.
        Pen pen = (previous == null || previous.Voltage < curr.Voltage) ? penforth : penback;
        dc.DrawRectangle(pen.Brush, pen, new Rect(xz + x - 2, yz - y - 2, 4, 4));
        if (previous != null) {
          dc.DrawLine(pen, new Point(xz + ((double)previous.Voltage - MinVoltage) / (MaxVoltage - MinVoltage) * w, yz - ((double)previous.Elongation - MinElongation) / (MaxElongation - MinElongation) * h), new Point(xz + x, yz - y));
        }
        previous = curr;
      }
    }

    protected override void OnRender(DrawingContext dc) {
      base.OnRender(dc);

      dc.DrawRectangle(Background, null, new Rect(0, 0, ActualWidth, ActualHeight));
      // Shifting by half a pixel puts 1 px lines drawn at the rounded whole coordinates below onto
      // pixel centers, so they render sharp.
      dc.PushTransform(new TranslateTransform(0.5, 0.5));

      // initial values
      w = ActualWidth - 40;
      h = ActualHeight - 40;
      // The argument is the data span covered by MinPPS pixels: for example, 160 V over a 400 px
      // plot gives 160/400*40 = 16, and the result becomes the major voltage step.
      double unitV = Common.M.HumRoundUp((MaxVoltage - MinVoltage) / w * MinPPS);
      double unitE = Common.M.HumRoundUp((MaxElongation - MinElongation) / h * MinPPS);
      xz = 24;
      yz = ActualHeight - 24;

      // This is the pixel column of zero volts, where the elongation axis is drawn, clamped to the
      // plot edges. For example, a range of −10 to 130 V over 400 px puts it at 24 + 10/140*400 ≈
      // 52.6.
      double nullV = xz - MinVoltage / (MaxVoltage - MinVoltage) * w;
      if (nullV < xz) nullV = xz;
      if (nullV > xz + w) nullV = xz + w;

      // This is the pixel row of zero elongation, clamped between the bottom yz and the top yz −
      // h.
      double nullE = yz + (MinElongation) / (MaxElongation - MinElongation) * h;
      if (nullE > yz) nullE = yz;
      if (nullE < yz - h) nullE = yz - h;

      // Grid
      var tf = new Typeface("Arial");
      {
        // Fine lines are drawn every fifth of a major step, starting at the first multiple not
        // below MinVoltage; the major lines are drawn afterwards so they lie over them.
        double v = Math.Ceiling(MinVoltage / (unitV * 0.2)) * 0.2 * unitV;
        while (v <= MaxVoltage) {
          double x = Math.Round(xz + (v - MinVoltage) / (MaxVoltage - MinVoltage) * w);
          dc.DrawLine(SubgridPen, new Point(x, yz), new Point(x, yz - h));
          v += unitV * 0.2;
        }
        v = Math.Ceiling(MinVoltage / unitV) * unitV;
        while (v <= MaxVoltage) {
          double x = Math.Round(xz + (v - MinVoltage) / (MaxVoltage - MinVoltage) * w);
          dc.DrawLine(GridPen, new Point(x, yz), new Point(x, yz - h));
          v += unitV;
        }
      }
      {
        double e = Math.Ceiling(MinElongation / (unitE * 0.2)) * 0.2 * unitE;
        while (e <= MaxElongation) {
          double y = Math.Round(yz - (e - MinElongation) / (MaxElongation - MinElongation) * h);
          dc.DrawLine(SubgridPen, new Point(xz, y), new Point(xz + w, y));
          e += unitE * 0.2;
        }
        e = Math.Ceiling(MinElongation / unitE) * unitE;
        while (e <= MaxElongation) {
          double y = Math.Round(yz - (e - MinElongation) / (MaxElongation - MinElongation) * h);
          dc.DrawLine(GridPen, new Point(xz, y), new Point(xz + w, y));
          e += unitE;
        }
      }

      Pen pen = new Pen(Foreground, 1);
      {
        double v = Math.Ceiling(MinVoltage / unitV) * unitV;
        while (v <= MaxVoltage) {
          double x = Math.Round(xz + (v - MinVoltage) / (MaxVoltage - MinVoltage) * w);
          dc.DrawLine(pen, new Point(x, nullE - 5), new Point(x, nullE + 5));
          // The zero label is skipped because zero is where the two axes cross.
          if (v != 0) {
            var t = new FormattedText(String.Format("{0,3:f0}", v), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tf, 12, pen.Brush, 96);
            dc.DrawText(t, new Point(x - 10, nullE + 8));
          }
          v += unitV;
        }
      }
      {
        double e = Math.Ceiling(MinElongation / unitE) * unitE;
        while (e <= MaxElongation) {
          double y = Math.Round(yz - (e - MinElongation) / (MaxElongation - MinElongation) * h);
          dc.DrawLine(pen, new Point(nullV - 5, y), new Point(nullV + 5, y));
          if (e != 0) {
            var t = new FormattedText(String.Format("{0,3:f0}", e), System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tf, 12, pen.Brush, 96);
            dc.DrawText(t, new Point(nullV - 25, y - 8));
          }
          e += unitE;
        }
      }

      // Axis
      dc.DrawLine(pen, new Point(xz, nullE), new Point(xz + w, nullE));
      dc.DrawLine(pen, new Point(nullV, yz), new Point(nullV, yz - h));
      {
        var t = new FormattedText(VoltageUnit, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tf, 12, pen.Brush, 96);
        dc.DrawText(t, new Point(xz + w + 4, nullE - 8));
      }
      {
        var t = new FormattedText(ElongationUnit, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tf, 12, pen.Brush, 96);
        dc.DrawText(t, new Point(nullV - 4, yz - h - 16));
      }

      // Exterior and clip
      dc.PushClip(new RectangleGeometry(new Rect(xz - 3, yz - h - 3, Math.Max(w + 6, 0), Math.Max(h + 6, 0))));

      // Data
      if (CompareData != null) DrawGraph(dc, CompareData, ComparePen, ComparePen);
      // This is drawn after the comparison data so the current stroke lies on top of it.
      if (StrokeData != null) DrawGraph(dc, StrokeData, ForthPen, BackPen);

    }
  }
}
