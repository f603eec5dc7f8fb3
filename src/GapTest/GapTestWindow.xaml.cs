/*
 * Dialog that runs a gap measurement on a TEPI device and records the outcome in a GapTestResult,
 * with a notes panel kept in a text file. The window edits its own copy of the passed result; Data
 * is null after the user clears the result. UpdateDevice attaches a device, and from then on
 * device property changes drive the gauge, the stored gap and which buttons are enabled. When
 * Start drops from true to false during a gap run, the window waits for a fresh status value
 * before it keeps the final gap or reports an error.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml;
using System.ComponentModel;
using System.Windows.Input;
using System.IO;

using PrileVel;
using PrileVel.Devices;

namespace Megatester.GapTest
{
	/// <summary>
	/// Observable holder for a gap result. Both properties are null until set, and every assignment
	/// raises PropertyChanged even when the value is unchanged.
	/// </summary>
	public class GapTestResult : INotifyPropertyChanged
	{
		bool? Success_;
		public bool? Success
		{
			get { return Success_; }
			set
			{
				Success_ = value;
				OnPropertyChanged("Success");
			}
		}
		double? Gap_;
		public double? Gap
		{
			get { return Gap_; }
			set
			{
				Gap_ = value;
				OnPropertyChanged("Gap");
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged(string name)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}

		public GapTestResult(GapTestResult data = null)
		{
			if (data != null)
			{
				Success = data.Success;
				Gap = data.Gap;
			}
		}

		/// <summary>
		/// Only values that are set become attributes, so a result with neither value gives an
		/// empty GapTest element.
		/// </summary>
		public XmlElement Xml(SettingsStore store)
		{
			XmlElement e = store.Document.CreateElement("GapTest");
			if (Success.HasValue)
			{
				SettingsStore.SetAttribute(e, "Success", Success.Value);
			}
			if (Gap.HasValue)
			{
				SettingsStore.SetAttribute(e, "Gap", Gap.Value);
			}
			return e;
		}

		public static GapTestResult FromXml(XmlElement e)
		{
			// Any element not named GapTest yields null rather than an empty result.
			if (e.Name != "GapTest")
			{
				return null;
			}

			GapTestResult result = new GapTestResult();
			SettingsStore.TryGetAttribute(e, "Success", (bool b) => result.Success = b);
			SettingsStore.TryGetAttribute(e, "Gap", (double d) => result.Gap = d);

			return result;
		}
	}

	/// <summary>
	/// Interaction logic for GapTestWindow.xaml
	/// </summary>
	public partial class GapTestWindow : Window
	{
		private Lang Lang = Lang.Get();

		public string InjectorNumber { get; set; }

		public GapTestResult Data { get; set; }

		Brush DeviceNotConnectedBrush = (Brush)Application.Current.Resources["DeviceNotConnectedBrush"];
		Brush DeviceReadyBrush = (Brush)Application.Current.Resources["DeviceReadyBrush"];
		Brush DeviceBusyBrush = (Brush)Application.Current.Resources["DeviceBusyBrush"];

		PrileVel.Devices.TEPI Device;

		/// <summary>
		/// Read when the window loads to set the initial state of the notes panel, and updated by
		/// the notes toggle.
		/// </summary>
		public bool NotesShown;

		public GapTestWindow(GapTestResult data = null)
		{
			InitializeComponent();
			// A copy, so the passed-in result object is not modified by this window.
			Data = new GapTestResult(data);
			DataContext = this;

			Loaded += (object sender, RoutedEventArgs e) => 
					  {
						  LanguageUpdated();
						  Lang.PropertyChanged += Lang_PropertyChanged;
						  Data.PropertyChanged += Data_PropertyChanged;
						  InitNotes(NotesShown);
					  };
			Unloaded += (object sender, RoutedEventArgs e) => 
					  {
						  Lang.PropertyChanged -= Lang_PropertyChanged;
						  // Data can be null here, because the clear-result button sets it to
						  // null.
						  if (Data != null)
						  {
							  Data.PropertyChanged -= Data_PropertyChanged;
						  }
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
			if (MessageBox.Show(Lang["Clear result?"],
								Lang["Warning"],
								MessageBoxButton.YesNo,
								MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				Data = null;
				DialogResult = true;
			}
		}

		/// <summary>
		/// When the device changes, the old device is stopped, its auto-send and heartbeat are
		/// turned off and it is unsubscribed, so it no longer drives this window. Passing the same
		/// device again does nothing.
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
		/// Holds the Start value seen on the previous Start or Function event; a change from true
		/// to false marks the end of a run.
		/// </summary>
		bool? PrevStart;
		private async void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case "Gap":
					// Live readings are stored only while a gap run is active, so readings taken
					// under other functions never overwrite the result.
					if (Device.Start == true &&
						Device.Function == TEPI.FunctionType.Gap)
					{
						Data.Gap = Device.Gap;
						UpdateIndication();
					}
					break;

				case "Start":
				case "Function":
					if (PrevStart != Device.Start)
					{
						Device.FunctionRegister.QueryValue();
					}

					if (Device.Function == TEPI.FunctionType.Gap &&
						PrevStart == true && Device.Start == false)
					{
						// The handler is async void and waits for the next status register value,
						// so the flags below are checked on a status value read after the stop.
						await Device.StatusRegister.NextValue();

						// With the wrong-cable flag the final gap is not stored. With the HV error
						// flag the gap is stored first and the error is shown afterwards.
						if (Device.Status?.HasFlag(TEPI.StatusFlag.WrongCable) == true)
						{
							MessageBox.Show(Lang["WrongCable"],
											Lang["Error"],
											MessageBoxButton.OK,
											MessageBoxImage.Error);
						}
						else
						{
							Data.Gap = Device.Gap;
							if (Device.Status?.HasFlag(TEPI.StatusFlag.HV_Error) == true)
							{
								MessageBox.Show(Lang["HV_Error"],
												Lang["Error"],
												MessageBoxButton.OK,
												MessageBoxImage.Error);
							}
						}
					}
					
					PrevStart = Device.Start;
					UpdateStatus();
					break;

				case "ConnectionOk":
					UpdateStatus();
					break;
			}
		}

		private void UpdateIndication()
		{
			// The gauge shows the live device reading, scaled by 1,000,000 like the text, only
			// during an active gap run; otherwise it is cleared.
			if (Device?.Gap != null && Device?.Start == true && Device?.Function == TEPI.FunctionType.Gap)
			{
				Gap_Gauge.Value = (double)Device.Gap * 1000000;
			}
			else
			{
				Gap_Gauge.Value = null;
			}

			Gap_Gauge.InvalidateVisual();
		}

		private void UpdateResult()
		{
			// Same display rule as the result tile: a missing or NaN value shows dashes, and
			// values above 0.0000999 show as >99.9.
			if (Data?.Gap == null || double.IsNaN((double)Data.Gap))
			{
				GapBox.Content = $"--.- {Lang["um"]}";
			}
			else if (Data.Gap > 0.0000999)
			{
				GapBox.Content = $">99.9 {Lang["um"]}";
			}
			else
			{
				GapBox.Content = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0} {1}", Data.Gap * 1000000, Lang["um"]);
			}
		}

		private void UpdateStatus()
		{
			if (Device == null)
			{
				StatusIndicator.Fill = DeviceNotConnectedBrush;
				StatusLabel.Content = Lang["NotConnected"];
				StartButton.IsEnabled = false;
				StopButton.IsEnabled = false;
			}
			else if (!Device.ConnectionOk)
			{
				// A bad connection changes only the indicator and the label; Start and Stop keep
				// their previous enabled state.
				StatusIndicator.Fill = DeviceNotConnectedBrush;
				StatusLabel.Content = Lang["BadConnection"];
			}
			else if (Device.Start == true)
			{
				if (Device.Function == TEPI.FunctionType.Gap)
				{
					StatusIndicator.Fill = DeviceBusyBrush;
					StatusLabel.Content = Lang["Inprogress"];
					StartButton.IsEnabled = false;
					StopButton.IsEnabled = true;
				}
				else
				{
					StatusIndicator.Fill = DeviceBusyBrush;
					StatusLabel.Content = Lang["NotReady"];
					StartButton.IsEnabled = false;
					StopButton.IsEnabled = true;
				}
			}
			else
			{
				StatusIndicator.Fill = DeviceReadyBrush;
				StatusLabel.Content = Lang["Ready"];
				StartButton.IsEnabled = true;
				StopButton.IsEnabled = false;
			}

			// While a gap run is in progress, all three result buttons are locked, so the result
			// cannot be accepted or cleared during a measurement.
			if (Device?.Start == true && Device?.Function == TEPI.FunctionType.Gap)
			{
				SuccessButton.IsEnabled = false;
				FailureButton.IsEnabled = false;
				NoResultButton.IsEnabled = false;
				return;
			}

			// Accepting success or failure needs a real gap value, while clearing is allowed
			// whenever no gap run is active.
			if (Data?.Gap.HasValue == true && !double.IsNaN((double)Data.Gap))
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

		private void StartButton_Click(object sender, RoutedEventArgs e)
		{
			// Device is null when no device is connected. This relies on UpdateStatus disabling
			// StartButton in that state, and Window_KeyDown checks IsEnabled before it calls this.
			Device.AutoSend = true;
			Device.Function = TEPI.FunctionType.Gap;
			Device.Start = true;
		}

		private void StopButton_Click(object sender, RoutedEventArgs e)
		{
			Device.Start = false;
		}

		private void LanguageUpdated()
		{
			Title = Lang["Megatester"];

			UpdateStatus();

			TitleLabel.Content = Lang["GapTestTitle"];
			GapLabel.Content = Lang["Gap"];

			StartButton.ToolTip = "[   ] " + Lang["Start"];
			StopButton.ToolTip = "[   ] " + Lang["Stop"];

			SuccessButton.Content = Lang["SuccessResult"];
			FailureButton.Content = Lang["FailureResult"];
			NoResultButton.Content = Lang["ClearResult"];

			NotesButton.Content = Lang["Notes"] + " >";

			UpdateResult();
			UpdateIndication();
			UpdateStatus();
		}

		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			// Keys typed into a text box, such as the notes box, are left alone so that Space
			// still types a space there.
			if (e.OriginalSource is TextBox) { return; }

			if (e.KeyboardDevice.Modifiers == System.Windows.Input.ModifierKeys.None)
			{
				switch (e.Key)
				{
					case Key.Space:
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
				}
			}
		}

		const string NotesFileName = "Gap.Notes.txt";

		string InitialNotes = "";
		private void InitNotes(bool show = false)
		{
			NotesBox.Height = NotesBox.ActualHeight;
			NotesButton.IsChecked = show;
			NotesPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;

			StreamReader reader = null;
			try
			{
				// A missing or unreadable file is ignored, and the box and InitialNotes keep their
				// empty text.
				reader = new StreamReader(NotesFileName);
				InitialNotes = reader.ReadToEnd();
				NotesBox.Text = InitialNotes;
			}
			catch { }
			finally
			{
				if (reader != null) { reader.Close(); }
			}
		}

		private void NotesButton_Click(object sender, RoutedEventArgs e)
		{
			NotesShown = (bool)NotesButton.IsChecked;
			NotesPanel.Visibility = (bool)NotesButton.IsChecked ? Visibility.Visible : Visibility.Collapsed;
		}

		private void SaveNotes()
		{
			// Writes only when the text differs from what was loaded, so an unchanged file is
			// never rewritten; write errors are shown to the user.
			if (NotesBox.Text == InitialNotes) { return; }

			StreamWriter writer = null;
			try
			{
				writer = new StreamWriter(NotesFileName);
				writer.Write(NotesBox.Text);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Lang["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
			}
			finally
			{
				if (writer != null) { writer.Close(); }
			}
		}
	}
}
