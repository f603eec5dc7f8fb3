/*
 * Drives a dialog that runs one insulation measurement on a TEPI device and records the outcome in
 * a copy of an InsulationTestResult. The owner hands a device in through UpdateDevice; the Start
 * and Stop buttons, the Space key and the voltage slider write to the device, and
 * Device_PropertyChanged stores the readings in Data when a run ends. UpdateStatus,
 * UpdateIndication and UpdateResult repaint the controls from the device and Data, and
 * LanguageUpdated calls all three after refreshing the localized text. The dialog closes with
 * DialogResult true after a pass or fail choice, or with Data set to null to clear the result;
 * settings and a notes text file are loaded and saved alongside.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using System.IO;
using PrileVel.Devices;
using Megatester.Common;

namespace Megatester.InsulationTest
{
    /// <summary>
    /// Логика взаимодействия для InsulationTestWindow.xaml
    /// </summary>
    public partial class InsulationTestWindow : Window
    {
        public string InjectorNumber { get; set; }

        /// <summary>
        /// After the dialog closes, this holds the result to keep, or null when the user chose to
        /// clear it.
        /// </summary>
        public InsulationTestResult Data { get; set; }

        Lang Lang = Lang.Get();
        /// <summary>
        /// Starts with the type's defaults and is replaced by the settings window's copy when that
        /// window is confirmed.
        /// </summary>
        InsulationSettings Settings = new InsulationSettings();

        /// <summary>
        /// Read from the application resources when the window is created.
        /// </summary>
        private Brush DeviceNotConnectedBrush = (Brush)Application.Current.Resources["DeviceNotConnectedBrush"];
        private Brush DeviceReadyBrush = (Brush)Application.Current.Resources["DeviceReadyBrush"];
        private Brush DeviceBusyBrush = (Brush)Application.Current.Resources["DeviceBusyBrush"];

        public InsulationTestWindow(InsulationTestResult data = null)
        {
            InitializeComponent();

            // Works on a copy, so the caller's object is not changed; a null argument gives an
            // empty result.
            Data = new InsulationTestResult(data);
            DataContext = this;

            HV_Gauge.FromValue = 0.0;
            HV_Gauge.ToValue = 1000.0;
            HV_Gauge.TickStep = 100.0;
            HV_Gauge.SubTicks = 5;

            HVset_Slider.Minimum = InsulationSettings.MinHighVoltage;
            HVset_Slider.Maximum = InsulationSettings.MaxHighVoltage;
            // This 300 is replaced straight away by SettingsUpdated with the loaded setting, or
            // with the default if loading fails.
            HVset_Slider.Value = 300;

            try
            {
                // If loading throws, Settings keeps the defaults it was constructed with.
                Settings.Load();
            }
            catch
            {
            }

            SettingsUpdated();

            // Handlers are attached on Loaded and detached on Unloaded, so Lang and Data stop
            // calling into the window once it is unloaded. InitNotes runs here because it reads
            // the laid-out height of NotesBox.
            Loaded += delegate (object sender, RoutedEventArgs e)
            {
                LanguageUpdated();
                Lang.PropertyChanged += Lang_PropertyChanged;
                Data.PropertyChanged += Data_PropertyChanged;

                InitNotes(NotesShown);
            };
            Unloaded += delegate (object sender, RoutedEventArgs e)
            {
                Lang.PropertyChanged -= Lang_PropertyChanged;
                // Data is null here when the user confirmed clearing the result.
                if (Data != null)
                    Data.PropertyChanged -= Data_PropertyChanged;

                SaveNotes();
            };
        }

        private void Lang_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            LanguageUpdated();
        }

        private void Data_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateResult();
        }

        private void SuccessButton_Click(object sender, RoutedEventArgs e)
        {
            // Pass and fail both close the dialog with DialogResult true; the caller tells them
            // apart by Data.Success.
            Data.Success = true;
            DialogResult = true;
        }

        private void FailureButton_Click(object sender, RoutedEventArgs e)
        {
            Data.Success = false;
            DialogResult = true;
        }

        private void NoResultButton_Click(object sender, RoutedEventArgs e)
        {
            // Answering No leaves the dialog open and Data untouched.
            if (MessageBox.Show(Lang["Clear result?"], Lang["Warning"], MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Data = null;
                DialogResult = true;
            }
        }

        /// <summary>
        /// The device currently shown, or null when none is attached; it is set only through
        /// UpdateDevice.
        /// </summary>
        TEPI Device = null;

        /// <summary>
        /// Passing the same device does nothing. Otherwise the previous device is stopped (Start,
        /// AutoSend and Heartbeat off) and its handler is detached before the new one is hooked, so
        /// events from a detached device no longer reach the window. Passing null leaves the window
        /// in the not-connected state.
        /// </summary>
        public void UpdateDevice(TEPI device)
        {
            if (Device != device)
            {
                if (Device != null)
                {
                    Device.Start = false;
                    Device.AutoSend = false;
                    Device.Heartbeat = false;
                    Device.PropertyChanged -= Device_PropertyChanged;
                }

                Device = device;

                if (Device != null)
                {
                    Device.PropertyChanged += Device_PropertyChanged;
                    Device.Heartbeat = true;
                    Device.AutoSend = true;
                    Device.FunctionRegister.QueryValue();
                }

                UpdateStatus();
                UpdateIndication();
            }

        }

        /// <summary>
        /// Whether the notes panel is open; InitNotes reads it on load and the notes toggle updates
        /// it.
        /// </summary>
        public bool NotesShown = false;

        /// <summary>
        /// The Start value from the previous Start or Function notification. It is null until the
        /// first one, so the first notification never counts as the end of a run.
        /// </summary>
        bool? PrevStart = null;

        /// <summary>
        /// A run counts as finished when Function is Insulation and Start goes from true (the
        /// stored PrevStart) to false. The handler then awaits the next status register value
        /// before checking Status and copying Insulation and Vinsul into Data.
        /// </summary>
        private async void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(Device.Start):
                case nameof(Device.Function):
                    // Re-queries the function register only when Start actually changed, not on
                    // every Function notification.
                    if (PrevStart != Device.Start) Device.FunctionRegister.QueryValue();
                    if (Device.Function == TEPI.FunctionType.Insulation &&
                        PrevStart == true &&
                        Device.Start == false)
                    {
                        await Device.StatusRegister.NextValue();

                        // With WrongCable set, the readings are not stored and Data keeps its
                        // previous values; with HV_Error set, the readings are stored and the
                        // error is still shown.
                        if (Device.Status?.HasFlag(TEPI.StatusFlag.WrongCable) == true)
                        {
                            MessageBox.Show(Lang["WrongCable"], Lang["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        else
                        {
                            Data.Resistance = Device.Insulation;
                            Data.Voltage = Device.Vinsul;

                            if (Device.Status?.HasFlag(TEPI.StatusFlag.HV_Error) == true)
                                MessageBox.Show(Lang["HV_Error"], Lang["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    // Updated only after the await, so PrevStart still holds true while the
                    // finished run is being stored.
                    PrevStart = Device.Start;

                    UpdateStatus();
                    UpdateIndication();
                    break;
                // Readings move the display only during a running insulation measurement; in any
                // other state the gauge already shows zero.
                case nameof(Device.HV):
                    if (Device?.Start == true && Device.Function == TEPI.FunctionType.Insulation)
                    {
                        UpdateIndication();
                    }
                    break;
                case nameof(Device.ConnectionOk):
                    UpdateStatus();
                    break;
            }
        }

        /// <summary>
        /// The gauge and the HV text box show the device reading only while an insulation run is in
        /// progress; otherwise the gauge sits at 0 and the box shows dashes. The set-point box
        /// always shows the slider value. The null checks cover calls that arrive while
        /// InitializeComponent is still creating controls, such as the slider's ValueChanged.
        /// </summary>
        private void UpdateIndication()
        {
            double? HV = Device?.HV;

            if (HV_Gauge != null)
            {
                if (HV != null && Device?.Start == true && Device?.Function == TEPI.FunctionType.Insulation)
                    HV_Gauge.Value = (double)HV;
                else
                    HV_Gauge.Value = 0.0;
                
                HV_Gauge.InvalidateVisual();
            }
            if (HV_Box != null)
            {
                // A NaN reading shows dashes. The "000" format pads and rounds, so 250.4 shows as
                // "250" and 12 as "012" before the volt unit.
                if (HV != null && !double.IsNaN((double)HV) && Device?.Start == true && Device?.Function == TEPI.FunctionType.Insulation)
                {
                    HV_Box.Content = string.Format(CultureInfo.InvariantCulture, "{0:000} {1}", HV, Lang["V"]);
                }
                else
                    HV_Box.Content = string.Format("---- {0}", Lang["V"]);
            }

            if (HVset_Box != null)
            {
                // "{0:0}" rounds to whole volts, so 299.6 shows as "300".
                HVset_Box.Content = string.Format(CultureInfo.InvariantCulture, "{0:0} {1}", (HVset_Slider != null) ? HVset_Slider.Value : 0, Lang["V"]);
            }
        }

        /// <summary>
        /// Chooses a scale by magnitude. Above 9.99e9 it shows "&gt;9.99" gigaohms; from 1e9 it
        /// shows two decimals in gigaohms (2.5e9 gives "2.50"); from 1e6 it shows three whole
        /// digits in megaohms (4.7e7 gives "047"); below that it shows "&lt;001" megaohms. Null or
        /// NaN shows dashes.
        /// </summary>
        private void UpdateResult()
        {
            if (Data?.Resistance == null || double.IsNaN((double)Data.Resistance))
            {
                ResistanceBox.Content = string.Format("--- {0}", Lang["Mohm"]);
            }
            else if (Data.Resistance > 9.99e9)
            {
                ResistanceBox.Content = ">9.99 " + Lang["Gohm"];
            }
            else if (Data.Resistance >= 1e9)
            {
                ResistanceBox.Content = string.Format(CultureInfo.InvariantCulture, "{0:0.00} {1}", Data.Resistance * 1e-9, Lang["Gohm"]);
            }
            else if (Data.Resistance >= 1e6)
            {
                ResistanceBox.Content = string.Format(CultureInfo.InvariantCulture, "{0:000} {1}", Data.Resistance * 1e-6, Lang["Mohm"]);
            }
            else
            {
                ResistanceBox.Content = string.Format("<001 {0}", Lang["Mohm"]);
            }
        }

        /// <summary>
        /// Sets the indicator, the label and the button states from the device state: none, bad
        /// connection, running insulation, running another function, or idle. In the bad-connection
        /// case the enabled states are left as they were.
        /// </summary>
        private void UpdateStatus()
        {
            if (Device == null)
            {
                StatusIndicator.Fill = DeviceNotConnectedBrush;
                StatusLabel.Content = Lang["NotConnected"];

                StartButton.IsEnabled = false;
                StopButton.IsEnabled = false;
                SettingsButton.IsEnabled = true;
                HVset_Slider.IsEnabled = true;
            }
            else if (!Device.ConnectionOk)
            {
                StatusIndicator.Fill = DeviceNotConnectedBrush;
                StatusLabel.Content = Lang["BadConnection"];

            }
            else if (Device.Start == true)
            {
                if (Device.Function == TEPI.FunctionType.Insulation)
                {
                    StatusIndicator.Fill = DeviceBusyBrush;
                    StatusLabel.Content = Lang["Inprogress"];

                    StartButton.IsEnabled = false;
                    StopButton.IsEnabled = true;
                    SettingsButton.IsEnabled = false;
                    HVset_Slider.IsEnabled = false;
                }
                else
                {
                    StatusIndicator.Fill = DeviceBusyBrush;
                    StatusLabel.Content = Lang["NotReady"];

                    StartButton.IsEnabled = false;
                    StopButton.IsEnabled = true;
                    SettingsButton.IsEnabled = true;
                    HVset_Slider.IsEnabled = true;
                }
            }
            else
            {
                StatusIndicator.Fill = DeviceReadyBrush;
                StatusLabel.Content = Lang["Ready"];

                StartButton.IsEnabled = true;
                StopButton.IsEnabled = false;
                SettingsButton.IsEnabled = true;
                HVset_Slider.IsEnabled = true;
            }

            // The result buttons are locked during an insulation run. At other times Success and
            // Failure need a real resistance value, while clearing is always allowed.
            if (Device?.Start == true && Device.Function == TEPI.FunctionType.Insulation)
            {
                SuccessButton.IsEnabled = false;
                FailureButton.IsEnabled = false;
                NoResultButton.IsEnabled = false;
            }
            else
            {
                if (Data?.Resistance != null && !double.IsNaN((double)Data.Resistance))
                {
                    SuccessButton.IsEnabled = true;
                    FailureButton.IsEnabled = true;
                }
                else
                {
                    SuccessButton.IsEnabled = false;
                    FailureButton.IsEnabled = false;
                }

                NoResultButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Reached only with a device present, since StartButton is disabled while Device is null.
        /// Function and the slider voltage are written before Start, so Start is the last value
        /// set, and the slider's double is narrowed to float for Vinsul.
        /// </summary>
        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            Device.AutoSend = true;
            Device.Function = TEPI.FunctionType.Insulation;
            Device.Vinsul = (float)HVset_Slider.Value;
            Device.Start = true;
        }

        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            Device.Start = false;
        }

        private void HVset_Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateIndication();
        }

        /// <summary>
        /// Refreshes every localized string, then redraws the values, because they contain
        /// localized unit names.
        /// </summary>
        private void LanguageUpdated()
        {
            Title = Lang["Megatester"];
            TitleLabel.Content = Lang["InsulationTestTitle"];
            ResistanceLabel.Content = Lang["InsulationResistanceLabel"];
            HV_Label.Content = Lang["HV_Label"];
            HVset_Label.Content = Lang["HVset_Label"];
            HVset_Slider.ToolTip = "[+] " + Lang["More"] + " [-] " + Lang["Less"] + " [End] " + Lang["Maximize"] + " [Home] " + Lang["Minimize"];
            StartButton.ToolTip = "[   ] " + Lang["Start"];
            StopButton.ToolTip = "[   ] " + Lang["Stop"];
            SettingsButton.ToolTip = "[`] " + Lang["Setup"];

            SuccessButton.Content = Lang["SuccessResult"];
            FailureButton.Content = Lang["FailureResult"];
            NoResultButton.Content = Lang["ClearResult"];
            NotesButton.Content = Lang["Notes"] + " >";

            UpdateResult();
            UpdateIndication();
            UpdateStatus();
        }

        /// <summary>
        /// Keys are ignored while a text box such as the notes has focus, so typing reaches the
        /// text. With no modifier held, Space starts a run if that is possible and otherwise stops
        /// it. Oem3 (the backtick key on a US layout) opens settings, and plus, minus, End and Home
        /// move the slider. Each key acts only when its control is enabled.
        /// </summary>
        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.OriginalSource is TextBox)
                return;

            if (e.KeyboardDevice.Modifiers == System.Windows.Input.ModifierKeys.None)
            {
                switch (e.Key)
                {
                    case System.Windows.Input.Key.Space:
                        if (StartButton.IsEnabled)
                        {
                            StartButton_Click(StartButton, new RoutedEventArgs());
                            e.Handled = true;
                        }
                        else if (StopButton.IsEnabled)
                        {
                            StopButton_Click(StopButton, new RoutedEventArgs());
                            e.Handled = true;
                        }
                        break;
                    case System.Windows.Input.Key.Oem3:
                        if (SettingsButton.IsEnabled)
                        {
                            SettingsButton_Click(SettingsButton, new RoutedEventArgs());
                            e.Handled = true;
                        }
                        break;
                    case System.Windows.Input.Key.OemPlus:
                        if (HVset_Slider.IsEnabled)
                        {
                            HVset_Slider.Value = Megatester.Common.M.IncRound(HVset_Slider.Value, HVset_Slider.SmallChange);
                            e.Handled = true;
                        }
                        break;
                    case System.Windows.Input.Key.OemMinus:
                        if (HVset_Slider.IsEnabled)
                        {
                            HVset_Slider.Value = Megatester.Common.M.DecRound(HVset_Slider.Value, HVset_Slider.SmallChange);
                            e.Handled = true;
                        }
                        break;
                    case System.Windows.Input.Key.End:
                        if (HVset_Slider.IsEnabled)
                        {
                            HVset_Slider.Value = InsulationSettings.MaxHighVoltage;
                            e.Handled = true;
                        }
                        break;
                    case System.Windows.Input.Key.Home:
                        if (HVset_Slider.IsEnabled)
                        {
                            HVset_Slider.Value = InsulationSettings.MinHighVoltage;
                            e.Handled = true;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Only the sign of Delta is used; a zero delta does nothing.
        /// </summary>
        private void HVset_Slider_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (e.Delta > 0)
            {
                HVset_Slider.Value = Megatester.Common.M.IncRound(HVset_Slider.Value, HVset_Slider.SmallChange);
            }
            else if (e.Delta < 0)
            {
                HVset_Slider.Value = Megatester.Common.M.DecRound(HVset_Slider.Value, HVset_Slider.SmallChange);
            }
        }

        /// <summary>
        /// The slider's Minimum and Maximum coerce the stored voltage into the slider's range.
        /// </summary>
        public void SettingsUpdated()
        {
            HVset_Slider.Value = Settings.HighVoltage;
        }

        /// <summary>
        /// The settings window is given the current Settings. On confirm, its Data replaces them; a
        /// failed save is ignored, and the new voltage still goes to the slider.
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            InsulationSettingsWindow window = new InsulationSettingsWindow(Settings);
            window.Owner = this;

            if (window.ShowDialog() == true)
            {
                Settings = window.Data;

                try
                {
                    Settings.Save();
                }
                catch
                {
                }

                SettingsUpdated();
            }
        }

        /// <summary>
        /// A relative path, so it is resolved against the process's current directory.
        /// </summary>
        const string NotesFileName = "Insulation.Notes.txt";

        /// <summary>
        /// Pins NotesBox.Height to its laid-out height, which is why this runs after the window has
        /// loaded. If the file cannot be read, the box keeps its text and InitialNotes stays empty.
        /// </summary>
        private void InitNotes(bool show = false)
        {
            NotesBox.Height = NotesBox.ActualHeight;
            NotesButton.IsChecked = show;
            NotesPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;

            StreamReader sr = null;
            try
            {
                sr = new StreamReader(NotesFileName);
                InitialNotes = sr.ReadToEnd();

                NotesBox.Text = InitialNotes;
            }
            catch
            {
            }
            finally
            {
                if (sr != null)
                    sr.Close();
            }
        }

        /// <summary>
        /// The text read from the notes file; SaveNotes compares the box against it so that
        /// unchanged notes are not written.
        /// </summary>
        string InitialNotes = "";

        private void NotesButton_Click(object sender, RoutedEventArgs e)
        {
            NotesShown = (bool)NotesButton.IsChecked;
            NotesPanel.Visibility = NotesButton.IsChecked.Value ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Runs on Unloaded. It overwrites the file with the whole box only when the text differs
        /// from what was loaded, and it shows any write error in a message box.
        /// </summary>
        private void SaveNotes()
        {
            if (NotesBox.Text != InitialNotes)
            {
                StreamWriter sw = null;
                try
                {
                    sw = new StreamWriter(NotesFileName);
                    sw.Write(NotesBox.Text);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, Lang["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    if (sw != null)
                        sw.Close();
                }
            }
        }
    }
}
