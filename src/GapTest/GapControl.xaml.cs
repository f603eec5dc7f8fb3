/*
 * User control that shows one gap test result as a tile. Its border and background reflect the
 * mouse hover, an external highlight flag or the result's pass/fail state, and a label shows the
 * measured gap. Assigning Data subscribes to that result's change notifications, so any later
 * change re-runs Update. Language changes are subscribed only while the control is loaded and
 * refresh the tooltip and the label text.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using Megatester;
using Megatester.GapTest;

namespace Megatester.GapTest
{
	/// <summary>
	/// Interaction logic for GapControl.xaml
	/// </summary>
	public partial class GapControl : UserControl
	{
		/// <summary>
		/// The default brush and thickness fields are filled in the constructor from the XAML
		/// Border, so they can be restored when the hover or highlight ends.
		/// </summary>
		Brush DefaultBackgroundBrush;
		Brush HighlightBackgroundBrush = (Brush)Application.Current.Resources["TestIconHighlightBackgroundBrush"];
		Brush HighlightBorderBrush = (Brush)Application.Current.Resources["TestIconHighlightBorderBrush"];
		Thickness HighlightBorderThickness = (Thickness)Application.Current.Resources["TestIconHighlightBorderThickness"];
		Brush DefaultBorderBrush;
		Thickness DefaultBorderThickness;
		Brush SuccessBackgroundBrush = (Brush)Application.Current.Resources["TestIconSuccessBackgroundBrush"];
		Brush FailureBackgroundBrush = (Brush)Application.Current.Resources["TestIconFailureBackgroundBrush"];
		bool Tracked;

		GapTestResult Data_;
		public GapTestResult Data
		{
			get { return Data_; }
			set
			{
				// Detaches from the previous result before the swap, so a replaced result no
				// longer updates this tile.
				if (Data_ != null)
				{
					Data_.PropertyChanged -= Data_PropertyChanged;
				}
				Data_ = value;

				if (Data_ != null)
				{
					Data.PropertyChanged += Data_PropertyChanged;
				}

				Update();
			}
		}

		private Lang Lang = Lang.Get();

		public GapControl()
		{
			InitializeComponent();
			// Must run after InitializeComponent, because Border only exists once the XAML has
			// been loaded.
			DefaultBackgroundBrush = Border.Background;
			DefaultBorderBrush = Border.BorderBrush;
			DefaultBorderThickness = Border.BorderThickness;
			DataContext = this;
			LanguageUpdated();

			Loaded += (object sender, RoutedEventArgs e) =>
					  {
						  Lang.PropertyChanged += Lang_PropertyChanged;
					  };
			Unloaded += (object sender, RoutedEventArgs e) =>
					  {
						  Lang.PropertyChanged -= Lang_PropertyChanged;
					  };
		}

		private void Lang_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			LanguageUpdated();
		}

		private void UpdateBackground()
		{
			// Hover or highlight wins over the result colour, and the early return keeps the
			// highlight background in place.
			if (Tracked || Highlighted)
			{
				Border.Background = HighlightBackgroundBrush;

				Border.BorderBrush = HighlightBorderBrush;
				Border.BorderThickness = HighlightBorderThickness;
				return;
			}
			else
			{
				Border.BorderThickness = DefaultBorderThickness;
				Border.BorderBrush = DefaultBorderBrush;
			}

			if (Data?.Success == null)
			{
				Border.Background = DefaultBackgroundBrush;
			}
			else if (Data.Success == true)
			{
				Border.Background = SuccessBackgroundBrush;
			}
			else
			{
				Border.Background = FailureBackgroundBrush;
			}
		}

		private void Update()
		{
			UpdateBackground();

			// Values are multiplied by 1,000,000 for display, so 0.0000123 shows as 12.3. Anything
			// above 0.0000999, which is 99.9 after scaling, shows only the capped text, and a
			// missing or NaN value shows dashes.
			if (Data?.Gap == null || double.IsNaN((double)Data.Gap))
			{
				DBox.Content = $"D = --.- {Lang["um"]}";
			}
			else if (Data.Gap > 0.0000999)
			{
				DBox.Content = $"D > 99.9 {Lang["um"]}";
			}
			else
			{
				DBox.Content = string.Format(System.Globalization.CultureInfo.InvariantCulture, "D = {0:0.0} {1}", Data.Gap * 1000000, Lang["um"]);
			}
		}

		private void Data_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			Update();
		}

		protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs e)
		{
			base.OnMouseEnter(e);
			Tracked = true;
			UpdateBackground();
		}

		protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
		{
			base.OnMouseLeave(e);
			Tracked = false;
			UpdateBackground();
		}

		bool Highlighted_;
		public bool Highlighted
		{
			get { return Highlighted_; }
			set
			{
				Highlighted_ = value;
				UpdateBackground();
			}
		}

		void LanguageUpdated()
		{
			Border.ToolTip = "[G] [1..8] " + Lang["GapTestTitle"];
			Update();
		}
	}
}
