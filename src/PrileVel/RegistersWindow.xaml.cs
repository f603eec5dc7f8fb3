/*
 * Builds a grid editor for a device's numbered values. Reflection fills two 256-slot tables
 * indexed by attribute Number: properties marked with ValueAttribute and register objects from
 * fields marked with RegisterAttribute. A property and a register are paired by sharing a Number,
 * so the query buttons, the auto-query flags and the struct windows all use Register[i] for
 * Property[i]. Each property becomes one row with its number, name, a bound editor, a query button
 * and an auto-query toggle, and the checkboxes show or hide rows by attribute kind. A loop queries
 * the toggled registers once a second until the window closes, which stops the loop and closes any
 * struct windows it opened.
 */
using PrileVel.Devices;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Data;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Threading;

namespace PrileVel {
  public partial class RegistersWindow : Window
  {
    GenericDevice Device;
    /// <summary>
    /// Indexed by attribute Number, so a Number outside 0 to 255 throws when it is stored.
    /// </summary>
    PropertyInfo[] Property = new PropertyInfo[256];
    GenericDevice.IUserRegister[] Register = new GenericDevice.IUserRegister[256];
    /// <summary>
    /// One struct editor window per number, reused while it is still loaded.
    /// </summary>
    Window[] Window = new Window[256];

