/*
 * Runs an RC measurement on a TEPI device and records the resistance and capacitance it reports as
 * a result that the user can accept, reject or clear. The owner supplies the device through
 * UpdateDevice. Device notifications then drive the status, live voltage and progress display, and
 * the end of an RC run copies the readings into Data. Changes to Data or to the language redraw
 * the labels. A notes text file is loaded when the window loads and written back on unload if its
 * text changed.
 */
using PrileVel;
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using PrileVel.Devices;

namespace Megatester.RC_Test {
  public partial class RC_TestWindow : Window {
    public string InjectorNumber { get; set; }
    /// <summary>
    /// The caller sets this before load to choose whether the notes panel starts open, and the
    /// toggle updates it so the caller can read it back.
    /// </summary>
    public bool NotesShown;

    private TEPI Device;
    /// <summary>
    /// Holds the Start value seen at the last Start or Function notification, used to detect a run
    /// ending. It starts as null, so the first notification with a known Start counts as a change.
    /// </summary>
    private bool? PrevStart = null;

    private const string NotesFileName = "RC.Notes.txt";

    private Lang Lang = Lang.Get();
    private Brush DeviceNotConnectedBrush = (Brush)Application.Current.Resources["DeviceNotConnectedBrush"];
    private Brush DeviceReadyBrush        = (Brush)Application.Current.Resources["DeviceReadyBrush"];
    private Brush DeviceBusyBrush         = (Brush)Application.Current.Resources["DeviceBusyBrush"];

    public RC_TestResult Data { get; set; }

    public RC_TestWindow(RC_TestResult data = null) {
      InitializeComponent();

      Data = new RC_TestResult(data);
      DataContext = this;

      Loaded += (sender, e) => {
        LanguageUpdated();
        Lang.PropertyChanged += Lang_PropertyChanged;

        Data.PropertyChanged += Data_PropertyChanged;

        InitNotes(NotesShown);
      };

      Unloaded += (sender, e) => {
        Lang.PropertyChanged -= Lang_PropertyChanged;

        // Data is null after a cleared result, so this unsubscribe is guarded.
        if (Data != null) {
          Data.PropertyChanged -= Data_PropertyChanged;
        }

        SaveNotes();
      };
    }

    private void Lang_PropertyChanged(object sender, PropertyChangedEventArgs e) {
      LanguageUpdated();
    }

    private void Data_PropertyChanged(object sender, PropertyChangedEventArgs e) {
      UpdateResult();
    }

    private void SuccessButton_Click(object sender, RoutedEventArgs e) {
      Data.Success = true;
      DialogResult = true;
    }

    private void FailureButton_Click(object sender, RoutedEventArgs e) {
      Data.Success = false;
      DialogResult = true;
    }

