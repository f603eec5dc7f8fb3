/*
 * Window that edits one device property, which may be a nested struct or array, as a grid of label
 * and editor rows. EnumFields flattens the current value into leaf fields; GenFields creates one
 * editor per leaf, and SetStructValues fills them. WriteButton_Click rebuilds the value with
 * GetStructValues, reading the editors back. Editors are tied to leaves only by their position in
 * the Control list, so every traversal must visit leaves in the same order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using PrileVel.Devices;


namespace PrileVel
{
	/// <summary>Displays a structure and allows its fields to be read or written.</summary>
	public partial class StructWindow : Window
	{
		public StructWindow(GenericDevice device, PropertyInfo p, GenericDevice.IUserRegister r)
		{
			InitializeComponent();

			Device   = device;
			Property = p;
			Register = r;
			QueryButton.IsEnabled = Property.CanRead;
			AutoQueryBox.IsEnabled = Property.CanRead;
			WriteButton.IsEnabled = Property.CanWrite;
			StructType = Nullable.GetUnderlyingType(Property.PropertyType) ?? Property.PropertyType;
			Device.PropertyChanged += Device_PropertyChanged;

			GenFields();
			SetStructValues();
			AutoQueryTask = AutoQueryServer();
		}

		private GenericDevice                 Device;
		private PropertyInfo                  Property;
		private Type                          StructType;
		private GenericDevice.IUserRegister   Register;
		private bool                          AutoQuery;
		private List<Control>                 Control      = new List<Control>();
		private Task                          AutoQueryTask;
		private CancellationTokenSource       AutoQueryCancel = new CancellationTokenSource();

		/// <summary>While AutoQuery is set to true, repeatedly queries the value of the associated register.</summary>
		private async Task AutoQueryServer()
		{
			while (true) {
				if (AutoQuery)
					Register.QueryValue();
				// Cancelling the token in Window_Closed makes this delay throw, which is the only
				// exit from the loop. The checkbox only decides whether a query is issued each
				// second.
				await Task.Delay(1000, AutoQueryCancel.Token);
			}
		}

		private delegate void FieldHandler(string name, Type t, object x);
		/// <summary>
		/// Depth-first walk that builds dotted, indexed names, expanding arrays per element and
		/// non-primitive value types per public field. Anything else goes to handler. For example,
		/// a property Cfg holding int[] Gains of length 2 yields leaves Cfg.Gains[0] and
		/// Cfg.Gains[1]. A null array yields no leaves.
		/// </summary>
		private void EnumFields(string prefix, Type t, Object x, FieldHandler handler)
		{
			if (t.IsArray)
			{
				if (x != null)
				{
					int i = 0;
					foreach (object item in (x as System.Collections.IEnumerable))
						EnumFields(String.Format("{0}[{1}]", prefix, i++), t.GetElementType(), item, handler);
				}
			}
			else
			{
				if (t.IsValueType && !t.IsPrimitive)
				{
					foreach (FieldInfo p in t.GetFields())
						EnumFields(prefix + "." + p.Name, p.FieldType, x == null ? null : p.GetValue(x), handler);
				}
				else
					handler(prefix, t, x);
			}
		}

		/// <summary>Generates a field editor for each structure field.</summary>
		private void GenFields()
		{
			// Each leaf gets a new auto-height row, and its editor is appended to Control in leaf
			// order.
			EnumFields(Property.Name, StructType, Property.GetValue(Device), (string name, Type t, object x) =>
			{
				RowDefinition r = new RowDefinition { Height = System.Windows.GridLength.Auto };
				SGrid.RowDefinitions.Add(r);

				Label l = new Label();
				l.Content = name;
				Grid.SetColumn(l, 0);
				Grid.SetRow(l, SGrid.RowDefinitions.Count - 1);
				SGrid.Children.Add(l);

				Control c = MakeControl(t, x);
				c.Margin = new System.Windows.Thickness(2);
				Control.Add(c);
				Grid.SetColumn(c, 1);
				Grid.SetRow(c, SGrid.RowDefinitions.Count - 1);
				SGrid.Children.Add(c);
			});
		}

		/// <summary>Create control for specified type.</summary>
		Control MakeControl(Type t, object x)
		{
			bool readonly_ = !Property.CanWrite;
			// Bool and enum leaves use a combo box whose selected value is the boxed leaf value
			// itself; all other leaves use a text box that is parsed on write.
			if (t == typeof(bool)) return new ComboBox { IsEnabled = !readonly_, VerticalContentAlignment = System.Windows.VerticalAlignment.Center, ItemsSource = new bool[] { false, true } };
			if (t.IsEnum)   return new ComboBox { IsEnabled = !readonly_, VerticalContentAlignment = System.Windows.VerticalAlignment.Center, ItemsSource = t.GetEnumValues() };
			var textbox = new TextBox { IsReadOnly = readonly_, VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
			textbox.KeyDown += TextBox_KeyDown;
			return textbox;
		}

		/// <summary>Restores the control's previous value on Esc key down.</summary>
		private void TextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			TextBox tb = (TextBox)sender;
			if (e.Key == System.Windows.Input.Key.Escape) tb.Undo();
		}

		/// <summary>Sets structure editor values to structure values.</summary>
		private void SetStructValues()
		{
			var controler = Control.GetEnumerator();
			EnumFields(Property.Name, StructType, Property.GetValue(Device), (string name, Type t, object x) =>
			{
				// If there are more leaves than editors, the extra leaves are skipped.
				if (!controler.MoveNext()) return;
				if (t == typeof(bool)) { ((ComboBox)controler.Current).SelectedValue = x; return; }
				if (t.IsEnum) { ((ComboBox)controler.Current).SelectedValue = x; return; }
				((TextBox)controler.Current).Text = x == null ? null : x.ToString();
			});
		}

		/// <summary>Get the value of a single composed structure field.</summary>
		private delegate object FieldValueGetter(Type t);
		/// <summary>
		/// Builds a fresh value of type t shaped like x, with each leaf value taken from g in
		/// traversal order. Arrays keep x's length and a null array stays null. Structs are created
		/// and filled field by field through the boxed object.
		/// </summary>
		private object GetStructValues(Type t, Object x, FieldValueGetter g)
		{
			Object result = null;
			if (t.IsArray)
			{
				if (x != null)
				{
					result = Array.CreateInstance(t.GetElementType(), (x as Array).Length);
					int i = 0;
					foreach (object item in (x as System.Collections.IEnumerable))
						(result as Array).SetValue(GetStructValues(t.GetElementType(), item, g), i++);
				}
			}
			else
			{
				if (t.IsValueType && !t.IsPrimitive)
				{
					result = Activator.CreateInstance(t);
					foreach (FieldInfo p in t.GetFields())
						p.SetValue(result, GetStructValues(p.FieldType, x == null ? null : p.GetValue(x), g));
					}
				else
					result = g(t);
			}
			return result;
		}

		/// <summary>Querie the value of the device register and updates simultaneously the structure editor.</summary>
		private async void QueryButton_Click(object sender, RoutedEventArgs e)
		{
			Register.QueryValue();
			// NextValue is awaited so that the editors refresh only after the queried value
			// arrives.
			await Register.NextValue();
			SetStructValues();
		}

		private void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == Property.Name)
			{
				// If construction built no rows, for example because an array was null, they are
				// generated from the first reported value.
				if (Control.Count == 0) GenFields();
				SetStructValues();
			}
		}

		/// <summary>Writes the structure values to the device register.</summary>
		private void WriteButton_Click(object sender, RoutedEventArgs e)
		{
			var controler = Control.GetEnumerator();
			try
			{
				// Every leaf is parsed while the new value is built, before SetValue runs. A parse
				// error therefore leaves the property untouched and only shows a message.
				Property.SetValue(Device, GetStructValues(StructType, Property.GetValue(Device),
					t =>
					{
						object x = null;
						if (!controler.MoveNext()) return x;
						// Text is parsed with the current culture, which matches the ToString used
						// to fill the boxes.
						if (t == typeof(bool)) x = ((ComboBox)controler.Current).SelectedValue;
						else if (t.IsEnum)     x = ((ComboBox)controler.Current).SelectedValue;
						else if (t == typeof(byte))   x = Byte.Parse(((TextBox)controler.Current).Text);
						else if (t == typeof(sbyte))  x = SByte.Parse(((TextBox)controler.Current).Text);
						else if (t == typeof(short))  x = Int16.Parse(((TextBox)controler.Current).Text);
						else if (t == typeof(ushort)) x = UInt16.Parse(((TextBox)controler.Current).Text);
						else if (t == typeof(int))    x = Int32.Parse(((TextBox)controler.Current).Text);
						else if (t == typeof(uint))   x = UInt32.Parse(((TextBox)controler.Current).Text);
						else if (t == typeof(float))  x = Single.Parse(((TextBox)controler.Current).Text);
						else if (t == typeof(double)) x = Double.Parse(((TextBox)controler.Current).Text);
						return x;
					}));
			}
			catch (Exception ex) when (ex is FormatException || ex is OverflowException)
			{
				MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		private void Window_Closed(object sender, EventArgs e)
		{
			// Unsubscribing removes the device's event reference to this window, so a closed
			// window is no longer updated.
			AutoQueryCancel.Cancel();
			Device.PropertyChanged -= Device_PropertyChanged;
		}

		private void AutoQueryBox_Click(object sender, RoutedEventArgs e)
		{
			AutoQuery = AutoQueryBox.IsChecked.Value;
		}
	}
}