    public RegistersWindow(GenericDevice device)
    {
      InitializeComponent();

      Device = device;

      // Table of property info pointers sorted by number.
      foreach (PropertyInfo p in Device.GetType().GetProperties())
      {
        // If two properties share a Number, the later one overwrites the earlier.
        GenericDevice.ValueAttribute a = (GenericDevice.ValueAttribute) p.GetCustomAttribute(typeof(GenericDevice.ValueAttribute));
        if (a != null)
          Property[a.Number] = p;
      }
      
      // Table of register object pointers sorted by number.
      foreach (FieldInfo f in Device.GetType().GetFields())
      {
        GenericDevice.RegisterAttribute a = (GenericDevice.RegisterAttribute) f.GetCustomAttribute(typeof(GenericDevice.RegisterAttribute));
        if (a != null)
          Register[a.Number] = (GenericDevice.IUserRegister) f.GetValue(Device);
      }
      
      // Construct value editor controls.
      for (int i = 0; i < 256; i++)
      {
        if (Property[i] != null)
        {
          GenericDevice.ValueAttribute va = (GenericDevice.ValueAttribute) Property[i].GetCustomAttribute(typeof(GenericDevice.ValueAttribute));

          // New row to hold everything.
          RowDefinition rd = new RowDefinition() {Height = GridLength.Auto};
     
          // Tag the definition with value attribute so the filter can work.
          rd.Tag = va;
          // The Tag lets Filter show or hide the row later.
          RGrid.RowDefinitions.Add(rd);
          
          // Add register # to column 1.
          Label l_reg = new Label() {Content = i};
          Grid.SetColumn(l_reg, 0);
          // Every control in this pass goes into the row just added, the last one in the grid.
          Grid.SetRow(l_reg, RGrid.RowDefinitions.Count - 1);
          RGrid.Children.Add(l_reg);

          // Fill column 2 with property name.
          Label l_name = new Label() {Content = Property[i].Name};
          Grid.SetColumn(l_name, 1);
          Grid.SetRow(l_name, RGrid.RowDefinitions.Count - 1);
          RGrid.Children.Add(l_name);
          
          // Bind the value to Content or Text in column 3.
          Binding b = new Binding(Property[i].Name);
          // The mode follows the accessors: get and set gives TwoWay, get-only gives OneWay,
          // set-only gives OneWayToSource.
          if (Property[i].CanRead && Property[i].CanWrite)
            b.Mode = BindingMode.TwoWay;
          else if (Property[i].CanRead)
            b.Mode = BindingMode.OneWay;
          else if (Property[i].CanWrite)
            b.Mode = BindingMode.OneWayToSource;
          b.Source = Device;

          // Pick a control type.
          Control c = MakeControl(i, b);
          c.Margin = new Thickness(2);
          
          // Set background color. Config is yellow, read-only is gray, write is white.
          // Status and heartbeat should be white.
          if (va is GenericDevice.ConfigValueAttribute)
           c.Background = Brushes.LightYellow;
          else if (!Property[i].CanWrite)
           c.Background = SystemColors.ControlBrush;
          else
           c.Background = Brushes.White;
          
          Grid.SetColumn(c, 2);
          Grid.SetRow(c, RGrid.RowDefinitions.Count - 1);
          RGrid.Children.Add(c);
         
          // Put a query button in column 4.
          Button b_q = new Button() {Content = "Q"};
          b_q.Style = Resources["ButtonStyle1"] as Style;
          b_q.IsEnabled = Property[i].CanRead;
          // Copies i because a for-loop variable is shared by all iterations; capturing i would
          // make every button use its final value of 256.
          int iq = i;
          b_q.Click += (sender, e) => Register[iq].QueryValue();
          Grid.SetColumn(b_q, 3);
          Grid.SetRow(b_q, RGrid.RowDefinitions.Count - 1);
          RGrid.Children.Add(b_q);

          // Put an autoquery button in column 5.
          ToggleButton b_auto = new ToggleButton() {Content = "A"};
          b_auto.Style = Resources["ToggleButtonStyle1"] as Style;
          b_auto.IsEnabled = Property[i].CanRead;
          // Only sets the flag; AutoQueryServer does the querying on its next pass.
          b_auto.Click += (sender, e) => AutoQuery[iq] = b_auto.IsChecked.Value ;
          Grid.SetColumn(b_auto, 4);
          Grid.SetRow(b_auto, RGrid.RowDefinitions.Count - 1);
          RGrid.Children.Add(b_auto);


        }
      }
      
      // Applies the initial checkbox states to the rows and then starts the query loop, which is
      // cancelled when the window closes.
      Filter();
      AutoQueryTask = AutoQueryServer();
    }

    
    Control MakeControl(int i, Binding b) {
      
      // Decide what kind of control to make based on property value type.
      // Primitives are simple text boxes for editing.
      // Values are numbered in case other instances join the fray.
      
      Type pt = Property[i].PropertyType;
      Type rt = Nullable.GetUnderlyingType(pt);
      // Nullable types are edited as their underlying type, so int? is treated as int.
      rt = rt != null ? rt : pt;
      bool ro = !Property[i].CanWrite;
      Control c;

      if (rt == typeof(bool)) {
        if (ro) {
          c = new TextBox() {IsReadOnly = true, VerticalContentAlignment = VerticalAlignment.Center};
          c.SetBinding(TextBox.TextProperty, b);
        } else {
          c = new ComboBox() {ItemsSource = new[] {false, true}};
          c.Style = Resources["ComboBoxStyle1"] as Style;
          c.SetBinding(Selector.SelectedValueProperty, b);
        }
      } else if (rt.IsEnum) {
        if (ro) {
          c = new TextBox() {IsReadOnly = true, VerticalContentAlignment = VerticalAlignment.Center};
          c.SetBinding(TextBox.TextProperty, b);
        } else {
          c = new ComboBox() {ItemsSource = rt.GetEnumValues()};
          c.Style = Resources["ComboBoxStyle1"] as Style;
          c.SetBinding(Selector.SelectedValueProperty, b);
        }
      } else if (rt.IsArray || rt.IsValueType && !rt.IsPrimitive) {
        Button bc = new Button();
        bc.Click += (sender, e) => {
          // A closed window is no longer loaded, so it is replaced; an open one is restored if
          // minimised and brought to the front.
          if (Window[i] == null || !Window[i].IsLoaded) {
            Window[i] = new StructWindow(Device, Property[i], Register[i]);
            Window[i].Show();
          } else {
            if (Window[i].WindowState == WindowState.Minimized)
              Window[i].WindowState = WindowState.Normal;
            Window[i].Activate();
          }
        };
        c = bc;
        // The button caption is the bound value, shown through its string form.
        c.SetBinding(ContentProperty, b);
      } else if (rt == typeof(IPAddress)) {
        b.Converter = new IPAddressConverter();
        c = new TextBox() {IsReadOnly = ro, VerticalContentAlignment = VerticalAlignment.Center};
        c.SetBinding(TextBox.TextProperty, b);
        // Return commits the text and Escape reverts it; see TextBox_KeyDown.
        c.KeyDown += TextBox_KeyDown;
      } else if (rt == typeof(PhysicalAddress)) {
        b.Converter = new PhysicalAddressConverter();
        c = new TextBox() {IsReadOnly = ro, VerticalContentAlignment = VerticalAlignment.Center};
        c.SetBinding(TextBox.TextProperty, b);
        c.KeyDown += TextBox_KeyDown;
      } else {
        c = new TextBox() {IsReadOnly = ro, VerticalContentAlignment = VerticalAlignment.Center};
        c.SetBinding(TextBox.TextProperty, b);
        c.KeyDown += TextBox_KeyDown;
      }

      return c;
    }
    
    
    /// <summary>
    /// Return pushes the typed text into the device property; Escape reloads the text from the
    /// property, discarding the edit.
    /// </summary>
    private void TextBox_KeyDown(object sender, KeyEventArgs e) {
      BindingExpression be = ((TextBox) sender).GetBindingExpression(TextBox.TextProperty);
      if (e.Key == Key.Return)
        be.UpdateSource();
      else if (e.Key == Key.Escape)
        be.UpdateTarget();
    }

