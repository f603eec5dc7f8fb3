/*
 * Main window of a WPF injector tester. It shows a grid of up to eight injector rows, and each row
 * has five clickable cells: number, insulation, R/C, actuator stroke and gap. Clicking a cell, or
 * pressing its keyboard shortcut, opens a modal dialog, and a confirmed result is written back
 * into the cell and autosaved to State.config. The connected TEPI device is held in Device. It is
 * connected at load from command-line options or by HID discovery, and later through HID hot-plug
 * messages. Every change of device is sent through the DeviceUpdated event, both to this window
 * and to any open test dialog. The language, the window geometry and the per-dialog notes flags
 * are read from Megatester.config before the labels are built, and are written back on closing.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Xml;
using System.Reflection;
using Microsoft.Win32;
using System.IO;
using PrileVel;
using PrileVel.Devices;
using PrileVel.PInvoke;
using Megatester.InjectorTest;
using Megatester.InsulationTest;
using Megatester.RC_Test;
using Megatester.GapTest;
using Megatester.StrokeTest;
using static PrileVel.PInvoke.User32API;
using System.Diagnostics;
using PrileVel.Connection;

namespace Megatester
{
	public partial class MainWindow : Window
	{
		#region  Data

		/// <summary>
		/// Signature of DeviceUpdated; a null argument means the device is gone.
		/// </summary>
		public delegate void DeviceUpdatedHandler(TEPI device);

		/// <summary>
		/// Assigned only by UpdateDevice when DeviceUpdated fires, and null while disconnected;
		/// Connect and InitialConnect throw if it is already set.
		/// </summary>
		public TEPI Device { get; private set; } = null;
		private Lang Lang = Lang.Get();

		/// <summary>
		/// One grid row. It is stored boxed in the ArrayList, so a cast yields a copy of the
		/// struct, but its fields are references, so setting Data through that copy still changes
		/// the live controls.
		/// </summary>
		private struct ControlSet
		{
			public NumberControl Number; 
			public InsulationControl Insulation;
			public RC_Control RC;
			public StrokeControl Stroke;
			public GapControl Gap;
		}

		/// <summary>
		/// Command-line keys used here are Engineer, SerialPort, SerialHub.Hostname,
		/// SerialHub.UDPPort and SerialHub.Port.
		/// </summary>
		private CommandLine CommandLine = ((App)Application.Current).CommandLine;

		/// <summary>
		/// Set only when HID notifications were registered, and handed back on closing to
		/// unregister them.
		/// </summary>
		private IntPtr AutoConnectHandle;
		/// <summary>
		/// Path of the HID device being used; a removal message is acted on only when its name
		/// matches this path.
		/// </summary>
		private string HIDDeviceName;

		/// <summary>
		/// Becomes true only when Megatester.config supplies a Language attribute; while it is
		/// false, the setup window opens on load.
		/// </summary>
		private bool LangSet = false;
		/// <summary>
		/// Holds ControlSet values whose list index always equals their grid row, because the mouse
		/// handlers use Grid.GetRow as an index into this list.
		/// </summary>
		private ArrayList Controls = new ArrayList();
		/// <summary>
		/// Passed into each test dialog, read back after it closes whether or not it was confirmed,
		/// and persisted in Megatester.config.
		/// </summary>
		private bool InsulationNotesShown = false, RC_NotesShown = false, GapNotesShown = false;

		private Brush DeviceNotConnectedBrush = (Brush)Application.Current.Resources["DeviceNotConnectedBrush"];
		private Brush DeviceReadyBrush = (Brush)Application.Current.Resources["DeviceReadyBrush"];
		private Brush DeviceBusyBrush = (Brush)Application.Current.Resources["DeviceBusyBrush"];

		#endregion

		#region  Constructors

		public MainWindow()
		{
			InitializeComponent();

			TestScroll.ScrollChanged += TestScroll_ScrollChanged;

			// Keeps the default size 16 pixels inside the maximized screen area; LoadSettings runs
			// afterwards and can apply a saved size that replaces these values.
			if (Width > (SystemParameters.MaximizedPrimaryScreenWidth - 16))
				Width = (SystemParameters.MaximizedPrimaryScreenWidth - 16);
			if (Height > (SystemParameters.MaximizedPrimaryScreenHeight - 16))
				Height = (SystemParameters.MaximizedPrimaryScreenHeight - 16);

			// A missing or unreadable config is ignored, and the defaults stay in place.
			try
			{
				LoadSettings();
			}
			catch
			{
			}

			// Runs after LoadSettings so that the labels use the language that was just loaded.
			LanguageUpdated();
			
			try
			{
				// Rebuilds the rows from State.config; if nothing was loaded, one empty row is
				// added so the grid never starts empty.
				LoadState();
			}
			catch
			{
			}
			if (Controls.Count == 0)
				AddControlSet();

			// The engineer panel appears only with the Engineer argument; EButton stays disabled
			// until UpdateDevice receives a device.
			EngineerPanel.Visibility = (CommandLine.Arguments.ContainsKey("Engineer") ? Visibility.Visible : Visibility.Collapsed);
			EButton.IsEnabled = false;

			// Subscribed before any connection attempt, so the first DeviceUpdated call already
			// sets Device.
			DeviceUpdated += UpdateDevice;

			// The language subscription, hot-plug registration, setup dialog and first connect run
			// once the window has loaded.
			Loaded += (sender, e) =>
			{
				Lang.PropertyChanged += Lang_PropertyChanged;

				// Hot-plug is registered only when no serial transport was requested, which
				// matches the HID branch of InitialConnect.
				if (!CommandLine.Arguments.ContainsKey("SerialPort") && !CommandLine.Arguments.ContainsKey("SerialHub.Hostname"))
				{
					AutoConnectHandle = User32API.RegisterHIDDeviceNotification(this, HIDDeviceChangeHandler);
				}
				// The setup dialog is modal, so InitialConnect starts only after it closes.
				if (!LangSet)
					ShowSetupWindow();

				InitialConnect();
			};

			// The handler is async, so the window does not wait for the device disposal awaited at
			// the end; settings are saved before any await.
			Closing += async (sender, e) =>
			{
				Lang.PropertyChanged -= Lang_PropertyChanged;

				try
				{
					SaveSettings();
				}
				catch
				{
				}

				// Uses the same condition as the registration, so the handle is only unregistered
				// if it was actually registered.
				if (!CommandLine.Arguments.ContainsKey("SerialPort") && !CommandLine.Arguments.ContainsKey("SerialHub.Hostname"))
				{
					User32API.UnregisterHIDDeviceNotification(AutoConnectHandle, this, HIDDeviceChangeHandler);
				}
				if (Device != null)
					await Dispose_Device();
			};
		}

		private void Lang_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			LanguageUpdated();
		}

		/// <summary>
		/// Appends a row at index n = Count in columns 1 to 5, with a default number of n+1; the
		/// third row, for example, is labelled "3". The add button is enabled only while there are
		/// fewer than eight rows.
		/// </summary>
		private void AddControlSet()
		{
			int n = Controls.Count;
			ControlSet p;
			p.Number = new NumberControl() { Data = new InjectorInfo() { Number = (n + 1).ToString() } };
			p.Number.MouseLeftButtonDown += NumberControl_MouseLeftButtonDown;
			TestGrid.Children.Add(p.Number);
			Grid.SetColumn(p.Number, 1);
			Grid.SetRow(p.Number, n);
			p.Insulation = new InsulationControl();
			p.Insulation.MouseLeftButtonDown += InsulationControl_MouseLeftButtonDown;
			TestGrid.Children.Add(p.Insulation);
			Grid.SetColumn(p.Insulation, 2);
			Grid.SetRow(p.Insulation, n);
			p.RC = new RC_Test.RC_Control();
			p.RC.MouseLeftButtonDown += RC_Control_MouseLeftButtonDown;
			TestGrid.Children.Add(p.RC);
			Grid.SetColumn(p.RC, 3);
			Grid.SetRow(p.RC, n);
			p.Stroke = new StrokeTest.StrokeControl();
			p.Stroke.MouseLeftButtonDown += StrokeControl_MouseLeftButtonDown;
			TestGrid.Children.Add(p.Stroke);
			Grid.SetColumn(p.Stroke, 4);
			Grid.SetRow(p.Stroke, n);
			p.Gap = new GapTest.GapControl();
			p.Gap.MouseLeftButtonDown += GapControl_MouseLeftButtonDown;
			TestGrid.Children.Add(p.Gap);
			Grid.SetColumn(p.Gap, 5);
			Grid.SetRow(p.Gap, n);

			Controls.Add(p);

			AddInjectorButton.IsEnabled = (Controls.Count < 8);
			RemoveInjectorButton.IsEnabled = (Controls.Count > 0);
			RemoveAllButton.IsEnabled = (Controls.Count > 0);
		}

		/// <summary>
		/// Removes the five controls of row n, then moves each later row up one grid row so that
		/// list index and grid row stay equal.
		/// </summary>
		private void RemoveControlSet(int n)
		{
			ControlSet p = (ControlSet)Controls[n];
			TestGrid.Children.Remove(p.Number);
			TestGrid.Children.Remove(p.Insulation);
			TestGrid.Children.Remove(p.RC);
			TestGrid.Children.Remove(p.Stroke);
			TestGrid.Children.Remove(p.Gap);

			Controls.RemoveAt(n);
			for (int i = n; i < Controls.Count; i++)
			{
				p = (ControlSet)Controls[i];
				Grid.SetRow(p.Number, i);
				Grid.SetRow(p.Insulation, i);
				Grid.SetRow(p.RC, i);
				Grid.SetRow(p.Stroke, i);
				Grid.SetRow(p.Gap, i);
			}

			AddInjectorButton.IsEnabled = (Controls.Count < 8);
			RemoveInjectorButton.IsEnabled = (Controls.Count > 0);
			RemoveAllButton.IsEnabled = (Controls.Count > 0);
		}

		/// <summary>
		/// Swaps row n with row n-1, so n must be at least 1. With n=3, the third-index row moves
		/// to row 2 and the former row 2 moves to row 3.
		/// </summary>
		private void SwapControlSet(int n)
		{
			ControlSet p0 = (ControlSet)Controls[n];
			ControlSet p1 = (ControlSet)Controls[n - 1];
			Controls[n - 1] = p0;
			Controls[n] = p1;
			Grid.SetRow(p0.Number, n - 1);
			Grid.SetRow(p1.Number, n);
			Grid.SetRow(p0.Insulation, n - 1);
			Grid.SetRow(p1.Insulation, n);
			Grid.SetRow(p0.RC, n - 1);
			Grid.SetRow(p1.RC, n);
			Grid.SetRow(p0.Stroke, n - 1);
			Grid.SetRow(p1.Stroke, n);
			Grid.SetRow(p0.Gap, n - 1);
			Grid.SetRow(p1.Gap, n);
		}

		#endregion

		#region  User Events

		/// <summary>
		/// Keeps the column header aligned with the horizontally scrolled test grid.
		/// </summary>
		private void TestScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			HeaderScroll.ScrollToHorizontalOffset(TestScroll.HorizontalOffset);
		}

		private void AddInjectorButton_Click(object sender, RoutedEventArgs e)
		{
			AddControlSet();
			TestScroll.ScrollToBottom();

			try
			{
				SaveState();
			}
			catch
			{
			}
		}

		private void RemoveInjectorButton_Click(object sender, RoutedEventArgs e)
		{
			// The confirmation shows the injector number of the last row, not its position.
			if (MessageBox.Show(string.Format(Lang["Remove injector {0}?"], ((ControlSet)Controls[Controls.Count - 1]).Number.Data.Number), Lang["Warning"], MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				RemoveControlSet(Controls.Count - 1);
				try
				{
					SaveState();
				}
				catch
				{
				}
			}
		}

		private void RemoveAllButton_Click(object sender, RoutedEventArgs e)
		{
			if (MessageBox.Show(Lang["Remove all injectors?"], Lang["Warning"], MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
			{
				// Removes rows from the end so that the remaining indices never shift during the
				// loop.
				while (Controls.Count > 0)
					RemoveControlSet(Controls.Count - 1);
				try
				{
					SaveState();
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Also called from Window_KeyDown with null event args, so e is never read here; the same
		/// holds for the other cell handlers.
		/// </summary>
		private void NumberControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			NumberControl control = sender as NumberControl;
			int n = Grid.GetRow(control);

			control.Highlighted = true;
			EditInjectorWindow win = new EditInjectorWindow()
			{
				Owner = this,
				InjectorNumber = control.Data.Number,
				TotalRows = Controls.Count,
				CurrentRow = n
			};
			// MoveUp swaps CurrentRow with the row above and then decrements it, so the dialog
			// follows its row; from 2 it calls SwapControlSet(2) and ends at 1. MoveDown calls
			// SwapControlSet(CurrentRow+1) before incrementing; from 2 it swaps rows 3 and 2 and
			// ends at 3.
			win.MoveUpEvent += delegate () { SwapControlSet(win.CurrentRow--); };
			win.MoveDownEvent += delegate () { SwapControlSet(win.CurrentRow++ + 1); };
			win.DeleteInjectorEvent += delegate () { RemoveControlSet(win.CurrentRow); };

			// The new number is applied only on OK, but the state is saved either way, because
			// moves and deletions have already changed the rows.
			if (win.ShowDialog() == true)
				control.Data.Number = win.InjectorNumber;

			try
			{
				SaveState();
			}
			catch
			{
			}

			control.Highlighted = false;
		}

		/// <summary>
		/// The dialog starts with null data instead of the cell's result, and receives device
		/// changes only while it is subscribed.
		/// </summary>
		private void InsulationControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			InsulationControl control = sender as InsulationControl;
			int n = Grid.GetRow(control);

			control.Highlighted = true;
			InsulationTestWindow win = new InsulationTestWindow(null)
			{
				Owner = this,
				InjectorNumber = ((ControlSet)Controls[n]).Number.Data.Number,
				NotesShown = InsulationNotesShown
			};
			// The dialog subscribes for connects and disconnects while it is open and is seeded
			// with the current Device. Afterwards it is unsubscribed and given null, so it no
			// longer holds the device.
			DeviceUpdated += win.UpdateDevice;
			win.UpdateDevice(Device);

			// The cell result and the autosave change only when the dialog is confirmed.
			if (win.ShowDialog() == true)
			{
				control.Data = win.Data;
				try
				{
					SaveState();
				}
				catch
				{
				}
			}

			InsulationNotesShown = win.NotesShown;
			DeviceUpdated -= win.UpdateDevice;
			win.UpdateDevice(null);

			control.Highlighted = false;
		}

		private void RC_Control_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			RC_Control control = sender as RC_Control;
			int n = Grid.GetRow(control);

			control.Highlighted = true;
			RC_TestWindow win = new RC_TestWindow(null)
			{
				Owner = this,
				InjectorNumber = ((ControlSet)Controls[n]).Number.Data.Number,
				NotesShown = RC_NotesShown
			};
			DeviceUpdated += win.UpdateDevice;
			win.UpdateDevice(Device);

			if (win.ShowDialog() == true)
			{
				control.Data = win.Data;
				try
				{
					SaveState();
				}
				catch
				{
				}
			}

			RC_NotesShown = win.NotesShown;
			DeviceUpdated -= win.UpdateDevice;
			win.UpdateDevice(null);

			control.Highlighted = false;
		}

		private void StrokeControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			StrokeControl control = sender as StrokeControl;
			int n = Grid.GetRow(control);

			control.Highlighted = true;
			// Unlike the other test dialogs, the stroke dialog is seeded with the cell's existing
			// data and has no notes flag.
			StrokeTestWindow win = new StrokeTestWindow(control.Data)
			{
				Owner = this,
				InjectorNumber = ((ControlSet)Controls[n]).Number.Data.Number,
			};
			DeviceUpdated += win.UpdateDevice;
			win.UpdateDevice(Device);

			if (win.ShowDialog() == true)
			{
				control.Data = win.Data;
				try
				{
					SaveState();
				}
				catch
				{
				}
			}

			DeviceUpdated -= win.UpdateDevice;
			win.UpdateDevice(null);

			control.Highlighted = false;
		}

		private void GapControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			GapControl control = sender as GapControl;
			int n = Grid.GetRow(control);

			control.Highlighted = true;
			GapTestWindow win = new GapTestWindow(null)
			{
				Owner = this,
				InjectorNumber = ((ControlSet)Controls[n]).Number.Data.Number,
				NotesShown = GapNotesShown
			};
			DeviceUpdated += win.UpdateDevice;
			win.UpdateDevice(Device);

			if (win.ShowDialog() == true)
			{
				control.Data = win.Data;
				try
				{
					SaveState();
				}
				catch
				{
				}
			}

			GapNotesShown = win.NotesShown;
			DeviceUpdated -= win.UpdateDevice;
			win.UpdateDevice(null);

			control.Highlighted = false;
		}

		private Key LastKey;
		private readonly Key[] DigitKey = new Key[]
		{ 
			Key.D1, Key.D2, Key.D3, Key.D4, Key.D5, Key.D6, Key.D7, Key.D8
		};

		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			// Keys typed into a TextBox are left alone, so typing never triggers a shortcut; only
			// presses without modifiers are handled.
			if (e.OriginalSource is TextBox)
				return;

			if (e.KeyboardDevice.Modifiers == ModifierKeys.None)
			{
				switch (e.Key)
				{
				case Key.OemPlus:
					if (AddInjectorButton.IsEnabled)
					{
						AddInjectorButton_Click(AddInjectorButton, new RoutedEventArgs());
						e.Handled = true;
					}
					break;

				case Key.OemMinus:
					if (RemoveInjectorButton.IsEnabled)
					{
						RemoveInjectorButton_Click(RemoveInjectorButton, new RoutedEventArgs());
						e.Handled = true;
					}
					break;

				case Key.X:
					if (RemoveAllButton.IsEnabled)
					{
						RemoveAllButton_Click(RemoveAllButton, new RoutedEventArgs());
						e.Handled = true;
					}
					break;

				case Key.W:
					if (WriteButton.IsEnabled)
					{
						WriteButton_Click(WriteButton, new RoutedEventArgs());
						e.Handled = true;
					}
					break;

				case Key.R:
					if (ReadButton.IsEnabled)
					{
						ReadButton_Click(ReadButton, new RoutedEventArgs());
						e.Handled = true;
					}
					break;

				case Key.Oem3:
					if (SetupButton.IsEnabled)
					{ 
						SetupButton_Click(SetupButton, new RoutedEventArgs());
						e.Handled = true;
					}
					break;
				}

				// Keys 1 to 8 map to indices 0 to 7, and only rows that exist respond.
				int index = Array.IndexOf(DigitKey, e.Key);
				if (index >= 0 && index < Controls.Count)
				{
					switch (LastKey)
					{
					case Key.I:
						InsulationControl_MouseLeftButtonDown(((ControlSet)Controls[index]).Insulation, null);
						e.Handled = true;
						break;

					case Key.C:
						RC_Control_MouseLeftButtonDown(((ControlSet)Controls[index]).RC, null);
						e.Handled = true;
						break;

					case Key.S:
						StrokeControl_MouseLeftButtonDown(((ControlSet)Controls[index]).Stroke, null);
						e.Handled = true;
						break;

					case Key.G:
						GapControl_MouseLeftButtonDown(((ControlSet)Controls[index]).Gap, null);
						e.Handled = true;
						break;

					default:
						NumberControl_MouseLeftButtonDown(((ControlSet)Controls[index]).Number, null);
						e.Handled = true;
						break;
					}
				}

				// Updated after every unmodified key, digits included. In I, 2, 3 the 3 therefore
				// follows 2 and opens the number editor for row 3.
				LastKey = e.Key;
			}
		}

		/// <summary>
		/// EButton is enabled only while Device is non-null, so the registers dialog always
		/// receives a connected device here.
		/// </summary>
		private void E_Click(object sender, RoutedEventArgs e)
		{
			RegistersWindow win = new RegistersWindow(Device);
			win.ShowDialog();
		}

		#endregion

		#region  HID device

		/// <summary>
		/// Window message hook. It never marks a message as handled and always returns zero, so
		/// normal processing continues.
		/// </summary>
		private IntPtr HIDDeviceChangeHandler(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
		{
			handled = false;
			if (msg == (int)WinAPI.WM.DEVICECHANGE)
			{
				Logger.Write("GUI", Logger.LogLevel.Debug, "WM_DEVICECHANGE");
				switch ((int)wparam)
				{
				case (int)DBT.DEVICEARRIVAL:
					Logger.Write("GUI", Logger.LogLevel.Debug, "DBT_DEVICEARRIVAL");
					// An arrival is ignored while a device is connected, and it is accepted only
					// for device-interface broadcasts whose name contains TEPI.VID_PID, ignoring
					// case. The connect is queued through the Dispatcher so that it runs after
					// this hook returns.
					if (Device == null)
					{
						DevBroadcastHdr hdr = (DevBroadcastHdr)Marshal.PtrToStructure(lparam, typeof(DevBroadcastHdr));
						if (hdr.DeviceType == (int)DBT_DEVTYP.DEVICEINTERFACE)
						{
							DevBroadcastDeviceInterface intf = (DevBroadcastDeviceInterface)Marshal.PtrToStructure(lparam, typeof(DevBroadcastDeviceInterface));
							if (intf.Name.IndexOf(TEPI.VID_PID, StringComparison.OrdinalIgnoreCase) >= 0)
							{
								HIDDeviceName = intf.Name;
								Dispatcher.InvokeAsync(async () =>
								{
									try
									{
										await Connect(new TransportHID(intf.Name));
									}
									catch
									{
										MessageBox.Show(string.Format(Lang["Failed connecting"], intf.Name), Lang["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
									}
								});
							}
						}
					}
					break;

				case (int)DBT.DEVICEREMOVECOMPLETE:
					Logger.Write("GUI", Logger.LogLevel.Debug, "DBT_DEVICEREMOVECOMPLETE");
					// A removal is acted on only while connected and only for the stored device
					// path.
					if (Device != null)
					{
						DevBroadcastHdr hdr = (DevBroadcastHdr)Marshal.PtrToStructure(lparam, typeof(DevBroadcastHdr));
						if (hdr.DeviceType == (int)DBT_DEVTYP.DEVICEINTERFACE)
						{
							DevBroadcastDeviceInterface intf = (DevBroadcastDeviceInterface)Marshal.PtrToStructure(lparam, typeof(DevBroadcastDeviceInterface));
							if (string.Equals(intf.Name, HIDDeviceName, StringComparison.OrdinalIgnoreCase))
								Device_Disconnected();
						}
					}
					break;
				}
			}

			return IntPtr.Zero;
		}

		#endregion

		#region  Connect/Disconnect

		/// <summary>
		/// Transport precedence is SerialHub over UDP, then the serial port, then the first
		/// discovered HID path. Each branch reports its own failure in a message box instead of
		/// throwing.
		/// </summary>
		private async Task InitialConnect()
		{
			if (Device != null)
				throw new Exception("Device already connected");

			ProtocolCS protocol = new ProtocolCS();

			if (CommandLine.Arguments.ContainsKey("SerialHub.Hostname"))
			{
				try
				{
					string host = CommandLine.Arguments["SerialHub.Hostname"];
					// The UDP port defaults to 21320 and the hub channel to 0 unless the matching
					// arguments are present.
					ushort port = 21320;
					if (CommandLine.Arguments.ContainsKey("SerialHub.UDPPort"))
					{
						ushort.TryParse(CommandLine.Arguments["SerialHub.UDPPort"], out port);
					}
					byte channel = 0;
					if (CommandLine.Arguments.ContainsKey("SerialHub.Port"))
					{
						byte.TryParse(CommandLine.Arguments["SerialHub.Port"], out channel);
					}

					var hub = await SerialHub.Connect(new TransportUDP(host, port));
					SerialHub.UserPort p = hub.OpenPort(channel);
					// The hub's serial channel is set to 115200 baud, 8 data bits, no parity and
					// one stop bit before the device protocol starts.
					p.Options = new SerialHub.UserPort.OptionsStruct
					{
						BaudRate = 115200,
						DataBits = 8,
						Parity = System.IO.Ports.Parity.None,
						StopBits = System.IO.Ports.StopBits.One
					};
					await Connect(p);
				}
				catch
				{
					MessageBox.Show(string.Format(Lang["Failed connecting"], CommandLine.Arguments["SerialHub.Hostname"]), Lang["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}
			else if (CommandLine.Arguments.ContainsKey("SerialPort"))
			{
				try
				{
					await Connect(new TransportCOM(CommandLine.Arguments["SerialPort"]));
				}
				catch
				{
					MessageBox.Show(string.Format(Lang["Failed connecting"], CommandLine.Arguments["SerialPort"]), Lang["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}
			else
			{
				try
				{
					// Waits 500 ms before enumerating HID devices and uses only the first path
					// found.
					await Task.Delay(500);
					string[] pathes = await TEPI.DiscoverHIDPathes();
					if (pathes.Length > 0)
					{
						HIDDeviceName = pathes[0];
						await Connect(new TransportHID(pathes[0]));
					}
				}
				catch
				{
					MessageBox.Show(string.Format(Lang["Failed connecting"], HIDDeviceName), Lang["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}
		}

		/// <summary>
		/// Gives the device this window's Dispatcher and hooks Disconnected, then announces the
		/// device through DeviceUpdated, which is what actually sets Device.
		/// </summary>
		private async Task Connect(Transport t)
		{
			if (Device != null)
				throw new Exception("Device already connected");

			TEPI dev = await TEPI.Connect(t);
			dev.Dispatcher = Dispatcher;
			dev.Disconnected += Device_Disconnected;

			DeviceUpdated?.Invoke(dev);
		}

		/// <summary>
		/// Async void so that it can serve both as the Disconnected handler and as the call from
		/// the hot-plug hook.
		/// </summary>
		private async void Device_Disconnected()
		{
			await Dispose_Device();
		}

		/// <summary>
		/// Requires a non-null Device. The handler is unhooked before Dispose so that disposal
		/// cannot call back into it, and null is announced last.
		/// </summary>
		private async Task Dispose_Device()
		{
			Device.Disconnected -= Device_Disconnected;
			await Device.Dispose();

			DeviceUpdated?.Invoke(null);
		}

		#endregion

		#region  Device updated

		/// <summary>
		/// Always handled by UpdateDevice, plus whichever test dialog is currently open.
		/// </summary>
		public event DeviceUpdatedHandler DeviceUpdated;

		private void UpdateDevice(TEPI device)
		{
			Device = device;

			EButton.IsEnabled = (Device != null);

			UpdateStatus();
		}

		#endregion

		#region  Status

		/// <summary>
		/// Shows only the connected and not-connected states, using text from the current language.
		/// </summary>
		private void UpdateStatus()
		{
			if (Device == null)
			{
				StatusIndicator.Fill = DeviceNotConnectedBrush;
				StatusLabel.Content = Lang["NotConnected"];
				return;
			}

			StatusIndicator.Fill = DeviceReadyBrush;
			StatusLabel.Content = Lang["Connected"];
		}

		#endregion

		#region  State.config

		/// <summary>
		/// Writes one Injector element per row in grid order and skips cells with null Data.
		/// Without a path it saves to State.config; otherwise it saves to the given file.
		/// </summary>
		private void SaveState(string filepath = null)
		{
			SettingsStore store = new SettingsStore("State");
			XmlElement root = store.Root;

			foreach (ControlSet p in Controls)
			{
				XmlElement n = store.Document.CreateElement("Injector");
				if (p.Number.Data != null)
					n.AppendChild(p.Number.Data.Xml(store));
				if (p.Insulation.Data != null)
					n.AppendChild(p.Insulation.Data.Xml(store));
				if (p.RC.Data != null)
					n.AppendChild(p.RC.Data.Xml(store));
				if (p.Stroke.Data != null)
					n.AppendChild(p.Stroke.Data.Xml(store));
				if (p.Gap.Data != null)
					n.AppendChild(p.Gap.Data.Xml(store));
				root.AppendChild(n);
			}

			if (filepath != null)
				store.SaveToFile(filepath);
			else
				store.Save("State.config");
		}

		/// <summary>
		/// Appends rows and does not clear existing ones, so callers empty the grid first; a root
		/// other than State loads nothing. Each child is tried against the parsers in order, the
		/// first non-null result wins, and unrecognised elements are skipped.
		/// </summary>
		private void LoadState(string filepath = null)
		{
			SettingsStore store;

			if (filepath != null)
				store = SettingsStore.LoadFromFile(filepath);
			else
				store = SettingsStore.Load("State.config");

			XmlElement root = store.Root;
			if (root.Name != "State")
				return;

			foreach (XmlElement xn in root.ChildNodes)
				if (xn.Name == "Injector")
				{
					AddControlSet();
					foreach (XmlElement xml in xn.ChildNodes)
					{
						InjectorInfo info = InjectorInfo.FromXml(xml);
						if (info != null)
						{
							((ControlSet)Controls[Controls.Count - 1]).Number.Data = info;
							continue;
						}

						InsulationTestResult insulation = InsulationTestResult.FromXml(xml);
						if (insulation != null)
						{
							((ControlSet)Controls[Controls.Count - 1]).Insulation.Data = insulation;
							continue;
						}

						RC_TestResult rc = RC_TestResult.FromXml(xml);
						if (rc != null)
						{
							((ControlSet)Controls[Controls.Count - 1]).RC.Data = rc;
							continue;
						}

						StrokeTestResult stroke = StrokeTestResult.FromXml(xml);
						if (stroke != null)
						{
							((ControlSet)Controls[Controls.Count - 1]).Stroke.Data = stroke;
							continue;
						}

						GapTestResult gap = GapTestResult.FromXml(xml);
						if (gap != null)
						{
							((ControlSet)Controls[Controls.Count - 1]).Gap.Data = gap;
							continue;
						}
					}
				}
		}

		private void WriteButton_Click(object sender, RoutedEventArgs e)
		{
			// The same filter is used by ReadButton_Click, so written files can be opened there.
			SaveFileDialog dlg = new SaveFileDialog()
			{
				Filter = Lang["InjFiles"] + " (*.inj)|*.inj|" + Lang["AllFiles"] + " (*.*)|*.*"
			};

			if (dlg.ShowDialog() == true)
			{
				try
				{
					SaveState(dlg.FileName);
				}
				catch
				{
					MessageBox.Show(string.Format(Lang["Can't write file"], dlg.FileName), Lang["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}
		}

		/// <summary>
		/// Clears the grid and loads the chosen file. On failure it drops the partly loaded rows
		/// and reloads State.config, which still holds the rows shown before the read. Whatever
		/// ends up on screen is then autosaved.
		/// </summary>
		private void ReadButton_Click(object sender, RoutedEventArgs e)
		{
			OpenFileDialog dlg = new OpenFileDialog()
			{
				Filter = Lang["InjFiles"] + " (*.inj)|*.inj|" + Lang["AllFiles"] + " (*.*)|*.*"
			};

			if (dlg.ShowDialog() == true)
			{
				while (Controls.Count > 0)
					RemoveControlSet(Controls.Count - 1);
				try
				{
					LoadState(dlg.FileName);
				}
				catch
				{
					while (Controls.Count > 0)
						RemoveControlSet(Controls.Count - 1);
					try
					{
						LoadState();
					}
					catch
					{
					}
					MessageBox.Show(string.Format(Lang["Can't read file"], dlg.FileName), Lang["Error"], MessageBoxButton.OK, MessageBoxImage.Error);
				}
				try
				{
					SaveState();
				}
				catch
				{
				}
			}
		}

		#endregion

		#region  Megatester.config

		/// <summary>
		/// Saves the settings right after the modal dialog closes, so a newly chosen language is
		/// stored at once.
		/// </summary>
		private void ShowSetupWindow()
		{
			SettingsWindow win = new SettingsWindow() { Owner = this };
			win.ShowDialog();

			SaveSettings();
		}

		private void SetupButton_Click(object sender, RoutedEventArgs e)
		{
			ShowSetupWindow();
		}

		/// <summary>
		/// Position is taken from RestoreBounds, so a maximized window stores its normal location;
		/// WindowState is stored as an integer.
		/// </summary>
		private void SaveSettings()
		{
			SettingsStore store = new SettingsStore("Megatester");
			XmlElement root = store.Root;

			SettingsStore.SetAttribute(root, "Language", Lang.Current);

			XmlElement win = store.Document.CreateElement("MainWindow");
			SettingsStore.SetAttribute(win, "Width", Width);
			SettingsStore.SetAttribute(win, "Height", Height);
			SettingsStore.SetAttribute(win, "Left", RestoreBounds.Left);
			SettingsStore.SetAttribute(win, "Top", RestoreBounds.Top);
			SettingsStore.SetAttribute(win, "State", (int)WindowState);
			root.AppendChild(win);

			XmlElement insulation = store.Document.CreateElement("InsulationTestWindow");
			SettingsStore.SetAttribute(insulation, "NotesShown", InsulationNotesShown);
			root.AppendChild(insulation);

			XmlElement rc = store.Document.CreateElement("RC_TestWindow");
			SettingsStore.SetAttribute(rc, "NotesShown", RC_NotesShown);
			root.AppendChild(rc);

			XmlElement gap = store.Document.CreateElement("GapTestWindow");
			SettingsStore.SetAttribute(gap, "NotesShown", GapNotesShown);
			root.AppendChild(gap);

			store.Save("Megatester.config");
		}

		/// <summary>
		/// Ignores a file whose root is not Megatester. After applying the attributes it imports
		/// Megatester.lng from the executable's folder, and import errors are ignored.
		/// </summary>
		private void LoadSettings()
		{
			SettingsStore store = SettingsStore.Load("Megatester.config");

			XmlElement root = store.Root;
			if (root.Name != "Megatester")
				return;

			SettingsStore.TryGetAttribute(root, "Language", delegate(string v) { Lang.Current = v; LangSet = true; });

			foreach (XmlElement x in root.ChildNodes)
				switch (x.Name)
				{
				case "MainWindow":
					SettingsStore.TryGetAttribute(x, "Width", delegate (double v) { Width = v; });
					SettingsStore.TryGetAttribute(x, "Height", delegate (double v) { Height = v; });
					SettingsStore.TryGetAttribute(x, "Left", delegate (double v) { Left = v; });
					SettingsStore.TryGetAttribute(x, "Top", delegate (double v) { Top = v; });
					SettingsStore.TryGetAttribute(x, "State", delegate (int v) { WindowState = (WindowState)v; });
					break;

				case "InsulationTestWindow":
					SettingsStore.TryGetAttribute(x, "NotesShown", delegate (bool v) { InsulationNotesShown = v; });
					break;

				case "RC_TestWindow":
					SettingsStore.TryGetAttribute(x, "NotesShown", delegate (bool v) { RC_NotesShown = v; });
					break;

				case "GapTestWindow":
					SettingsStore.TryGetAttribute(x, "NotesShown", delegate (bool v) { GapNotesShown = v; });
					break;
				}

			try
			{
				Lang.Get().Import(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Megatester.lng"));
			}
			catch
			{
			}
		}

		#endregion

		#region  Language

		private void LanguageUpdated()
		{
			Title = Lang["Megatester"];
			MegatesterLabel.Content = Lang["Megatester"];
			Version v = Assembly.GetExecutingAssembly().GetName().Version;
			VersionLabel.Content = string.Format("{0} {1}.{2}.{3}", Lang["Version"], v.Major, v.Minor, v.Build);
			InjectorLabel.Content = Lang["Injector"];
			InsulationLabel.Content = Lang["Insulation"];
			RC_Label.Content = Lang["R/C"];
			ActuatorLabel.Content = Lang["Actuator"];
			GapLabel.Content = Lang["Gap"];
			AddInjectorButton.ToolTip = "[+] " + Lang["AddInjector"];
			RemoveInjectorButton.ToolTip = "[-] " + Lang["RemoveLastInjector"];
			RemoveAllButton.ToolTip = "[X] " + Lang["RemoveAllInjectors"];
			WriteButton.ToolTip = "[W] " + Lang["WriteResults"];
			ReadButton.ToolTip = "[R] " + Lang["ReadResults"];
			SetupButton.ToolTip = "[`] " + Lang["Setup"];

			UpdateStatus();
		}

		#endregion
	}
}
