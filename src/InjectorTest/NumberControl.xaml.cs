/*
 * Tile that shows the number of the InjectorInfo assigned to Data and redraws whenever that object
 * raises PropertyChanged. Its border switches to the highlight resources while the mouse is over
 * it or Highlighted is true. Otherwise it returns to the brushes and thickness captured from the
 * XAML border at construction. Language changes refresh the tooltip while the control is loaded.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Megatester.InjectorTest
{
  /// <summary>
  /// Interaction logic for NumberControl.xaml
  /// </summary>
  public partial class NumberControl: UserControl
  {
    /// <summary>
    /// These fields are filled in the constructor after InitializeComponent, so UpdateBackground
    /// can restore the look defined in the XAML.
    /// </summary>
    private Brush DefaultBackgroundBrush = null;
    private Brush DefaultBorderBrush = null;
    private Thickness DefaultBorderThickness;

    private Brush HighlightBackgroundBrush = (Brush)Application.Current.Resources["TestIconHighlightBackgroundBrush"];
    private Brush HighlightBorderBrush = (Brush)Application.Current.Resources["TestIconHighlightBorderBrush"];
    private Thickness HighlightBorderThickness = (Thickness)Application.Current.Resources["TestIconHighlightBorderThickness"];

    private Brush SuccessBackgroundBrush = (Brush)Application.Current.Resources["TestIconSuccessBackgroundBrush"];
    private Brush FailureBackgroundBrush = (Brush)Application.Current.Resources["TestIconFailureBackgroundBrush"];

    private bool Tracked = false;

    private InjectorInfo Data_ = null;
    public InjectorInfo Data {
      get { return Data_; }
      set {
        // The old object is unhooked before the new one is hooked, so replaced data no longer
        // updates this tile. Null is allowed and shows an empty number.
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

    public NumberControl()
    {
      InitializeComponent();

      DefaultBackgroundBrush = Border.Background;
      DefaultBorderBrush = Border.BorderBrush;
      DefaultBorderThickness = Border.BorderThickness;

      DataContext = this;

      // Called straight away, not only on Loaded, so the tooltip and number are set before the
      // control is first shown.
      LanguageUpdated();
      Loaded += (object sender, RoutedEventArgs e) => {
        Lang.PropertyChanged += Lang_PropertyChanged;
      };
      Unloaded += (object sender, RoutedEventArgs e) => {
        Lang.PropertyChanged -= Lang_PropertyChanged;
      };
    }

    private void Lang_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      LanguageUpdated();
    }

    private void UpdateBackground()
    {
      // Hovering or Highlighted alone is enough to highlight the tile; the default look returns
      // only when both are false.
      if (Tracked || Highlighted) {
        Border.Background = HighlightBackgroundBrush;
        Border.BorderBrush = HighlightBorderBrush;
        Border.BorderThickness = HighlightBorderThickness;
      }
      else {
        Border.BorderThickness = DefaultBorderThickness;
        Border.Background = DefaultBackgroundBrush;
        Border.BorderBrush = DefaultBorderBrush;
      }
    }

    private void Update()
    {
      UpdateBackground();
      if (Data != null)
        NumberBox.Content = Data.Number;
      else
        NumberBox.Content = "";
    }

    private void Data_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      Update();
    }

    protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs e)
    {
      base.OnMouseEnter(e);
      Tracked = true;
      UpdateBackground();
    }

    protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
    {
      base.OnMouseLeave(e);
      Tracked = false;
      UpdateBackground();
    }

    private void LanguageUpdated()
    {
      Border.ToolTip = "[1..8] " + Lang["InjectorInformationTitle"];
      Update();
    }
  }
}
