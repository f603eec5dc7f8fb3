/*
 * Wraps an XmlDocument that keeps settings under a single root element, with file input and output
 * and typed attribute helpers. A new store is built from a root name, while a loaded store takes
 * the file's document element as Root. Save and Load place the file in a Megatester folder under
 * the user's local application data, and SaveToFile and LoadFromFile take a full path. The static
 * SetAttribute and TryGetAttribute overloads write and read values in the invariant culture, so a
 * file written under one locale parses under another.
 */
using System;
using System.IO;
using System.Xml;
using System.Globalization;

namespace Megatester {
    public class SettingsStore {

        public readonly XmlDocument Document;
        public readonly XmlElement Root;

        public SettingsStore(string name) {

            Document = new XmlDocument();
            Root = Document.CreateElement(name);
            Document.AppendChild(Root);
        }

        /// <summary>
        /// Used only by LoadFromFile; Root becomes the file's top element, whatever its name.
        /// </summary>
        private SettingsStore(XmlDocument document) {

            Document = document;
            Root = Document.DocumentElement;
        }

        public void Save(string filename) {

            string path = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Megatester");
            // CreateDirectory does nothing when the folder already exists, so every call can run
            // it.
            Directory.CreateDirectory(path);

            string full_path = Path.Combine(path, filename);
            SaveToFile(full_path);
        }

        public void SaveToFile(string filepath) {

            // StreamWriter overwrites any existing file, and the using block closes it once the
            // document is written.
            using (StreamWriter stream = new StreamWriter(filepath)) {
                Document.Save(stream);
            }
        }

        static public SettingsStore Load(string filename) {

            string path = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Megatester");
            // Creating the folder even when loading means a missing folder shows up as a
            // missing-file exception from LoadFromFile rather than a missing-directory one.
            Directory.CreateDirectory(path);

            string full_path = Path.Combine(path, filename);
            return LoadFromFile(full_path);
        }

        static public SettingsStore LoadFromFile(string filepath) {

            XmlDocument document = new XmlDocument();
            using (StreamReader stream = new StreamReader(filepath)) {
                document.Load(stream);
            }

            return new SettingsStore(document);
        }

        static public void SetAttribute(XmlElement node, string name, string value) {
            node.SetAttribute(name, value);
        }

        static public void SetAttribute(XmlElement node, string name, int value) {
            node.SetAttribute(name, value.ToString(CultureInfo.InvariantCulture));
        }

        static public void SetAttribute(XmlElement node, string name, double value) {
            // The invariant culture keeps 1.5 as "1.5" even where the local decimal separator is a
            // comma.
            node.SetAttribute(name, value.ToString(CultureInfo.InvariantCulture));
        }

        static public void SetAttribute(XmlElement node, string name, bool value) {
            // Writes "True" or "False"; bool.TryParse below accepts either case, so the value
            // reads back.
            node.SetAttribute(name, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Each TryGetAttribute calls its handler only when the attribute exists and, for the typed
        /// overloads, parses; otherwise the caller's current value stays as it was. This string
        /// overload passes even an empty value.
        /// </summary>
        static public void TryGetAttribute(XmlElement node, string name, TryGetStringAttributeHandler handler) {

            if (node.HasAttribute(name)) {
                handler(node.Attributes[name].Value);
            }
        }

        static public void TryGetAttribute(XmlElement node, string name, TryGetIntAttributeHandler handler) {

            // An attribute "12" calls handler(12), while "12.5" or "abc" fails to parse and calls
            // nothing; NumberStyles.Integer allows surrounding spaces and a sign.
            if (node.HasAttribute(name) && int.TryParse(node.Attributes[name].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)) {
                handler(value);
            }
        }

        static public void TryGetAttribute(XmlElement node, string name, TryGetDoubleAttributeHandler handler) {

            // NumberStyles.Float accepts an exponent, so "1e3" gives 1000, but it rejects
            // thousands separators such as "1,000".
            if (node.HasAttribute(name) && double.TryParse(node.Attributes[name].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)) {
                handler(value);
            }
        }

        static public void TryGetAttribute(XmlElement node, string name, TryGetBoolAttributeHandler handler) {

            if (node.HasAttribute(name) && bool.TryParse(node.Attributes[name].Value, out bool value)) {
                handler(value);
            }
        }

        public delegate void TryGetStringAttributeHandler(string value);

        public delegate void TryGetIntAttributeHandler(int value);

        public delegate void TryGetDoubleAttributeHandler(double value);

        public delegate void TryGetBoolAttributeHandler(bool value);
    }
}
