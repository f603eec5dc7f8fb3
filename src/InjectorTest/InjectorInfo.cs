/*
 * Holds an injector's number, notifies bindings when it changes, and converts to and from an
 * "Info" XML element through SettingsStore.
 */
using System.ComponentModel;
using System.Xml;

namespace Megatester.InjectorTest
{
  public class InjectorInfo: INotifyPropertyChanged
  {
    private string Number_;
    public string Number {
      get { return Number_; }
      set {
        Number_ = value;
        OnPropertyChanged("Number");
      }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    protected void OnPropertyChanged(string name)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public XmlElement Xml(SettingsStore store)
    {
      XmlElement e = store.Document.CreateElement("Info");
      SettingsStore.SetAttribute(e, "Number", Number);
      return e;
    }

    public static InjectorInfo FromXml(XmlElement e)
    {
      // An element with any other name yields null rather than an exception. Number is assigned
      // only inside the callback passed to TryGetAttribute.
      if (e.Name != "Info") return null;

      InjectorInfo result = new InjectorInfo();
      SettingsStore.TryGetAttribute(e, "Number", (string s) => { result.Number = s; });
      return result;
    }
  }
}
