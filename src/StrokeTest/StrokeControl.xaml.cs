/*
 * Keeps the tile's border in step with mouse hover, the Highlighted flag and the Success value of
 * the bound StrokeTestResult, and refills its texts and tooltip from Lang. Hover or highlight
 * overrides the result colors; otherwise Success selects the default, success or failure
 * background.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Megatester.Common;

namespace Megatester.StrokeTest {
  /// <summary>
  /// Interaction logic for StrokeControl.xaml
  /// </summary>
  public partial class StrokeControl: UserControl {
    private Brush DefaultBackgroundBrush;
    private Brush DefaultBorderBrush;
    private Thickness DefaultBorderThickness;
    /// <summary>
    /// These are looked up at construction, and a missing Thickness key makes the unboxing cast
    /// throw.
    /// </summary>
    private Brush HighlightBackgroundBrush = (Brush)Application.Current.Resources["TestIconHighlightBackgroundBrush"];
    private Brush HighlightBorderBrush = (Brush)Application.Current.Resources["TestIconHighlightBorderBrush"];
    private Thickness HighlightBorderThickness = (Thickness)Application.Current.Resources["TestIconHighlightBorderThickness"];
    private Brush SuccessBackgroundBrush = (Brush)Application.Current.Resources["TestIconSuccessBackgroundBrush"];
    private Brush FailureBackgroundBrush = (Brush)Application.Current.Resources["TestIconFailureBackgroundBrush"];
    private bool Tracked = false;
    private StrokeTestResult Data_ = null;
    /// <summary>
    /// The setter moves the PropertyChanged subscription from the old result to the new one, so a
    /// replaced result no longer refreshes this tile.
    /// </summary>
    public StrokeTestResult Data {
      get => Data_;
      set {
        if (Data_ != null) {
          Data_.PropertyChanged -= Data_PropertyChanged;
        }
        Data_ = value;
        if (Data_ != null) {
          Data.PropertyChanged += Data_PropertyChanged;
        }
        Update();
      }
    }

    private Lang Lang = Megatester.Lang.Get();

    public StrokeControl() {
      InitializeComponent();
      // The defaults come from the XAML border, so they must be read after InitializeComponent and
      // before any update overwrites them.
      DefaultBackgroundBrush = Border.Background;
      DefaultBorderBrush = Border.BorderBrush;
      DefaultBorderThickness = Border.BorderThickness;
      DataContext = this;
      LanguageUpdated();
      // The language handler is attached only while the tile is loaded, so an unloaded tile
      // ignores language changes. The call above fills the texts before the first load.
      Loaded += (sender, e) => { Lang.PropertyChanged += Lang_PropertyChanged; };
      Unloaded += (sender, e) => { Lang.PropertyChanged -= Lang_PropertyChanged; };
    }
    private void Lang_PropertyChanged(object sender, PropertyChangedEventArgs e) {
      LanguageUpdated();
    }

    private void UpdateBackground() {
      if (Tracked || Highlighted) {
        Border.Background = HighlightBackgroundBrush;
        Border.BorderBrush = HighlightBorderBrush;
        Border.BorderThickness = HighlightBorderThickness;
        return;
      }

      Border.BorderThickness = DefaultBorderThickness;
      Border.BorderBrush = DefaultBorderBrush;

      // Success is tri-state: null keeps the default background, true selects the success
      // background and false selects the failure background.
      if (Data?.Success == null) {
        Border.Background = DefaultBackgroundBrush;
        return;
      }
      if (Data.Success == true) {
        Border.Background = SuccessBackgroundBrush;
        return;
      }
      Border.Background = FailureBackgroundBrush;
    }

    private void Update() {
      UpdateBackground();
      Line1.Content = Lang["StrokeControlLine1"];
      Line2.Content = Lang["StrokeControlLine2"];
    }

    /// <summary>
    /// Any change on the result refreshes the whole tile, whatever property name it reports.
    /// </summary>
    private void Data_PropertyChanged(object sender, PropertyChangedEventArgs e) {
      Update();
    }

    protected override void OnMouseEnter(MouseEventArgs e) {
      base.OnMouseEnter(e);
      Tracked = true;
      UpdateBackground();
    }

    protected override void OnMouseLeave(MouseEventArgs e) {
      base.OnMouseLeave(e);
      Tracked = false;
      UpdateBackground();
    }

    private bool Highlighted_ = false;
    public bool Highlighted {
      get => Highlighted_;
      set {
        Highlighted_ = value;
        UpdateBackground();
      }
    }

    private void LanguageUpdated() {
      Border.ToolTip = "[S] [1..8] " + Lang["StrokeTestTitle"];
      Update();
    }
  }
}
