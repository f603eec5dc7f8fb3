/*
 * Lets the user edit stroke test settings in a dialog that binds to itself and exposes the edited
 * values through Data. The constructor fills the device and serial port lists and builds Data from
 * the settings passed in; the caller reads Data after the OK button sets DialogResult. The
 * voltage, voltage step, step time and elongation boxes all work the same way. A mouse wheel turn
 * or a plain Up/Down key parses the text with the invariant culture, writes back a stepped value
 * and pushes it to the binding at once. Captions are reapplied from Lang on load and after each
 * Lang change, and Reset swaps in default settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO.Ports;
using System.Windows;
using System.Windows.Input;

namespace Megatester.StrokeTest
{
    public partial class StrokeSettingsWindow : Window
    {
        /// <summary>
        /// Source of every caption: LanguageUpdated reads it by key, and its PropertyChanged event
        /// triggers re-translation while the window is loaded.
        /// </summary>
        private Lang Lang = Lang.Get();

        /// <summary>
        /// Starts as an object built from the constructor's argument, and ResetButton_Click
        /// replaces it. A caller should read it after the dialog closes rather than keep a
        /// reference taken earlier.
        /// </summary>
        public StrokeSettings Data { get; private set; }

        public StrokeSettingsWindow(StrokeSettings s)
        {
            InitializeComponent();
            // Bindings without their own source resolve against the window itself. This is why
            // ResetButton_Click can refresh them all by resetting this property.
            DataContext = this;

            // The pair's Key is the selected value, so a bound device value holds the key string
            // while the list shows Value. The first label is read from Lang once here, and
            // LanguageUpdated does not rebuild this list.
            DeviceBox.SelectedValuePath = "Key";
            DeviceBox.DisplayMemberPath = "Value";
            DeviceBox.ItemsSource = new KeyValuePair<string, string>[]
            {
                new KeyValuePair<string, string>("", Lang["None"]),
                new KeyValuePair<string, string>("DIGICO", "TESA Digico")
            };

            // Port names are read only when the window is built, so a port that appears later
            // shows up only in a new window. The list is empty when the system reports no ports.
            PortBox.ItemsSource = SerialPort.GetPortNames();

            // Bindings write to this new object, not to s itself; the caller decides what to do
            // with Data once the dialog closes.
            Data = new StrokeSettings(s);

            // The Lang subscription is added on Loaded and removed on Unloaded, so the handler is
            // attached only while the window is loaded. Captions are set before FirstBox receives
            // the initial keyboard focus.
            Loaded += (sender, e) => { LanguageUpdated(); Lang.PropertyChanged += Lang_PropertyChanged; FirstBox.Focus(); };
            Unloaded += (sender, e) => { Lang.PropertyChanged -= Lang_PropertyChanged; };
        }

        /// <summary>
        /// Any property change on Lang, whatever its name, reapplies all captions.
        /// </summary>
        private void Lang_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            LanguageUpdated();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // On a window opened with ShowDialog, setting DialogResult closes the window and makes
            // ShowDialog return true. This is the only place in this code that sets it.
            DialogResult = true;
        }

        /// <summary>
        /// Selecting the whole text on focus lets a typed value replace the old one instead of
        /// being inserted into it.
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as System.Windows.Controls.TextBox).SelectAll();
        }

        /// <summary>
        /// Wheel up passes the current value and 10 to Common.M.IncRound, and wheel down passes
        /// them to DecRound. Only the sign of Delta is used, not its size, so each event makes
        /// exactly one step.
        /// </summary>
        private void VoltageBox_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            var box = sender as System.Windows.Controls.TextBox;
            if (e.Delta != 0)
            {
                // Empty or non-numeric text such as "abc" makes Parse throw. The catch swallows
                // it, so the box and the bound value stay unchanged.
                try
                {
                    // Parsing and formatting both use the invariant culture, so the box reads and
                    // writes a dot as decimal separator whatever the system locale.
                    double v = float.Parse(box.Text, CultureInfo.InvariantCulture);
                    if (e.Delta > 0)
                    {
                        box.Text = Common.M.IncRound(v, 10).ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        box.Text = Common.M.DecRound(v, 10).ToString(CultureInfo.InvariantCulture);
                    }
                    // UpdateSource pushes the new text to the bound property immediately, instead
                    // of waiting for the binding's own update trigger such as focus loss.
                    box.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty).UpdateSource();
                }
                catch (Exception) { }
            }
        }

        private void VoltageBox_KeyDown(object sender, KeyEventArgs e)
        {
            var box = sender as System.Windows.Controls.TextBox;
            // Only plain Up and Down are acted on; with any modifier held, or for any other key,
            // nothing is changed and the event is left unhandled.
            if (e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                try
                {
                    switch (e.Key)
                    {
                        case Key.Up:
                            {
                                double v = float.Parse(box.Text, CultureInfo.InvariantCulture);
                                box.Text = Common.M.IncRound(v, 10).ToString(CultureInfo.InvariantCulture);
                                box.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty).UpdateSource();
                                // Handled is set only after a successful step. If parsing throws,
                                // it stays false and the key continues as if this handler had not
                                // run.
                                e.Handled = true;
                            }
                            break;
                        case Key.Down:
                            {
                                double v = float.Parse(box.Text, CultureInfo.InvariantCulture);
                                box.Text = Common.M.DecRound(v, 10).ToString(CultureInfo.InvariantCulture);
                                box.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty).UpdateSource();
                                e.Handled = true;
                            }
                            break;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Follows the voltage pattern, but the new value comes from Common.M.HumRoundUp and
        /// HumRoundDown, which take only the current value.
        /// </summary>
        private void VoltageStep_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            var box = sender as System.Windows.Controls.TextBox;
            if (e.Delta != 0)
            {
                try
                {
                    double v = float.Parse(box.Text, CultureInfo.InvariantCulture);
                    if (e.Delta > 0)
                    {
                        box.Text = Common.M.HumRoundUp(v).ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        box.Text = Common.M.HumRoundDown(v).ToString(CultureInfo.InvariantCulture);
                    }
                    box.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty).UpdateSource();
                }
                catch (Exception) { }
            }
        }

        private void VoltageStep_KeyDown(object sender, KeyEventArgs e)
        {
            var box = sender as System.Windows.Controls.TextBox;
            // Keyboard counterpart of VoltageStep_MouseWheel, with the same plain-key and
            // swallowed-parse-failure rules.
            if (e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                try
                {
                    switch (e.Key)
                    {
                        case Key.Up:
                            {
                                double v = float.Parse(box.Text, CultureInfo.InvariantCulture);
                                box.Text = Common.M.HumRoundUp(v).ToString(CultureInfo.InvariantCulture);
                                box.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty).UpdateSource();
                                e.Handled = true;
                            }
                            break;
                        case Key.Down:
                            {
                                double v = float.Parse(box.Text, CultureInfo.InvariantCulture);
                                box.Text = Common.M.HumRoundDown(v).ToString(CultureInfo.InvariantCulture);
                                box.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty).UpdateSource();
                                e.Handled = true;
                            }
                            break;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Step time moves by a fixed 0.1 per event and is parsed with Double.Parse rather than
        /// float.Parse. For example, text "1" becomes "1.1" on wheel up and "0.9" on wheel down.
        /// The result is not clamped here.
        /// </summary>
        private void StepTime_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            var box = sender as System.Windows.Controls.TextBox;
            if (e.Delta != 0)
            {
                try
                {
                    double v = Double.Parse(box.Text, CultureInfo.InvariantCulture);
                    if (e.Delta > 0)
                    {
                        box.Text = (v + 0.1).ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        box.Text = (v - 0.1).ToString(CultureInfo.InvariantCulture);
                    }
                    box.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty).UpdateSource();
                }
                catch (Exception) { }
            }
        }

        private void StepTime_KeyDown(object sender, KeyEventArgs e)
        {
            var box = sender as System.Windows.Controls.TextBox;
            // Keyboard counterpart of StepTime_MouseWheel: plain Up adds 0.1 and plain Down
            // subtracts 0.1.
            if (e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                try
                {
                    switch (e.Key)
                    {
                        case Key.Up:
                            {
                                double v = Double.Parse(box.Text, CultureInfo.InvariantCulture);
                                box.Text = (v + 0.1).ToString(CultureInfo.InvariantCulture);
                                box.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty).UpdateSource();
                                e.Handled = true;
                            }
                            break;
                        case Key.Down:
                            {
                                double v = Double.Parse(box.Text, CultureInfo.InvariantCulture);
                                box.Text = (v - 0.1).ToString(CultureInfo.InvariantCulture);
                                box.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty).UpdateSource();
                                e.Handled = true;
                            }
                            break;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Elongation follows the voltage pattern but passes 5 instead of 10 to IncRound and
        /// DecRound.
        /// </summary>
        private void ElongationBox_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            var box = sender as System.Windows.Controls.TextBox;
            if (e.Delta != 0)
            {
                try
                {
                    double v = float.Parse(box.Text, CultureInfo.InvariantCulture);
                    if (e.Delta > 0)
                    {
                        box.Text = Common.M.IncRound(v, 5).ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        box.Text = Common.M.DecRound(v, 5).ToString(CultureInfo.InvariantCulture);
                    }
                    box.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty).UpdateSource();
                }
                catch (Exception) { }
            }
        }

        private void ElongationBox_KeyDown(object sender, KeyEventArgs e)
        {
            var box = sender as System.Windows.Controls.TextBox;
            // Keyboard counterpart of ElongationBox_MouseWheel, using the same step argument of 5.
            if (e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                try
                {
                    switch (e.Key)
                    {
                        case Key.Up:
                            {
                                double v = float.Parse(box.Text, CultureInfo.InvariantCulture);
                                box.Text = Common.M.IncRound(v, 5).ToString(CultureInfo.InvariantCulture);
                                box.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty).UpdateSource();
                                e.Handled = true;
                            }
                            break;
                        case Key.Down:
                            {
                                double v = float.Parse(box.Text, CultureInfo.InvariantCulture);
                                box.Text = Common.M.DecRound(v, 5).ToString(CultureInfo.InvariantCulture);
                                box.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty).UpdateSource();
                                e.Handled = true;
                            }
                            break;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Replaces Data with default settings and discards the current edits. Data raises no
        /// change notification, so DataContext is cleared and set back to force every binding to
        /// re-read from the new object. The dialog stays open, and the caller sees the defaults
        /// only if OK follows.
        /// </summary>
        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            DataContext = null;
            Data = new StrokeSettings();
            DataContext = this;
        }

        /// <summary>
        /// Reapplies every caption and unit label from Lang by key. It runs on Loaded and after
        /// each Lang change, so any new captioned control must also be set here to follow language
        /// switches.
        /// </summary>
        private void LanguageUpdated()
        {
            Title = Lang["Settings"];
            VoltageGroup.Header = Lang["Voltage"];
            FromVoltageLabel.Content = Lang["From"];
            FromVoltageUnitLabel.Content = Lang["V"];
            ToVoltageLabel.Content = Lang["To"];
            ToVoltageUnitLabel.Content = Lang["V"];
            VoltageStepLabel.Content = Lang["Step"];
            VoltageStepUnitLabel.Content = Lang["V"];
            VoltageStepTimeUnitLabel.Content = Lang["s"];
            VoltageViewLabel.Content = Lang["View"];
            VoltageViewFromLabel.Content = Lang["From"];
            VoltageViewFromUnitLabel.Content = Lang["V"];
            VoltageViewToLabel.Content = Lang["To"];
            VoltageViewToUnitLabel.Content = Lang["V"];
            MicrometerGroup.Header = Lang["Micrometer"];
            DeviceLabel.Content = Lang["Device"];
            PortLabel.Content = Lang["Port"];
            ElongationViewLabel.Content = Lang["View"];
            ElongationViewFromLabel.Content = Lang["From"];
            ElongationViewFromUnitLabel.Content = Lang["um"];
            ElongationViewToLabel.Content = Lang["To"];
            ElongationViewToUnitLabel.Content = Lang["um"];
            OkButton.Content = Lang["Ok"];
            CancelButton.Content = Lang["Cancel"];
            ResetButton.Content = Lang["Reset"];
        }
    }
}
