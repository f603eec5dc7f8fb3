/*
 * Holds the insulation test's single high-voltage setting, saves it to an XML settings file and
 * lets the user edit a copy of it in a dialog. Every assignment to HighVoltage, whether from
 * CopyFrom, Load or the dialog's bindings, goes through the property setter. The dialog's arrow
 * keys, End key and mouse wheel write new text and push it straight to the binding, so the same
 * setter runs.
 */
using System;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Globalization;

using PrileVel;
using Megatester;
using Megatester.Common;
using Megatester.InsulationTest;

namespace Megatester.InsulationTest {
  #region Class InsulationSettings

  public class InsulationSettings {
    public double HighVoltage {
      get {
        return HighVoltage_;
      }
      set {
        // The stored value is whatever M.BoundRound returns for the class limits and 0.
        HighVoltage_ = M.BoundRound(value, MinHighVoltage, MaxHighVoltage, 0);
      }
    }

    public const double MinHighVoltage = 50.0;
    public const double MaxHighVoltage = 1000.0;

    /// <summary>
    /// This default is used by every new instance, including the one the Reset button creates.
    /// </summary>
    private double HighVoltage_ = 300.0;

    public InsulationSettings() {
    }

    public InsulationSettings(InsulationSettings s) {
      // Copying through the property gives the copy the same setter treatment as any other
      // assignment.
      CopyFrom(s);
    }

    private void CopyFrom(InsulationSettings s) {
      HighVoltage = s.HighVoltage;
    }

    private const string SettingsFileName = "Insulation.config";

    public void Save() {
      // Writes a fresh root named InsulationSettings, which is the exact name Load checks for.
      var Config = new SettingsStore("InsulationSettings");
      SettingsStore.SetAttribute(Config.Root, "HighVoltage", HighVoltage);
      Config.Save(SettingsFileName);
    }

    public void Load() {
      var Config = SettingsStore.Load(SettingsFileName);
      XmlElement Root = Config.Root;

      // A file whose root has a different name is ignored, and the current value is kept.
      if (Root.Name != "InsulationSettings") {
        return;
      }

      // The callback assigns through the property, so a loaded value is handled like any other.
      SettingsStore.TryGetAttribute(Root, "HighVoltage", (double v) => { HighVoltage = v; });
    }
  }

  #endregion Class InsulationSettings

  #region Class InsulationSettingsWindow

  public partial class InsulationSettingsWindow : Window {

    public InsulationSettings Data { get; private set; }
    private Lang Lang = Lang.Get();

    public InsulationSettingsWindow(InsulationSettings s) {
      InitializeComponent();
      DataContext = this;

      // Edits go to a copy, so the instance passed in is not changed while the dialog is open.
      Data = new InsulationSettings(s);

      Loaded += (sender, e) => {
        LanguageUpdated();
        Lang.PropertyChanged += Lang_PropertyChanged;

        HVset_Box.Focus();
      };

      Unloaded += (sender, e) => {
        Lang.PropertyChanged -= Lang_PropertyChanged;
      };
    }

    private void Lang_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
      LanguageUpdated();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e) {
      DialogResult = true;
    }

    /// <summary>
    /// Data has a private setter with no change notification, so DataContext is cleared and set
    /// again to make the bindings read the new default instance.
    /// </summary>
    private void ResetButton_Click(object sender, RoutedEventArgs e) {
      DataContext = null;
      Data = new InsulationSettings();
      DataContext = this;
    }

    private void TextBox_GotFocus(object sender, RoutedEventArgs e) {
      ((TextBox)sender).SelectAll();
    }

    /// <summary>
    /// Wheel up calls IncRound and wheel down calls DecRound, both with step 50. If float.Parse
    /// rejects the text, the exception is swallowed and the box is left unchanged.
    /// </summary>
    private void VoltageBox_MouseWheel(object sender, MouseWheelEventArgs e) {
      TextBox box = (TextBox)sender;
      if (e.Delta != 0) {
        try {
          double value = float.Parse(box.Text, CultureInfo.InvariantCulture);
          if (e.Delta > 0) {
            box.Text = M.IncRound(value, 50.0).ToString(CultureInfo.InvariantCulture);
          } else {
            box.Text = M.DecRound(value, 50.0).ToString(CultureInfo.InvariantCulture);
          }
          // Pushes the text into Data.HighVoltage immediately instead of waiting for the TextBox
          // to lose focus.
          box.GetBindingExpression(TextBox.TextProperty).UpdateSource();
        } catch {
        }
      }
    }

    private void VoltageBox_KeyDown(object sender, KeyEventArgs e) {
      TextBox box = (TextBox)sender;
      // Only keys pressed without modifiers act. Up and Down step by 50 like the wheel, and End
      // jumps to MaxHighVoltage. Handled keys are marked so the TextBox does not process them
      // further.
      if (e.KeyboardDevice.Modifiers == ModifierKeys.None) {
        try {
          switch (e.Key) {
            case Key.Up:
              double upValue = float.Parse(box.Text, CultureInfo.InvariantCulture);
              box.Text = M.IncRound(upValue, 50.0).ToString(CultureInfo.InvariantCulture);
              box.GetBindingExpression(TextBox.TextProperty).UpdateSource();
              e.Handled = true;
              break;
            case Key.Down:
              double downValue = float.Parse(box.Text, CultureInfo.InvariantCulture);
              box.Text = M.DecRound(downValue, 50.0).ToString(CultureInfo.InvariantCulture);
              box.GetBindingExpression(TextBox.TextProperty).UpdateSource();
              e.Handled = true;
              break;
            case Key.End:
              box.Text = InsulationSettings.MaxHighVoltage.ToString(CultureInfo.InvariantCulture);
              box.GetBindingExpression(TextBox.TextProperty).UpdateSource();
              e.Handled = true;
              break;
            default: break;
          }
        } catch {
        }
      }
    }

    private void LanguageUpdated() {
      Title = Lang["Settings"];
      HVset_Label.Content = Lang["TestVoltage"];
      HVset_UnitLabel.Content = Lang["V"];
      OkButton.Content = Lang["Ok"];
      CancelButton.Content = Lang["Cancel"];
      ResetButton.Content = Lang["Reset"];
    }
  }

  #endregion Class InsulationSettingsWindow
}
