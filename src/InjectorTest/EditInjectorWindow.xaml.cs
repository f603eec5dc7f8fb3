/*
 * Dialog for one injector in a list. The owner sets TotalRows, CurrentRow and InjectorNumber and
 * subscribes to the move-up, move-down and delete events; the window only raises these events and
 * changes no list itself. Control texts come from the shared Lang instance and are refreshed on
 * each of its property changes while the window is loaded. When no modifier is held and focus is
 * outside a text box, the Up, Down and X keys act like the matching buttons.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Megatester.InjectorTest
{
  public partial class EditInjectorWindow: Window
  {
    public int TotalRows;

    private int CurrentRow_;
    /// <summary>
    /// The setter enables the move buttons according to position, reading TotalRows, so TotalRows
    /// must be set first. For example, with TotalRows 3, row 0 disables Up, row 2 disables Down,
    /// and row 1 enables both.
    /// </summary>
    public int CurrentRow {
      get { return CurrentRow_; }
      set {
        CurrentRow_ = value;
        MoveUpButton.IsEnabled = CurrentRow_ > 0;
        MoveDownButton.IsEnabled = CurrentRow_ < TotalRows - 1;
      }
    }

    public string InjectorNumber { get; set; }

    public delegate void MoveUpHandler();
    public event MoveUpHandler MoveUpEvent;
    public delegate void MoveDownHandler();
    public event MoveDownHandler MoveDownEvent;
    public delegate void DeleteInjectorHandler();
    public event DeleteInjectorHandler DeleteInjectorEvent;

    private Lang Lang = Lang.Get();

    public EditInjectorWindow()
    {
      InitializeComponent();
      // Bindings in the XAML resolve against this window's own properties.
      DataContext = this;
      Loaded += (object sender, RoutedEventArgs e) => {
        LanguageUpdated();
        // Subscribing on Loaded and unsubscribing on Unloaded keeps the shared Lang event from
        // holding on to a closed window.
        Lang.PropertyChanged += Lang_PropertyChanged;
      };
      Unloaded += (object sender, RoutedEventArgs e) => {
        Lang.PropertyChanged -= Lang_PropertyChanged;
      };
    }

    private void Lang_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      LanguageUpdated();
    }
    #region events

    private void MoveUpButton_Click(object sender, RoutedEventArgs e)
    {
      MoveUpEvent?.Invoke();
    }
    private void MoveDownButton_Click(object sender, RoutedEventArgs e)
    {
      MoveDownEvent?.Invoke();
    }
    private void DeleteInjectorButton_Click(object sender, RoutedEventArgs e)
    {
      // Only a Yes answer raises the delete event and closes the window. The event fires before
      // Close, so its handlers run while the window is still open.
      if (MessageBox.Show(string.Format(Lang["Remove injector {0}?"], InjectorNumber), Lang["Warning"], MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
        DeleteInjectorEvent?.Invoke();
        Close();
      }
    }
    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
      // For a window opened with ShowDialog, setting DialogResult closes it and gives true to the
      // caller.
      DialogResult = true;
    }
    #endregion

    private void LanguageUpdated()
    {
      Title = Lang["Injector"];
      OkButton.Content = Lang["Ok"];
      CancelButton.Content = Lang["Cancel"];
      // The bracketed prefixes name the keyboard shortcuts handled in Window_KeyDown.
      MoveUpButton.ToolTip = "[↑] " + Lang["MoveInjectorUp"];
      MoveDownButton.ToolTip = "[↓] " + Lang["MoveInjectorDown"];
      DeleteInjectorButton.ToolTip = "[X] " + Lang["RemoveInjector"];
      NumberLabel.Content = Lang["InjectorNumberLabel"];
      PositionLabel.Content = Lang["InjectorPositionLabel"];
      TitleLabel.Content = Lang["InjectorInformationTitle"];
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
      // Ignore key presses in textboxes
      if (e.OriginalSource is TextBox) return;

      // Shortcuts run the same Click handlers, and each one checks IsEnabled first, so the
      // first-row and last-row limits set by CurrentRow still apply.
      if (e.KeyboardDevice.Modifiers == ModifierKeys.None) {
        switch (e.Key) {
          case Key.Up:
            if (MoveUpButton.IsEnabled) {
              MoveUpButton_Click(MoveUpButton, new RoutedEventArgs());
              e.Handled = true;
            }
            break;
          case Key.Down:
            if (MoveDownButton.IsEnabled) {
              MoveDownButton_Click(MoveDownButton, new RoutedEventArgs());
              e.Handled = true;
            }
            break;
          case Key.X:
            if (DeleteInjectorButton.IsEnabled) {
              DeleteInjectorButton_Click(DeleteInjectorButton, new RoutedEventArgs());
              e.Handled = true;
            }
            break;
        }
      }
    }
  }
}