    private void Filter() {
      // A hidden row gets height 0 instead of being removed, so row numbers stay valid; rows
      // without a Tag are left unchanged.
      foreach (RowDefinition rd in RGrid.RowDefinitions) {
        if (rd.Tag != null) {
          GenericDevice.ValueAttribute va = (GenericDevice.ValueAttribute) rd.Tag;
          // ConfigValueAttribute is tested before DebugValueAttribute; any other value attribute
          // counts as operative.
          if (va is GenericDevice.ConfigValueAttribute)
            rd.Height = ConfigBox.IsChecked.Value ? GridLength.Auto : new GridLength(0);
          else if (va is GenericDevice.DebugValueAttribute)
            rd.Height = DebugBox.IsChecked.Value ? GridLength.Auto : new GridLength(0);
          else
            rd.Height = OperativeBox.IsChecked.Value ? GridLength.Auto : new GridLength(0);
        }
      }
    }
    private CancellationTokenSource AutoQueryCancel = new CancellationTokenSource();
    private Task AutoQueryTask;
    private bool[] AutoQuery = new bool[256];
    /// <summary>
    /// Called on the UI thread, so each pass after the await resumes there too. Cancelling the
    /// token makes the delay throw, which ends the loop and leaves AutoQueryTask cancelled.
    /// </summary>
    private async Task AutoQueryServer() {
      while (true) {
        for (int i = 0; i < 256; i++)
          if (AutoQuery[i])
            Register[i]?.QueryValue();
        await Task.Delay(1000, AutoQueryCancel.Token);
      }
    }

    private void HeartbeatBox_Click(object sender, RoutedEventArgs e) {
      Device.Heartbeat = HeartbeatBox.IsChecked.Value;
    }
    private void FilterBox_Click(object sender, RoutedEventArgs e) {
      Filter();
    }

    private void QueryAllButton_Click(object sender, RoutedEventArgs e) {
      Device.QueryAll();
    }
    private class IPAddressConverter : IValueConverter {
      public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
        return ((IPAddress) value)?.ToString();
      }
      public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
        // Text that does not parse returns UnsetValue, so the binding sets no value on the device.
        return IPAddress.TryParse((string) value, out IPAddress ip) ? ip : DependencyProperty.UnsetValue;
      }
    }
    private class PhysicalAddressConverter : IValueConverter {
      public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
        return ((PhysicalAddress) value)?.ToString();
      }
      public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
        try {
          // Parse throws on badly formed text, and the catch turns that into UnsetValue, as in the
          // IP converter.
          return PhysicalAddress.Parse((string) value);
        } catch {
          return DependencyProperty.UnsetValue;
        }
      }
    }

    private void Window_Closed(object sender, EventArgs e) {
      // Stops the query loop, then closes each struct window opened from this one, skipping empty
      // slots.
      AutoQueryCancel.Cancel();
      foreach (Window w in Window)
        w?.Close();
    }
  }
}
