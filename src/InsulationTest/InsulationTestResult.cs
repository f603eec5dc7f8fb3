/*
 * Holds the outcome of one insulation measurement as three nullable values: pass or fail,
 * resistance and voltage. Every assignment raises PropertyChanged, so a bound window can refresh.
 * The copy constructor lets an editor work on a duplicate. Xml and FromXml convert the values to
 * and from an "InsulationTest" element through SettingsStore helpers, and a null value stands for
 * a value that was not recorded.
 */
using Megatester.Common;
using System.ComponentModel;
using System.Xml;

namespace Megatester.InsulationTest
{
    public class InsulationTestResult : INotifyPropertyChanged
    {
        private bool? Success_;
        public bool? Success
        {
            get => Success_;
            set
            {
                Success_ = value;
                OnPropertyChanged(nameof(Success));
            }
        }

        private double? Resistance_;
        public double? Resistance
        {
            get => Resistance_;
            set
            {
                Resistance_ = value;
                OnPropertyChanged(nameof(Resistance));
            }
        }

        private double? Voltage_;
        public double? Voltage
        {
            get => Voltage_;
            set
            {
                Voltage_ = value;
                OnPropertyChanged(nameof(Voltage));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// With a null argument all three values stay null; otherwise each is copied through its
        /// setter, which raises PropertyChanged while no handler can be attached yet.
        /// </summary>
        public InsulationTestResult(InsulationTestResult data = null)
        {
            if (data != null)
            {
                Success = data.Success;
                Resistance = data.Resistance;
                Voltage = data.Voltage;
            }
        }

        /// <summary>
        /// Null values get no attribute at all, so an element produced here and read back by
        /// FromXml restores them as null.
        /// </summary>
        public XmlElement Xml(SettingsStore store)
        {
            XmlElement e = store.Document.CreateElement("InsulationTest");
            if (Success.HasValue) SettingsStore.SetAttribute(e, "Success", Success.Value);
            if (Resistance.HasValue) SettingsStore.SetAttribute(e, "Resistance", Resistance.Value);
            if (Voltage.HasValue) SettingsStore.SetAttribute(e, "Voltage", Voltage.Value);
            return e;
        }
        /// <summary>
        /// Returns null for an element with any other name. The result starts with all three values
        /// null, and each delegate fills in one property from its attribute.
        /// </summary>
        public static InsulationTestResult FromXml(XmlElement e)
        {
            if (e.Name != "InsulationTest") return null;

            InsulationTestResult result = new InsulationTestResult();
            SettingsStore.TryGetAttribute(e, "Success", delegate (bool b) { result.Success = b; });
            SettingsStore.TryGetAttribute(e, "Resistance", delegate (double d) { result.Resistance = d; });
            SettingsStore.TryGetAttribute(e, "Voltage", delegate (double d) { result.Voltage = d; });

            return result;
        }
    }
}
