/*
 * Holds a stroke test outcome: a pass/fail flag that may be unset, and an observable list of
 * strokes. It converts to and from an XML element through SettingsStore. Xml writes a StrokeTest
 * element whose StrokeData child holds one Stroke element per entry, and FromXml reads that same
 * shape back, so both must keep the same element and attribute names.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Xml;

namespace Megatester.StrokeTest
{
    public class StrokeTestResult : INotifyPropertyChanged
    {
        /// <summary>
        /// Null means no outcome yet. The setter raises PropertyChanged even when the new value
        /// equals the old one.
        /// </summary>
        private bool? Success_;
        public bool? Success
        {
            get { return Success_; }
            set { Success_ = value; OnPropertyChanged("Success"); }
        }
        public ObservableCollection<Stroke> StrokeData { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            // Copying the delegate to a local means a handler unsubscribing between the null check
            // and the call cannot cause a null invocation.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// With an argument, Success is taken from it and its strokes go into a new collection, so
        /// adding or removing strokes on one result leaves the other's list alone. Without an
        /// argument, the result has no outcome and no strokes.
        /// </summary>
        public StrokeTestResult(StrokeTestResult data = null)
        {
            if (data != null)
            {
                Success = data.Success;
                StrokeData = new ObservableCollection<Stroke>(data.StrokeData);
            }
            else
            {
                StrokeData = new ObservableCollection<Stroke>();
            }
        }

        public XmlElement Xml(SettingsStore store)
        {
            var result = store.Document.CreateElement("StrokeTest");
            // A null Success writes no attribute, so a freshly constructed result reads back from
            // this element with Success still null.
            if (Success != null)
            {
                SettingsStore.SetAttribute(result, "Success", Success.Value);
            }
            var data = store.Document.CreateElement("StrokeData");
            foreach (var s in StrokeData)
            {
                var stroke = store.Document.CreateElement("Stroke");
                // A missing voltage or elongation is written as an absent V or E attribute rather
                // than as a placeholder value.
                if (s.Voltage.HasValue) { SettingsStore.SetAttribute(stroke, "V", s.Voltage.Value); }
                if (s.Elongation.HasValue) { SettingsStore.SetAttribute(stroke, "E", s.Elongation.Value); }
                data.AppendChild(stroke);
            }
            result.AppendChild(data);
            return result;
        }

        public static StrokeTestResult FromXml(XmlElement e)
        {
            // Any other element name returns null instead of an empty result, so callers must
            // check for it.
            if (e.Name != "StrokeTest")
            {
                return null;
            }
            var result = new StrokeTestResult();

            SettingsStore.TryGetAttribute(e, "Success", (bool b) => { result.Success = b; });
            // Children other than StrokeData elements are skipped, as are non-Stroke children
            // inside them. Strokes from several StrokeData elements all go into the same list.
            foreach (var node0 in e.ChildNodes)
            {
                var e0 = node0 as XmlElement;
                if (e0 != null)
                {
                    if (e0.Name == "StrokeData")
                    {
                        foreach (var node1 in e0)
                        {
                            var e1 = node1 as XmlElement;
                            if (e1 != null && e1.Name == "Stroke")
                            {
                                var o = new Stroke();
                                SettingsStore.TryGetAttribute(e1, "V", (double v) => { o.Voltage = v; });
                                SettingsStore.TryGetAttribute(e1, "E", (double v) => { o.Elongation = v; });
                                // Each Stroke element adds one entry even when neither attribute
                                // was read, so the list length matches the number of Stroke
                                // elements.
                                result.StrokeData.Add(o);
                            }
                        }
                    }
                }
            }

            return result;
        }
    }
}
