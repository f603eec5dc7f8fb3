/*
 * Holds one RC test outcome: pass or fail, resistance and capacitance, each nullable for "not
 * measured". Every set raises PropertyChanged, even when the value is unchanged, and RC_Control
 * redraws on these events. A result can be copied, written to an RC_Test XML element through
 * SettingsStore, and read back. Attributes are written only for non-null values, so a null
 * survives a round trip as an absent attribute.
 */
using System.ComponentModel;
using System.Diagnostics.Contracts;
using System.Xml;

namespace Megatester.RC_Test
{
    public class RC_TestResult : INotifyPropertyChanged
    {
        bool? Success_;
        public bool? Success
        {
            get => Success_;
            set
            {
                Success_ = value;
                OnPropertyChanged("Success");
            }
        }

        double? Resistance_;
        public double? Resistance
        {
            get => Resistance_;
            set
            {
                Resistance_ = value;
                OnPropertyChanged("Resistance");
            }
        }

        double? Capacitance_;
        public double? Capacitance
        {
            get => Capacitance_;
            set
            {
                Capacitance_ = value;
                OnPropertyChanged("Capacitance");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Copies the three values from data, or leaves all null when data is null; the setters
        /// fire PropertyChanged, but nothing can have subscribed yet.
        /// </summary>
        public RC_TestResult(RC_TestResult data = null)
        {
            if (data != null)
            {
                Success = data.Success;
                Resistance = data.Resistance;
                Capacitance = data.Capacitance;
            }
        }

        public XmlElement Xml(SettingsStore store)
        {
            // The element is created from the store's document so that it belongs to that document
            // and can be inserted there.
            XmlElement XmlRC = store.Document.CreateElement("RC_Test");
            if(Success != null)
                SettingsStore.SetAttribute(XmlRC, "Success", (bool)Success);
            if (Resistance != null)
                SettingsStore.SetAttribute(XmlRC, "Resistance", (double)Resistance);
            if (Capacitance != null)
                SettingsStore.SetAttribute(XmlRC, "Capacitance", (double)Capacitance);
            return XmlRC;
        }

        public static RC_TestResult FromXml(XmlElement e)
        {
            // Any other element name gives null rather than an exception, so callers must check
            // the result.
            if (e.Name != "RC_Test")
                return null;

            // Every property starts null and changes only if its lambda is called.
            RC_TestResult data = new RC_TestResult();
            SettingsStore.TryGetAttribute(e, "Success", (bool b) => data.Success = b);
            SettingsStore.TryGetAttribute(e, "Resistance", (double d) => data.Resistance = d);
            SettingsStore.TryGetAttribute(e, "Capacitance", (double d) => data.Capacitance = d);

            return data;
        }
    }
}
