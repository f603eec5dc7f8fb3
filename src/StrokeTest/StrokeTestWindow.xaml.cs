/*
 * Runs a stroke test dialog. A MeterProcess fills Data.StrokeData with Stroke rows of voltage and
 * elongation, and a TEPI device takes the set voltage and reports HV readings. The constructor
 * hands one StrokeData collection to the GraphBox plot and to the process, and the DataBox grid
 * shows the same rows. Process state changes switch the device on or off, and device notifications
 * feed voltage back into the process and stop it when the device stops. UpdateStatus recomputes
 * the status lamp and every button's enabled state from both. The dialog closes through the result
 * buttons with DialogResult true, leaving Data marked or set to null, and UpdateDevice must attach
 * a device before Start or Manual can be enabled.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using Megatester.Common;
using Microsoft.Win32;
using PrileVel.Devices;
using M = Megatester.Common.M;

namespace Megatester.StrokeTest
{
    public partial class StrokeTestWindow : Window
    {
        /// <summary>
        /// Localized string lookup; when it raises PropertyChanged, LanguageUpdated re-reads every
        /// text, tooltip and unit shown in the window.
        /// </summary>
        private Lang Lang = Lang.Get();
        /// <summary>
        /// Second series drawn by GraphBox next to the measured data; filled from a file by
        /// CompareButton and emptied when that toggle is unchecked.
        /// </summary>
        public ObservableCollection<Stroke> CompareData { get; set; } = new ObservableCollection<Stroke>();
        public string InjectorNumber { get; set; }
        /// <summary>
        /// Result handed back to the caller; NoResultButton sets it to null to mean the result was
        /// cleared, so code reading it after the dialog must allow null.
        /// </summary>
        public StrokeTestResult Data { get; set; }
        /// <summary>
        /// Loaded in the constructor and replaced by the settings dialog's Data; SettingsUpdated
        /// copies it into the graph, process and slider.
        /// </summary>
        private StrokeSettings Settings = new StrokeSettings();
        private MeterProcess Process = new MeterProcess();
        /// <summary>
        /// Null until UpdateDevice is called; while null, UpdateButtonsState keeps Manual and Start
        /// disabled.
        /// </summary>
        private TEPI Device;

        /// <summary>
        /// Status lamp colours, read once from application resources when the window object is
        /// created.
        /// </summary>
        private Brush DeviceNotConnectedBrush = (Brush)Application.Current.Resources["DeviceNotConnectedBrush"];
        private Brush DeviceReadyBrush = (Brush)Application.Current.Resources["DeviceReadyBrush"];
        private Brush DeviceBusyBrush = (Brush)Application.Current.Resources["DeviceBusyBrush"];

        /// <summary>
        /// Last seen Device.Start, null before the first notification; Device_PropertyChanged
        /// compares against it to spot the true-to-false edge when the device stops.
        /// </summary>
        private bool? PrevStart;

        public StrokeTestWindow(StrokeTestResult data = null)
        {
            InitializeComponent();

            Data = new StrokeTestResult(data);
            // Bindings in the XAML resolve against this window's public properties such as Data,
            // CompareData and InjectorNumber.
            DataContext = this;

            // A failed load is ignored, so a new StrokeSettings keeps its defaults;
            // SettingsUpdated then applies whichever values Settings holds.
            try { Settings.Load(); }
            catch { /* ignore */ }
            SettingsUpdated();

            // The graph, and below the process, get the same collection instance as
            // Data.StrokeData, which is why LoadData fills a collection in place instead of
            // replacing it.
            GraphBox.StrokeData = Data.StrokeData;
            GraphBox.CompareData = CompareData;

            CompareData.CollectionChanged += (sender, e) => { GraphBox.InvalidateVisual(); };
            // A cell edit changes a value inside a Stroke without changing the collection, so it
            // needs its own redraw trigger.
            DataBox.CellEditEnding += (sender, e) => { GraphBox.InvalidateVisual(); };
            DataBox.KeyDown += DataBox_KeyDown;

            Process.StrokeData = Data.StrokeData;
            Process.StateChangedEvent += Process_StateChangedEvent;
            Process.PropertyChanged += Process_PropertyChanged;

            // Lang and StrokeData handlers are attached on Loaded and removed on Unloaded, so they
            // only run while the window is in the visual tree.
            Loaded += (sender, e) =>
            {
                LanguageUpdated();
                Lang.PropertyChanged += Lang_PropertyChanged;
                Data.StrokeData.CollectionChanged += StrokeData_CollectionChanged;
            };

            Unloaded += (sender, e) =>
            {
                Lang.PropertyChanged -= Lang_PropertyChanged;
                // Data can already be null here after NoResultButton cleared the result.
                if (Data != null) Data.StrokeData.CollectionChanged -= StrokeData_CollectionChanged;
            };
        }

        private void Lang_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            LanguageUpdated();
        }

        /// <summary>
        /// Outside a running sweep, every change refreshes the status so Reset and the result
        /// buttons follow the row count. During a run, the grid is scrolled to the new-item
        /// placeholder at the bottom so the latest rows stay visible.
        /// </summary>
        private void StrokeData_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            GraphBox.InvalidateVisual();
            if (Process.State != MeterProcess.StateEnum.Running)
            {
                UpdateStatus();
            }

            if (Process.State == MeterProcess.StateEnum.Running)
            {
                DataBox.ScrollIntoView(CollectionView.NewItemPlaceholder);
            }
        }

        private void DataBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Inserts a blank Stroke before the selected row. SelectedIndex can equal Count when
            // the placeholder row is selected, and Insert at Count appends, hence the <= bound.
            if (e.Key == Key.Insert && DataBox.SelectedIndex >= 0 && DataBox.SelectedIndex <= Data.StrokeData.Count)
            {
                Data.StrokeData.Insert(DataBox.SelectedIndex, new Stroke());
            }
        }

        private void SuccessButton_Click(object sender, RoutedEventArgs e)
        {
            // Marks the result, then DialogResult true closes the modal dialog; FailureButton does
            // the same with false.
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
            // After confirmation the caller gets DialogResult true together with a null Data.
            if (MessageBox.Show(Lang["Clear result?"], Lang["Warning"], MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Data = null;
                DialogResult = true;
            }
        }

        /// <summary>
        /// Writes one line per Stroke: voltage with no decimals right-aligned in 3 characters, a
        /// space, then elongation with one decimal right-aligned in 4, in invariant culture. For
        /// example, 80 and 5.2 give " 80  5.2", and a voltage of 120.6 is written as 121. A missing
        /// value is written as two single quotes.
        /// </summary>
        private static void SaveData(string filename, ObservableCollection<Stroke> data)
        {
            StreamWriter stream = null;
            try
            {
                stream = new StreamWriter(filename);
                foreach (Stroke st in data)
                {
                    stream.WriteLine("{0,3} {1,4}",
                        (st.Voltage.HasValue ? st.Voltage.Value.ToString("f0", CultureInfo.InvariantCulture) : "''"),
                        (st.Elongation.HasValue ? st.Elongation.Value.ToString("f1", CultureInfo.InvariantCulture) : "''"));
                }
            }
            finally
            {
                // Closes the file even when a write throws; the exception still reaches
                // WriteButton_Click, which shows the error.
                stream?.Close();
            }
        }

        /// <summary>
        /// Reverses SaveData. The target is cleared first, and each line is split on spaces with
        /// empty entries dropped, so the alignment padding vanishes: " 80  5.2" gives ["80",
        /// "5.2"]. Blank lines are skipped, "''" becomes null, and a parse error throws to the
        /// caller. Rows read before the failing line stay in the collection.
        /// </summary>
        private static void LoadData(string filename, ObservableCollection<Stroke> data)
        {
            StreamReader stream = null;
            try
            {
                stream = new StreamReader(filename);
                // Clearing and refilling in place keeps the instance the graph and the process
                // already hold.
                data.Clear();
                while (!stream.EndOfStream)
                {
                    string[] row = stream.ReadLine().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (row.Length > 0)
                    {
                        Stroke st = new Stroke();
                        if (row[0] == "''") st.Voltage = null; else st.Voltage = double.Parse(row[0], CultureInfo.InvariantCulture);
                        if (row[1] == "''") st.Elongation = null; else st.Elongation = double.Parse(row[1], CultureInfo.InvariantCulture);
                        data.Add(st);
                    }
                }
            }
            finally
            {
                stream?.Close();
            }
        }

        private void WriteButton_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog()
            {
                Filter = Lang["DatFiles"] + " (*.dat)|*.dat|" + Lang["AllFiles"] + " (*.*)|*.*"
            };
            if (dialog.ShowDialog() == true)
            {
                // Any I/O or format error is reported with the chosen file name instead of
                // propagating.
                try { SaveData(dialog.FileName, Data.StrokeData); }
                catch { MessageBox.Show(string.Format(Lang["Can't write file"], dialog.FileName), Lang["Error"], MessageBoxButton.OK, MessageBoxImage.Error); }
            }
        }

        private void ReadButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Filter = Lang["DatFiles"] + " (*.dat)|*.dat|" + Lang["AllFiles"] + " (*.*)|*.*"
            };
            if (dialog.ShowDialog() == true)
            {
                try { LoadData(dialog.FileName, Data.StrokeData); }
                catch { MessageBox.Show(string.Format(Lang["Can't read file"], dialog.FileName), Lang["Error"], MessageBoxButton.OK, MessageBoxImage.Error); }
            }
        }

        /// <summary>
        /// CompareButton is a toggle whose IsChecked has already changed when this runs. When
        /// checked, a cancelled dialog or a failed read unchecks it again, so the toggle always
        /// matches whether comparison data is loaded. When unchecked, the comparison series is
        /// emptied.
        /// </summary>
        private void CompareButton_Click(object sender, RoutedEventArgs e)
        {
            if (CompareButton.IsChecked == true)
            {
                OpenFileDialog dialog = new OpenFileDialog()
                {
                    Filter = Lang["DatFiles"] + " (*.dat)|*.dat|" + Lang["AllFiles"] + " (*.*)|*.*"
                };
                if (dialog.ShowDialog() == true)
                {
                    try { LoadData(dialog.FileName, CompareData); }
                    catch
                    {
                        MessageBox.Show(string.Format(Lang["Can't read file"], dialog.FileName), Lang["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
                        CompareButton.IsChecked = false;
                    }
                }
                else CompareButton.IsChecked = false;
            }
            else
            {
                CompareData.Clear();
            }
        }

        private async void ManualButton_Click(object sender, RoutedEventArgs e)
        {
            // Both branches set the slider to 0, which the slider coerces up to its Minimum
            // (Settings.FromVoltage) when that is above zero. If the value changes,
            // VoltageSlider_ValueChanged passes it to the process.
            if (ManualButton.IsChecked == true)
            {
                VoltageSlider.Value = 0;
                Process.StartManual();
            }
            else
            {
                VoltageSlider.Value = 0;
                await Process.StopManual();
            }
        }

        private void VoltageSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Every slider change, from dragging, the wheel or the bracket keys, reaches the
            // process here.
            Process.SetVoltage(e.NewValue);
        }

        private void MeasureButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Measure();
            // Keeps the row just measured in view.
            DataBox.ScrollIntoView(CollectionView.NewItemPlaceholder);
        }

        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            // One button cycles the sweep: Stopped starts it, Running pauses, Paused continues.
            // UpdateButtonsState disables the button in Manual, so that state has no case.
            switch (Process.State)
            {
                case MeterProcess.StateEnum.Stopped: Process.Start(); break;
                case MeterProcess.StateEnum.Running: Process.Pause(); break;
                case MeterProcess.StateEnum.Paused: Process.Continue(); break;
            }
        }

        private async void StopButton_Click(object sender, RoutedEventArgs e)
        {
            await Process.Stop();
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(Lang["Clear data?"], Lang["Warning"], MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The resulting CollectionChanged refreshes the status, which disables Reset and
                // the pass/fail buttons once no rows are left.
                Data.StrokeData.Clear();
            }
        }

        /// <summary>
        /// Turns process states into device commands. Stopped turns the device off and shows any
        /// process error. Running and Manual enable auto-send, select the Stroke function, then
        /// start. Paused leaves the device as it is.
        /// </summary>
        private void Process_StateChangedEvent(MeterProcess sender, MeterProcess.StateEnum state)
        {
            switch (state)
            {
                case MeterProcess.StateEnum.Stopped:
                    Device.Start = false;
                    if (Process.Error != null)
                    {
                        MessageBox.Show(Process.Error, Lang["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    break;

                case MeterProcess.StateEnum.Running:
                case MeterProcess.StateEnum.Manual:
                    Device.AutoSend = true;
                    Device.Function = TEPI.FunctionType.Stroke;
                    Device.Start = true;
                    break;
            }
            UpdateStatus();
        }

        /// <summary>
        /// Only a stopped process allows settings and file actions, and Manual and Start also need
        /// a device. ManualButton.IsChecked is copied from the state, so a stop from elsewhere
        /// unchecks it. The slider panel is visible only in Manual, which also gates the slider
        /// keys in Window_KeyDown.
        /// </summary>
        private void UpdateButtonsState()
        {
            SettingsButton.IsEnabled = Process.State == MeterProcess.StateEnum.Stopped;

            ManualButton.IsEnabled = Device != null && (Process.State == MeterProcess.StateEnum.Stopped || Process.State == MeterProcess.StateEnum.Manual);
            ManualButton.IsChecked = (Process.State == MeterProcess.StateEnum.Manual);
            MeasureButton.IsEnabled = Process.State == MeterProcess.StateEnum.Manual;
            VoltageSliderPanel.Visibility = Process.State == MeterProcess.StateEnum.Manual ? Visibility.Visible : Visibility.Collapsed;

            StartButton.IsEnabled = Device != null && (Process.State == MeterProcess.StateEnum.Stopped || Process.State == MeterProcess.StateEnum.Running || Process.State == MeterProcess.StateEnum.Paused);
            StopButton.IsEnabled = Process.State == MeterProcess.StateEnum.Running || Process.State == MeterProcess.StateEnum.Paused;

            ReadButton.IsEnabled = Process.State == MeterProcess.StateEnum.Stopped;
            WriteButton.IsEnabled = Process.State == MeterProcess.StateEnum.Stopped;
            // With Data null the lifted comparison null > 0 is false, so Reset stays disabled
            // after the result is cleared.
            ResetButton.IsEnabled = Process.State == MeterProcess.StateEnum.Stopped && Data?.StrokeData.Count > 0;
        }

        /// <summary>
        /// Swaps the attached device; passing the current one does nothing. The old device is
        /// switched off, unsubscribed, and any manual or running sweep is stopped first. Device
        /// still points to the old device until those awaits finish. Because the method is async
        /// void, callers cannot wait for the swap.
        /// </summary>
        public async void UpdateDevice(TEPI device)
        {
            if (Device != device)
            {
                if (Device != null)
                {
                    Device.Start = false;
                    Device.AutoSend = false;
                    Device.Heartbeat = false;
                    Device.PropertyChanged -= Device_PropertyChanged;

                    if (Process.State == MeterProcess.StateEnum.Manual)
                    {
                        VoltageSlider.Value = 0;
                        await Process.StopManual();
                    }
                    else if (Process.State == MeterProcess.StateEnum.Running || Process.State == MeterProcess.StateEnum.Paused)
                    {
                        await Process.Stop();
                    }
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
            }
        }

        /// <summary>
        /// A new set voltage is sent to the device as a float Vstroke when one is attached, and
        /// both set voltage and meter value refresh the indicators.
        /// </summary>
        private void Process_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(Process.VoltageSet):
                    if (Device != null)
                    {
                        Device.Vstroke = (float)Process.VoltageSet;
                    }
                    UpdateIndication();
                    break;

                case nameof(Process.MeterValue):
                    UpdateIndication();
                    break;
            }
        }

        /// <summary>
        /// HV readings update the process voltage only while the device is started in the Stroke
        /// function. A Start or Function change queries the function register again when Start
        /// differs from PrevStart.
        /// </summary>
        private async void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(Device.HV):
                    if (Device.Start == true && Device.Function == TEPI.FunctionType.Stroke)
                    {
                        Process.CurrentVoltage = Device.HV.Value;
                        UpdateIndication();
                    }
                    break;

                case nameof(Device.Start):
                case nameof(Device.Function):
                    if (PrevStart != Device.Start)
                    {
                        Device.FunctionRegister.QueryValue();
                    }
                    if (Device.Function == TEPI.FunctionType.Stroke)
                    {
                        // A true-to-false edge means the device stopped. The next status value is
                        // awaited, any sweep is stopped, then a wrong cable is reported before,
                        // and instead of, an HV error.
                        if (PrevStart == true && Device.Start == false)
                        {
                            await Device.StatusRegister.NextValue();
                            if (Process.State == MeterProcess.StateEnum.Manual)
                            {
                                await Process.StopManual();
                            }
                            else if (Process.State == MeterProcess.StateEnum.Running || Process.State == MeterProcess.StateEnum.Paused)
                            {
                                await Process.Stop();
                            }
                            if (Device.Status?.HasFlag(TEPI.StatusFlag.WrongCable) == true)
                            {
                                MessageBox.Show(Lang["WrongCable"], Lang["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                            else if (Device.Status.HasValue)
                            {
                                if (Device.Status.Value.HasFlag(TEPI.StatusFlag.HV_Error))
                                {
                                    MessageBox.Show(Lang["HV_Error"], Lang["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
                                }
                            }
                        }
                    }
                    // Recorded after the edge check so the next notification compares against this
                    // one.
                    PrevStart = Device.Start;
                    UpdateStatus();
                    break;

                case nameof(Device.ConnectionOk):
                    UpdateStatus();
                    break;
            }
        }

        /// <summary>
        /// NaN values show dashes. Numbers use invariant culture with zero padding: a voltage of 85
        /// shows "085" and an elongation of 7.4 shows "07.4", each followed by the localized unit.
        /// </summary>
        private void UpdateIndication()
        {
            if (double.IsNaN(Process.CurrentVoltage))
                VoltageIndicator.Content = string.Format("---- {0}", Lang["V"]);
            else
                VoltageIndicator.Content = string.Format(CultureInfo.InvariantCulture, "{0:000} {1}", Process.CurrentVoltage, Lang["V"]);

            if (double.IsNaN(Process.MeterValue))
                ElongationIndicator.Content = string.Format("--.- {0}", Lang["um"]);
            else
                ElongationIndicator.Content = string.Format(CultureInfo.InvariantCulture, "{0:00.0} {1}", Process.MeterValue, Lang["um"]);

            if (double.IsNaN(Process.VoltageSet))
                Vset_Box.Content = string.Format(CultureInfo.InvariantCulture, "---- {0}", Lang["V"]);
            else
                Vset_Box.Content = string.Format(CultureInfo.InvariantCulture, "{0:000} {1}", Process.VoltageSet, Lang["V"]);
        }

        /// <summary>
        /// The lamp and label follow this priority: no device, bad connection, started in Stroke
        /// (in progress), started in another function (not ready), otherwise ready.
        /// </summary>
        private void UpdateStatus()
        {
            if (Device == null)
            {
                StatusIndicator.Fill = DeviceNotConnectedBrush;
                StatusLabel.Content = Lang["NotConnected"];
            }
            else if (!Device.ConnectionOk)
            {
                StatusIndicator.Fill = DeviceNotConnectedBrush;
                StatusLabel.Content = Lang["BadConnection"];
            }
            else if (Device.Start == true)
            {
                if (Device.Function == TEPI.FunctionType.Stroke)
                {
                    StatusIndicator.Fill = DeviceBusyBrush;
                    StatusLabel.Content = Lang["Inprogress"];
                }
                else
                {
                    StatusIndicator.Fill = DeviceBusyBrush;
                    StatusLabel.Content = Lang["NotReady"];
                }
            }
            else
            {
                StatusIndicator.Fill = DeviceReadyBrush;
                StatusLabel.Content = Lang["Ready"];
            }

            // While a stroke is in progress, all three result buttons are off. Otherwise Success
            // and Failure need at least one row, and clearing is always allowed.
            if (Device?.Start == true && Device?.Function == TEPI.FunctionType.Stroke)
            {
                SuccessButton.IsEnabled = false;
                FailureButton.IsEnabled = false;
                NoResultButton.IsEnabled = false;
            }
            else
            {
                if (Data?.StrokeData.Count > 0)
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

            // Every status refresh also refreshes the button states.
            UpdateButtonsState();
        }

        private void LanguageUpdated()
        {
            Title = Lang["Megatester"];
            TitleLabel.Content = Lang["StrokeTestTitle"];
            // Tooltip prefixes name the keys handled in Window_KeyDown; the blank brackets stand
            // for Space.
            StartButton.ToolTip = "[   ] " + Lang["Start/Pause/Continue"];
            StopButton.ToolTip = "[S] " + Lang["Stop"];
            SettingsButton.ToolTip = "[`] " + Lang["Setup"];
            ManualButton.ToolTip = "[V] " + Lang["ManualMode"];
            MeasureButton.ToolTip = "[M] " + Lang["Measure"];
            CompareButton.ToolTip = "[=] " + Lang["Compare"];
            ResetButton.ToolTip = "[X] " + Lang["ClearData"];
            WriteButton.ToolTip = "[W] " + Lang["Write"];
            ReadButton.ToolTip = "[R] " + Lang["Read"];
            VoltageSlider.ToolTip = "[]] " + Lang["More"] + " [[] " + Lang["Less"] + " ['] " + Lang["Maximize"] + " [;] " + Lang["Minimize"];
            DataBox.Columns[0].Header = string.Format("{0}, {1}", Lang["Voltage"], Lang["V"]);
            DataBox.Columns[1].Header = string.Format("{0}, {1}", Lang["Stroke"], Lang["um"]);
            // Setting Auto when the width is already Auto changes nothing, so passing through 0
            // first makes the grid size the columns again for the new header text.
            DataBox.Columns[0].Width = 0;
            DataBox.Columns[1].Width = 0;
            DataBox.Columns[0].Width = DataGridLength.Auto;
            DataBox.Columns[1].Width = DataGridLength.Auto;
            GraphBox.VoltageUnit = Lang["V"];
            GraphBox.ElongationUnit = Lang["um"];
            GraphBox.InvalidateVisual();
            SuccessButton.Content = Lang["SuccessResult"];
            FailureButton.Content = Lang["FailureResult"];
            NoResultButton.Content = Lang["ClearResult"];
            UpdateStatus();
            UpdateIndication();
        }

        /// <summary>
        /// Enabled only while stopped. The dialog edits a copy of the current Settings; on OK its
        /// Data replaces them, is saved with errors ignored, and is applied.
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            StrokeSettingsWindow settingsWindow = new StrokeSettingsWindow(Settings) { Owner = this };
            if (settingsWindow.ShowDialog() == true)
            {
                Settings = settingsWindow.Data;
                try { Settings.Save(); }
                catch { /* ignore */ }
                SettingsUpdated();
            }
        }

        /// <summary>
        /// Applies the view ranges to the graph, the meter and sweep parameters to the process, and
        /// the sweep range to the slider.
        /// </summary>
        public void SettingsUpdated()
        {
            GraphBox.MinVoltage = Settings.ViewFromVoltage;
            GraphBox.MaxVoltage = Settings.ViewToVoltage;
            GraphBox.MinElongation = Settings.ViewFromElongation;
            GraphBox.MaxElongation = Settings.ViewToElongation;
            GraphBox.InvalidateVisual();

            Process.MeterDevice = Settings.MeterDevice;
            Process.MeterPort = Settings.MeterPort;
            Process.FromVoltage = Settings.FromVoltage;
            Process.ToVoltage = Settings.ToVoltage;
            Process.VoltageStep = Settings.VoltageStep;
            Process.StepTime = Settings.StepTime;

            // Changing the range coerces the slider's current value into it, which can raise
            // ValueChanged and send a new voltage to the process.
            VoltageSlider.Minimum = Settings.FromVoltage;
            VoltageSlider.Maximum = Settings.ToVoltage;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Typing in a text box, such as a grid cell editor, must not trigger shortcuts.
            if (e.OriginalSource is TextBox) return;

            // Shortcuts work only without modifiers, and each one runs only when its button is
            // enabled, so the keys follow the same rules as the mouse. Toggle buttons have
            // IsChecked flipped first, because calling the Click handler directly does not toggle
            // them.
            if (e.KeyboardDevice.Modifiers == ModifierKeys.None)
            {
                switch (e.Key)
                {
                    case Key.M:
                        if (MeasureButton.IsEnabled) { MeasureButton_Click(MeasureButton, new RoutedEventArgs()); e.Handled = true; }
                        break;

                    case Key.V:
                        if (ManualButton.IsEnabled) { ManualButton.IsChecked = !ManualButton.IsChecked; ManualButton_Click(ManualButton, new RoutedEventArgs()); e.Handled = true; }
                        break;

                    case Key.Space:
                        if (StartButton.IsEnabled) { StartButton_Click(StartButton, new RoutedEventArgs()); e.Handled = true; }
                        break;

                    case Key.S:
                        if (StopButton.IsEnabled) { StopButton_Click(StopButton, new RoutedEventArgs()); e.Handled = true; }
                        break;

                    case Key.X:
                        if (ResetButton.IsEnabled) { ResetButton_Click(ResetButton, new RoutedEventArgs()); e.Handled = true; }
                        break;

                    case Key.W:
                        if (WriteButton.IsEnabled) { WriteButton_Click(WriteButton, new RoutedEventArgs()); e.Handled = true; }
                        break;

                    case Key.R:
                        if (ReadButton.IsEnabled) { ReadButton_Click(ReadButton, new RoutedEventArgs()); e.Handled = true; }
                        break;

                    case Key.OemPlus:
                        if (CompareButton.IsEnabled) { CompareButton.IsChecked = !CompareButton.IsChecked; CompareButton_Click(CompareButton, new RoutedEventArgs()); e.Handled = true; }
                        break;

                    // On a US layout, Oem3 is the backquote, Oem6 and Oem4 the right and left
                    // brackets, Oem7 the apostrophe and Oem1 the semicolon, matching the tooltips.
                    case Key.Oem3:
                        if (SettingsButton.IsEnabled) { SettingsButton_Click(SettingsButton, new RoutedEventArgs()); e.Handled = true; }
                        break;

                    case Key.Oem6:
                        if (VoltageSliderPanel.Visibility == Visibility.Visible)
                        {
                            // The bracket keys step the slider by SmallChange through Common.M,
                            // while the apostrophe and semicolon jump to ToVoltage and
                            // FromVoltage. All four work only while the manual slider panel is
                            // visible.
                            VoltageSlider.Value = Common.M.IncRound(VoltageSlider.Value, VoltageSlider.SmallChange); e.Handled = true;
                        }
                        break;

                    case Key.Oem4:
                        if (VoltageSliderPanel.Visibility == Visibility.Visible)
                        {
                            VoltageSlider.Value = Common.M.DecRound(VoltageSlider.Value, VoltageSlider.SmallChange); e.Handled = true;
                        }
                        break;

                    case Key.Oem7:
                        if (VoltageSliderPanel.Visibility == Visibility.Visible)
                        {
                            VoltageSlider.Value = Settings.ToVoltage; e.Handled = true;
                        }
                        break;

                    case Key.Oem1:
                        if (VoltageSliderPanel.Visibility == Visibility.Visible)
                        {
                            VoltageSlider.Value = Settings.FromVoltage; e.Handled = true;
                        }
                        break;
                }
            }
        }

        private void VoltageSlider_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Only the wheel direction counts: each event moves one SmallChange step whatever its
            // size, and a zero delta does nothing.
            if (e.Delta > 0)
            {
                VoltageSlider.Value = M.IncRound(VoltageSlider.Value, VoltageSlider.SmallChange);
            }
            else if (e.Delta < 0)
            {
                VoltageSlider.Value = M.DecRound(VoltageSlider.Value, VoltageSlider.SmallChange);
            }
        }
    }
}