    private void NoResultButton_Click(object sender, RoutedEventArgs e) {
      if (MessageBox.Show(Lang["Clear result?"], Lang["Warning"], MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
        // The dialog closes with true and Data set to null, which is how the window reports a
        // cleared result.
        Data = null;
        DialogResult = true;
      }
    }

    /// <summary>
    /// When the device changes, the old one is stopped and detached. The new one is attached, and
    /// its function and voltage registers are queried so the display starts from current values.
    /// Passing the same device again does nothing.
    /// </summary>
    public void UpdateDevice(TEPI device) {
      if (Device != device) {
        if (Device != null) {
          Device.Start = false;
          Device.AutoSend = false;
          Device.Heartbeat = false;
          Device.PropertyChanged -= Device_PropertyChanged;
        }

        Device = device;

        if (Device != null) {
          Device.PropertyChanged += Device_PropertyChanged;
          Device.Heartbeat = true;
          Device.AutoSend = true;
          Device.FunctionRegister.QueryValue();
          Device.Vresist_Register.QueryValue();
        }

        UpdateStatus();
        UpdateIndication();
      }
    }

    private async void Device_PropertyChanged(object sender, PropertyChangedEventArgs e) {

      switch (e.PropertyName) {
        case nameof(Device.Vresist):
        case nameof(Device.Progress):
          // Live readings are redrawn only while an RC run is active.
          if (Device.Start == true && Device.Function == TEPI.FunctionType.RC) {
            UpdateIndication();
          }
          break;
        case nameof(Device.Start):
        case nameof(Device.Function):
          // Whenever Start differs from the last seen value, the function register is queried
          // again.
          if (PrevStart != Device.Start) {
            Device.FunctionRegister.QueryValue();
          }

          // A fall of Start from true to false during an RC run means a measurement finished. The
          // next status value is awaited before deciding whether to take the readings.
          if (Device.Function == TEPI.FunctionType.RC && PrevStart == true && Device.Start == false) {
            await Device.StatusRegister.NextValue();

            // With a wrong cable, the readings are not copied and Data keeps its earlier values.
            // With an HV error, the readings are still stored but a warning is shown.
            if (Device.Status?.HasFlag(TEPI.StatusFlag.WrongCable) == true) {
              MessageBox.Show(Lang["WrongCable"], Lang["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
            } else {
              Data.Resistance = Device.Resistance;
              Data.Capacitance = Device.Capacitance;

              if (Device.Status?.HasFlag(TEPI.StatusFlag.HV_Error) == true) {
                MessageBox.Show(Lang["HV_Error"], Lang["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
              }
            }
          }

          // PrevStart is set only after the await completes, so a notification arriving in the
          // meantime still compares against the older value.
          PrevStart = Device.Start;
          UpdateStatus();
          break;

        case nameof(Device.ConnectionOk): UpdateStatus(); break;
      }
    }

    private void UpdateIndication() {
      if (Device?.Vresist != null) {
        UBox.Content = string.Format("U = {0:000} {1}", Device.Vresist, Lang["V"]);
      }

      if (Device?.Progress != null) {
        if (Device?.Start == true && Device?.Function == TEPI.FunctionType.RC) {
          // A progress value of 255 is shown as an empty bar.
          if (Device.Progress == 255) {
            ProgressIndicator.Value = 0;
          } else {
            ProgressIndicator.Value = Device.Progress.Value;
          }
        }
      }
    }

    private void UpdateResult() {

      // Resistance is in ohms and is shown in kilo-ohms as three digits. For example, 47000 gives
      // "047 kohm", anything above 999000 gives ">999", and anything below 1000 gives "<001". Null
      // or NaN shows dashes.
      if (Data?.Resistance == null || double.IsNaN(Data.Resistance.Value)) {
        ResistanceBox.Content = string.Format("--- {0}", Lang["kohm"]);
      } else if (Data.Resistance > 999e3) {
        ResistanceBox.Content = string.Format(">999 {0}", Lang["kohm"]);
      } else if (Data.Resistance >= 1e3) {
        ResistanceBox.Content = string.Format(CultureInfo.InvariantCulture, "{0:000} {1}", Data.Resistance * 1e-3, Lang["kohm"]);
      } else {
        ResistanceBox.Content = string.Format("<001 {0}", Lang["kohm"]);
      }

      // Capacitance is in farads and is shown in microfarads with two decimals. For example,
      // 2.2e-6 gives "2.20 uF", anything above 9.99e-6 gives ">9.99", and anything below 1e-8
      // gives "<0.01".
      if (Data?.Capacitance == null || double.IsNaN(Data.Capacitance.Value)) {
        CapacitanceBox.Content = string.Format("-.-- {0}", Lang["uF"]);
      } else if (Data.Capacitance > 9.99e-6) {
        CapacitanceBox.Content = string.Format(">9.99 {0}", Lang["uF"]);
      } else if (Data.Capacitance >= 0.01e-6) {
        CapacitanceBox.Content = string.Format(CultureInfo.InvariantCulture, "{0:0.00} {1}", Data.Capacitance * 1e6, Lang["uF"]);
      } else {
        CapacitanceBox.Content = string.Format("<0.01 {0}", Lang["uF"]);
      }
    }

    private void UpdateStatus() {
      if (Device == null) {
        StatusIndicator.Fill = DeviceNotConnectedBrush;
        StatusLabel.Content = Lang["NotConnected"];
        StartButton.IsEnabled = false;
        StopButton.IsEnabled = false;

        ProgressIndicator.IsIndeterminate = false;
        ProgressIndicator.Value = 0;
      } else if (!Device.ConnectionOk) {
        StatusIndicator.Fill = DeviceNotConnectedBrush;
        StatusLabel.Content = Lang["BadConnection"];
      } else {
        if (Device.Start == true && Device.Function == TEPI.FunctionType.RC) {
          StatusIndicator.Fill = DeviceBusyBrush;
          StatusLabel.Content = Lang["Inprogress"];
          StartButton.IsEnabled = false;
          StopButton.IsEnabled = true;
        } else if (Device.Start == true) {
          StatusIndicator.Fill = DeviceBusyBrush;
          StatusLabel.Content = Lang["NotReady"];
          StartButton.IsEnabled = false;
          StopButton.IsEnabled = true;
        } else {
          StatusIndicator.Fill = DeviceReadyBrush;
          StatusLabel.Content = Lang["Ready"];
          StartButton.IsEnabled = true;
          StopButton.IsEnabled = false;
        }
      }

      // The result buttons are locked during an RC run. Otherwise, success and failure need at
      // least one real measured value, while clearing is always offered.
      if (Device?.Start == true && Device?.Function == TEPI.FunctionType.RC) {
        SuccessButton.IsEnabled = false;
        FailureButton.IsEnabled = false;
        NoResultButton.IsEnabled = false;
      } else {
        if (Data?.Resistance != null && !double.IsNaN(Data.Resistance.Value)
          || Data?.Capacitance != null && !double.IsNaN(Data.Capacitance.Value)
        ) {
          SuccessButton.IsEnabled = true;
          FailureButton.IsEnabled = true;
        } else {
          SuccessButton.IsEnabled = false;
          FailureButton.IsEnabled = false;
        }
        NoResultButton.IsEnabled = true;
      }
    }

    private void StartButton_Click(object sender, RoutedEventArgs e) {
      // Function is set before Start, because the notification handler only reads results from an
      // RC run.
      Device.AutoSend = true;
      Device.Function = TEPI.FunctionType.RC;
      Device.Start = true;
    }

    private void StopButton_Click(object sender, RoutedEventArgs e) {
      Device.Start = false;
    }

    private void LanguageUpdated() {
      Title = Lang["Megatester"];
      TitleLabel.Content = Lang["RC_TestTitle"];
      ResistanceLabel.Content = Lang["Resistance"];
      CapacitanceLabel.Content = Lang["Capacitance"];

      StartButton.ToolTip = "[   ] " + Lang["Start"];
      StopButton.ToolTip = "[   ] " + Lang["Stop"];
      SuccessButton.Content = Lang["SuccessResult"];
      FailureButton.Content = Lang["FailureResult"];
      NoResultButton.Content = Lang["ClearResult"];
      NotesButton.Content = Lang["Notes"] + " >";

      // These are rerun because their labels also contain translated units and states.
      UpdateResult();
      UpdateIndication();
      UpdateStatus();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e) {
      // Keys typed into a text box such as the notes are ignored here, so Space types a space
      // there.
      if (e.OriginalSource is TextBox) {
        return;
      }

      if (e.KeyboardDevice.Modifiers == ModifierKeys.None) {
        switch (e.Key) {
          case Key.Space:
            // Space starts or stops a run, following whichever button UpdateStatus has enabled.
            if (StartButton.IsEnabled) {
              StartButton_Click(StartButton, new RoutedEventArgs());
              e.Handled = true;
            } else if (StopButton.IsEnabled) {
              StopButton_Click(StopButton, new RoutedEventArgs());
              e.Handled = true;
            }
            break;
          default: break;
        }
      }
    }

    private void InitNotes(bool show = false) {
      NotesBox.Height = NotesBox.ActualHeight;
      NotesButton.IsChecked = show;
      NotesPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;

      StreamReader Reader = null;
      // A missing or unreadable notes file is ignored, leaving the box and InitialNotes empty.
      try {
        Reader = new StreamReader(NotesFileName);
        InitialNotes       = Reader.ReadToEnd();
        NotesBox.Text      = InitialNotes;
      } catch {
      } finally {
          Reader?.Close();
      }
    }

    /// <summary>
    /// Holds the text as last loaded, so SaveNotes can skip writing when nothing has changed.
    /// </summary>
    private string InitialNotes = "";

    private void NotesButton_Click(object sender, RoutedEventArgs e) {
      NotesShown = NotesButton.IsChecked.Value;
      NotesPanel.Visibility = NotesButton.IsChecked.Value ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SaveNotes() {
      // The file name is relative, so it resolves against the current working directory.
      if (NotesBox.Text == InitialNotes) {
        return;
      }

      StreamWriter Writer = null;
      try {
        Writer = new StreamWriter(NotesFileName);
        Writer.Write(NotesBox.Text);
      } catch (Exception ex) {
        // Write errors are shown to the user, unlike read errors, which are ignored.
        MessageBox.Show(ex.Message, Lang["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
      } finally {
        Writer?.Close();
      }
    }
  }
}
