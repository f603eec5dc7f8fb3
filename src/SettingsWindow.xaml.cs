/*
 * A settings window that shows localized Title and Close text and switches Lang.Current from three
 * language buttons. Text is refreshed on load and again on every Lang PropertyChanged, and the
 * subscription lasts only from Loaded to Unloaded.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using PrileVel;

namespace Megatester {
    public partial class SettingsWindow : Window {

        private Lang Lang = Lang.Get();

        public SettingsWindow() {

            InitializeComponent();

            Loaded += delegate(System.Object sender, RoutedEventArgs e) {

                // Refreshing before subscribing makes the first display already translated.
                LanguageUpdated();
                Lang.PropertyChanged += Lang_PropertyChanged;
            };

            Unloaded += delegate (System.Object sender, RoutedEventArgs e) {

                // Detaching here stops Lang's event from keeping a reference to this window once
                // it is unloaded.
                Lang.PropertyChanged -= Lang_PropertyChanged;
            };
        }

        private void Lang_PropertyChanged(object sender, PropertyChangedEventArgs e) {

            // Any property change causes a full refresh, whatever property it names.
            LanguageUpdated();
        }

        private void UA_Button_Click(object sender, RoutedEventArgs e) {

            // The window text is not changed here; it refreshes through Lang_PropertyChanged.
            Lang.Current = "UA";
        }

        private void RU_Button_Click(object sender, RoutedEventArgs e) {

            Lang.Current = "RU";
        }

        private void EN_Button_Click(object sender, RoutedEventArgs e) {

            Lang.Current = "EN";
        }

        private void LanguageUpdated() {

            Title = Lang["Settings"];
            CancelButton.Content = Lang["Close"];
        }

        private void Ex_Button_Click(object sender, RoutedEventArgs e) {
        }
    }
}
