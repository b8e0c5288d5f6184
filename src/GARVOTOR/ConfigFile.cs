using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace GARVOTOR
{
    /// <summary>
    /// A settings file: keyed values in named sections, saved as XML with the device, the type
    /// "settings" and the version. Numbers are written and read culture-invariant.
    /// </summary>
    public class ConfigFile
    {
        private XElement root = new XElement("config");

        public string xmlDevice { get; private set; }
        public string xmlType { get; private set; }
        public double xmlVersion { get; private set; }

        /// <summary>
        /// With replace false a key already held keeps its value.
        /// </summary>
        public void Add(string section, string key, string value, bool replace = true)
        {
            XElement element = Find(section, key);
            if (element != null)
            {
                if (replace)
                    element.SetAttributeValue("value", value);
                return;
            }
            XElement sectionElement = root.Elements("section").FirstOrDefault(s => (string)s.Attribute("name") == section);
            if (sectionElement == null)
            {
                sectionElement = new XElement("section", new XAttribute("name", section));
                root.Add(sectionElement);
            }
            sectionElement.Add(new XElement("key", new XAttribute("name", key), new XAttribute("value", value)));
        }

        public void Add(string section, string key, int value, bool replace = true)
        {
            Add(section, key, value.ToString(CultureInfo.InvariantCulture), replace);
        }

        public void Add(string section, string key, float value, bool replace = true)
        {
            Add(section, key, value.ToString(CultureInfo.InvariantCulture), replace);
        }

        public void Add(string section, string key, bool value, bool replace = true)
        {
            Add(section, key, value.ToString(), replace);
        }

        public void Save(string fileName, string device, double version)
        {
            root.SetAttributeValue("device", device);
            root.SetAttributeValue("type", "settings");
            root.SetAttributeValue("version", version.ToString("0.0", CultureInfo.InvariantCulture));
            root.Save(fileName);
        }

        /// <summary>
        /// Returns false for a missing or malformed file.
        /// </summary>
        public bool LoadFromFile(string fileName)
        {
            try
            {
                root = XElement.Load(fileName);
            }
            catch (Exception e) when (e is IOException || e is XmlException || e is UnauthorizedAccessException)
            {
                return false;
            }
            xmlDevice = (string)root.Attribute("device");
            xmlType = (string)root.Attribute("type");
            double version;
            double.TryParse((string)root.Attribute("version"), NumberStyles.Float, CultureInfo.InvariantCulture, out version);
            xmlVersion = version;
            return true;
        }

        public string GetValue(string section, string key, string defaultValue)
        {
            XElement element = Find(section, key);
            return element == null ? defaultValue : (string)element.Attribute("value");
        }

        public int GetValue(string section, string key, int defaultValue)
        {
            int value;
            return int.TryParse(GetValue(section, key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public float GetValue(string section, string key, float defaultValue)
        {
            float value;
            return float.TryParse(GetValue(section, key, null), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public bool GetValue(string section, string key, bool defaultValue)
        {
            bool value;
            return bool.TryParse(GetValue(section, key, null), out value) ? value : defaultValue;
        }

        private XElement Find(string section, string key)
        {
            return root.Elements("section").Where(s => (string)s.Attribute("name") == section)
                .Elements("key").FirstOrDefault(k => (string)k.Attribute("name") == key);
        }
    }
}
