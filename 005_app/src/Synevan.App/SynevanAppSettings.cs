/*
 * Keeps the per-user settings in one XML file: recent paths as RecentFile elements, and each
 * screen setting as a child of ScreenSettings named after its property and holding its converter's
 * invariant text. The constructor reads the file once, and Save rewrites it whole.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Synevan.App
{
    /// <summary>
    /// The application's settings, saved as XML in the user's application data folder: each screen setting as
    /// its invariant text (through its type converter), and the recent files.
    /// </summary>
    public class SynevanAppSettings : ISynevanAppSettings
    {
        private readonly string fileName;

        public SynevanAppSettings(string fileName)
        {
            this.fileName = fileName;
            RecentFiles = new ObservableCollection<string>();
            ScreenSettings = new SynevanCustomSettings();
            if (!File.Exists(fileName))
                return;
            // A failure while reading is swallowed, but what was read before it stays: with a bad
            // value for one property, the recent files and the properties converted before it keep
            // their loaded values.
            try
            {
                var root = XDocument.Load(fileName).Root;
                foreach (var file in root.Elements("RecentFile"))
                    RecentFiles.Add(file.Value);
                foreach (PropertyDescriptor p in TypeDescriptor.GetProperties(ScreenSettings))
                {
                    // A property with no element keeps its default, and so does every property
                    // when the file has no ScreenSettings element.
                    var value = root.Element("ScreenSettings")?.Element(p.Name);
                    if (value != null)
                        p.SetValue(ScreenSettings, p.Converter.ConvertFromInvariantString(value.Value));
                }
            }
            catch (Exception)
            {
                // unreadable settings: the defaults stand
            }
        }

        public IList<string> RecentFiles { get; private set; }
        public SynevanCustomSettings ScreenSettings { get; private set; }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            // Properties whose value is null are left out, so they reload as their defaults: a
            // LineThickness set to null is saved without an element and comes back as 2.
            new XElement("Settings",
                RecentFiles.Select(f => new XElement("RecentFile", f)),
                new XElement("ScreenSettings", TypeDescriptor.GetProperties(ScreenSettings).Cast<PropertyDescriptor>()
                    .Where(p => p.GetValue(ScreenSettings) != null)
                    .Select(p => new XElement(p.Name, p.Converter.ConvertToInvariantString(p.GetValue(ScreenSettings))))))
                .Save(fileName);
        }
    }
}
