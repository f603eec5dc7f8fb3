/*
 * Shows one RC test result as a tile: resistance and capacitance text in RBox and CBox, a
 * background for pass, fail or no result, and a highlight while the pointer is over it or
 * Highlighted is set. Update redraws both labels and the background. It runs when Data is
 * replaced, when the current result raises PropertyChanged, and when Lang reports a change. Mouse
 * and Highlighted changes run only UpdateBackground, which restores the default brushes captured
 * after InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Megatester.RC_Test
{
    public partial class RC_Control : UserControl
    {
        /// <summary>
        /// These hold the Border values built from the markup, so leaving the highlight puts back
        /// whatever the XAML set.
        /// </summary>
        Brush DefaultBackgroundBrush;
        Brush DefaultBorderBrush;
        Thickness DefaultBorderThickness;
        /// <summary>
        /// True between OnMouseEnter and OnMouseLeave; either this or Highlighted switches the
        /// highlight on.
        /// </summary>
        bool Tracked;
        /// <summary>
        /// The highlight and result brushes are read once from application-wide resources when the
        /// control is constructed.
        /// </summary>
        Brush HighlightBackgroundBrush = (Brush)Application.Current.Resources["TestIconHighlightBackgroundBrush"];
        Brush HighlightBorderBrush = (Brush)Application.Current.Resources["TestIconHighlightBorderBrush"];
        Thickness HighlightBorderThickness = (Thickness)Application.Current.Resources["TestIconHighlightBorderThickness"];
        Brush SuccessBackgroundBrush = (Brush)Application.Current.Resources["TestIconSuccessBackgroundBrush"];
        Brush FailureBackgroundBrush = (Brush)Application.Current.Resources["TestIconFailureBackgroundBrush"];

        Megatester.Lang Lang = Megatester.Lang.Get();

        public RC_Control()
        {
            InitializeComponent();
            // This must follow InitializeComponent, since Border exists only after it.
            DefaultBackgroundBrush = Border.Background;
            DefaultBorderBrush = Border.BorderBrush;
            DefaultBorderThickness = Border.BorderThickness;
            this.DataContext = this;
            // Data is still null here, so the labels start as the placeholder text.
            LanguageUpdated();
            // Adding on Loaded and removing on Unloaded pairs each subscription with a removal, so
            // an unloaded tile is not redrawn by language changes.
            this.Loaded += (sender, e) => this.Lang.PropertyChanged += Lang_PropertyChanged;
            this.Unloaded += (sender, e) => this.Lang.PropertyChanged -= Lang_PropertyChanged;
        }

        private void Lang_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            LanguageUpdated();
        }

        void UpdateBackground()
        {
            // The highlight wins over the result colour, which shows only when neither the pointer
            // nor Highlighted is active.
            if (Tracked || Highlighted)
            {
                Border.Background = HighlightBackgroundBrush;
                Border.BorderBrush = HighlightBorderBrush;
                Border.BorderThickness = HighlightBorderThickness;
            }
            else
            {
                Border.BorderThickness = DefaultBorderThickness;
                Border.BorderBrush = DefaultBorderBrush;
                // A null Data and a null Success both reach default and get the plain background.
                switch (Data?.Success)
                {
                    case true:
                        Border.Background = SuccessBackgroundBrush;
                        break;
                    case false:
                        Border.Background = FailureBackgroundBrush;
                        break;
                    default:
                        Border.Background = DefaultBackgroundBrush;
                        break;
                }
            }
        }

        void Update()
        {
            UpdateBackground();

            // Resistance is in ohms and shown in kilo-ohms as three whole digits. For example,
            // 47_200 becomes 47.2 and prints "R = 047". Above 999_000 it prints "R > 999", and
            // below 1_000 it prints "R < 001".
            if (Data?.Resistance == null || double.IsNaN((double)Data.Resistance))
                RBox.Content = $"R = --- {this.Lang["kohm"]}";
            else if (Data.Resistance > 999_000)
                RBox.Content = $"R > 999 {this.Lang["kohm"]}";
            else if (Data.Resistance >= 1_000)
                RBox.Content = string.Format(System.Globalization.CultureInfo.InvariantCulture, "R = {0:000} {1}", Data.Resistance * 0.001, this.Lang["kohm"]);
            else
                RBox.Content = $"R < 001 {this.Lang["kohm"]}";

            // Capacitance is in farads and shown in microfarads with two decimals: 2.2e-6 prints
            // "C = 2.20". Values above 9.99e-6 or below 1e-8 (0.01 µF) print the bounded forms.
            // The invariant culture keeps the decimal point a dot.
            if (Data?.Capacitance == null || double.IsNaN((double)Data.Capacitance))
                CBox.Content = $"C = -.-- {this.Lang["uF"]}";
            else if (Data.Capacitance > 9.99e-6)
                CBox.Content = $"C > 9.99 {this.Lang["uF"]}";
            else if (Data.Capacitance >= 1e-8)
                CBox.Content = string.Format(System.Globalization.CultureInfo.InvariantCulture, "C = {0:0.00} {1}", Data.Capacitance * 1e+6, this.Lang["uF"]);
            else
                CBox.Content = $"C < 0.01 {this.Lang["uF"]}";
        }

        RC_TestResult Data_;
        public RC_TestResult Data
        {
            get => Data_;
            set
            {
                // Detaching from the old result before attaching to the new one means only the
                // current result can trigger Update.
                if (Data_ != null)
                    Data_.PropertyChanged -= Data_PropertyChanged;
                Data_ = value;
                if (Data_ != null)
                    Data.PropertyChanged += Data_PropertyChanged;
                Update();
            }
        }

        /// <summary>
        /// Any property change redraws everything, not just the value that changed.
        /// </summary>
        private void Data_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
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
            get => Highlighted_;
            set
            {
                // There is no equality check, so every assignment repaints.
                Highlighted_ = value;
                UpdateBackground();
            }
        }

        void LanguageUpdated()
        {
            // The tooltip and the unit labels both come from Lang, so both are rebuilt here.
            Border.ToolTip = $"[C] [1..8] {this.Lang["RC_TestTitle"]}";
            Update();
        }
    }
}
