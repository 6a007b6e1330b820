/*
 * A named parameter set, compared and hashed by its name alone, with a loader that builds several
 * such sets from an XML stream. For each DesignApproach element, ImportDefaultScenarios clones the
 * given default approach's parameters and then lets the element override them, so any property the
 * XML leaves out keeps the default's value.
 */
namespace Synevan.Data
{
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Xml;
    using Synevan.Parameters;

    public class DesignApproach
    {
        public string Name { get; set; }

        public bool IsDefault { get; set; }

        public SynevanParameters Parameters { get; set; }

        public DesignApproach()
        {
            Name = "unnamed";
            IsDefault = false;
            Parameters = new SynevanParameters();
        }

        public DesignApproach(string name, bool isDefault)
        {
            Name = name;
            IsDefault = isDefault;
            Parameters = new SynevanParameters();
        }

        public static List<DesignApproach> ImportDefaultScenarios(Stream stream, DesignApproach defaultApproach)
        {
            var returnApproaches = new List<DesignApproach>();
            try
            {
                var xmlDoc = new XmlDocument();
                // With a null resolver the document's external entities and DTD references are not
                // fetched during loading.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(stream);

                var xmlRoot = xmlDoc.DocumentElement;
                // A root other than DesignApproaches yields an empty list. Any exception in the
                // loop, such as a missing Name or IsDefault attribute, an unparsable boolean or
                // malformed XML, yields null instead, so callers must handle both results.
                if (xmlRoot == null || xmlRoot.Name != "DesignApproaches") return returnApproaches;

                foreach (XmlElement element in xmlRoot.GetElementsByTagName("DesignApproach"))
                {
                    var approachName = element.Attributes["Name"].InnerText;
                    var approachIsDefault = bool.Parse(element.Attributes["IsDefault"].InnerText);

                    // Cloning keeps each imported approach from sharing, and then overwriting, the
                    // default's parameter object.
                    var newApproach = new DesignApproach(approachName, approachIsDefault) {
                            Parameters = (SynevanParameters)defaultApproach.Parameters.Clone()
                        };

                    newApproach.Parameters.ReadPropertyValuesFromXml(element);
                    returnApproaches.Add(newApproach);
                }
                return returnApproaches;
            }
            catch
            {
                return null;
            }
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Only Name is compared, which matches GetHashCode. Two approaches with the same name but
        /// different parameters therefore count as equal in lists and dictionaries.
        /// </summary>
        public override bool Equals(object obj)
        {
            var approach = obj as DesignApproach;

            if (approach == null) return false;

            return Name.Equals(approach.Name);
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }
    }
}
