/*
 * Tile showing one insulation test result: resistance and voltage text plus a background chosen
 * from Data.Success. It captures the XAML border look, re-renders whenever the assigned result
 * raises PropertyChanged, and highlights while hovered or while Highlighted is true. The highlight
 * hides the success or failure colour until both end. Unit names come from Lang, so language
 * changes re-render the text while the control is loaded.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Megatester.InsulationTest
{
  /// <summary>
  /// Interaction logic for InsulationControl.xaml
  /// </summary>
  public partial class InsulationControl: UserControl
  {
    private Brush DefaultBackgroundBrush;
    private Brush DefaultBorderBrush;
    private Thickness DefaultBorderThickness;

    private Brush HighlightBackgroundBrush = (Brush)Application.Current.Resources["TestIconHighlightBackgroundBrush"];
    private Brush HighlightBorderBrush = (Brush)Application.Current.Resources["TestIconHighlightBorderBrush"];
    private Thickness HighlightBorderThickness = (Thickness)Application.Current.Resources["TestIconHighlightBorderThickness"];

    private Brush SuccessBackgroundBrush = (Brush)Application.Current.Resources["TestIconSuccessBackgroundBrush"];
    private Brush FailureBackgroundBrush = (Brush)Application.Current.Resources["TestIconFailureBackgroundBrush"];

    private bool Tracked;

    private InsulationTestResult Data_;
    public InsulationTestResult Data {
      get { return Data_; }
      set {
        if (Data_ != null) Data_.PropertyChanged -= Data_PropertyChanged;
        Data_ = value;
        if (Data_ != null) Data.PropertyChanged += Data_PropertyChanged;
        Update();
      }
    }

    private bool Highlighted_ = false;
    public bool Highlighted {
      get { return Highlighted_; }
      set {
        Highlighted_ = value;
        UpdateBackground();
      }
    }

    private Lang Lang = Lang.Get();

    public InsulationControl()
    {
      InitializeComponent();

      DefaultBackgroundBrush = Border.Background;
      DefaultBorderBrush = Border.BorderBrush;
      DefaultBorderThickness = Border.BorderThickness;

      DataContext = this;

      LanguageUpdated();
      Loaded += (object sender, RoutedEventArgs e) => {
        Lang.PropertyChanged += Lang_PropertyChanged;
      };
      Unloaded += (object sender, RoutedEventArgs e) => {
        Lang.PropertyChanged -= Lang_PropertyChanged;
      };
    }
    private void Lang_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      LanguageUpdated();
    }

    private void UpdateBackground()
    {
      if (Tracked || Highlighted) {
        Border.Background = HighlightBackgroundBrush;
        Border.BorderBrush = HighlightBorderBrush;
        Border.BorderThickness = HighlightBorderThickness;
      }
      else {
        Border.BorderThickness = DefaultBorderThickness;
        Border.BorderBrush = DefaultBorderBrush;
        // Success has three states: null (no result yet) gives the default brush, true gives the
        // success brush, and false gives the failure brush.
        if (Data == null || Data.Success == null)
          Border.Background = DefaultBackgroundBrush;
        else if (Data.Success == true)
          Border.Background = SuccessBackgroundBrush;
        else
          Border.Background = FailureBackgroundBrush;
      }
    }

    private void Update()
    {
      UpdateBackground();
      // Resistance is in ohms and its text depends on the range. A missing or NaN value shows
      // dashes, and a value above 9.99e9 shows "> 9.99" with the giga unit. A value such as 2.5e9
      // shows "R = 2.50" with the giga unit, and 47e6 shows "R = 047" with the mega unit. Anything
      // below 1e6 shows "< 001".
      if (Data?.Resistance == null || double.IsNaN(Data.Resistance.Value))
        RBox.Content = $"R = --- {Lang["Mohm"]}";
      else if (Data.Resistance > 9.99E9)
        RBox.Content = $"R > 9.99 {Lang["Gohm"]}";
      else if (Data.Resistance >= 1E9)
        RBox.Content = string.Format(CultureInfo.InvariantCulture, "R = {0:0.00} {1}", Data.Resistance * 1E-9, Lang["Gohm"]);
      else if (Data.Resistance >= 1E6)
        RBox.Content = string.Format(CultureInfo.InvariantCulture, "R = {0:000} {1}", Data.Resistance * 1E-6, Lang["Mohm"]);
      else
        RBox.Content = $"R < 001 {Lang["Mohm"]}";

      // Voltage is shown as a three-digit whole number; for example, 500.4 becomes "U = 500".
      if (Data?.Voltage == null || double.IsNaN(Data.Voltage.Value))
        VBox.Content = $"U = --- {Lang["V"]}";
      else
        VBox.Content = string.Format(CultureInfo.InvariantCulture, "U = {0:000} {1}", Data.Voltage, Lang["V"]);
    }

    private void Data_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      Update();
    }

    /// <summary>
    /// Hover state is kept in Tracked so that UpdateBackground can combine it with Highlighted.
    /// </summary>
    protected override void OnMouseEnter(MouseEventArgs e)
    {
      base.OnMouseEnter(e);
      Tracked = true;
      UpdateBackground();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
      base.OnMouseLeave(e);
      Tracked = false;
      UpdateBackground();
    }

    private void LanguageUpdated()
    {
      Border.ToolTip = "[I] [1..8] " + Lang["InsulationTestTitle"];
      Update();
    }
  }
}
