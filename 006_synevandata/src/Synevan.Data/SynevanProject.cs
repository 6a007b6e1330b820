using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Synevan.Localize;
using Synevan.Parameters;
using Synevan.Shared;

namespace Synevan.Data
{
    /// <summary>
    /// A project: materials, project settings, design approaches and the stages.
    /// </summary>
    public class SynevanProject : IXmlSerializable
    {
        #region Static

        /// <summary>Gets or sets the project open in the application.</summary>
        public static SynevanProject Current { get; set; }

        /// <summary>Gets or sets the extension of project files of the running program.</summary>
        public static string DefaultExtension { get; set; }

        /// <summary>Gets or sets the project parameter descriptors.</summary>
        public static SynevanParameters DefaultProjectParameters { get; set; }

        /// <summary>Gets or sets the design approach that holds the descriptors of the partial factors of every design approach.</summary>
        public static DesignApproach DefaultDesignApproach { get; set; }

        /// <summary>Gets or sets the design approaches a new project starts with.</summary>
        public static List<DesignApproach> DefaultDesignApproaches { get; set; }

        /// <summary>Gets or sets the default material library.</summary>
        public static MaterialLibrary DefaultMaterials { get; set; }

        /// <summary>Gets or sets the tracer of user actions on projects.</summary>
        public static ITracer Tracer { get; set; }

        /// <summary>
        /// Empty defaults until LoadXmlResources replaces them; Current stays null.
        /// </summary>
        static SynevanProject()
        {
            DefaultExtension = ".g2x";
            DefaultProjectParameters = new SynevanParameters();
            DefaultDesignApproach = new DesignApproach();
            DefaultDesignApproaches = new List<DesignApproach>();
            DefaultMaterials = new MaterialLibrary();
            Tracer = new HookerTracer();
        }

        /// <summary>
        /// Loads the settings a program reads at start-up (e.g. G2AnalysisRunner.ReadXmlResources): the project parameter descriptors,
        /// the stage parameter descriptors per analysis type, the material types, the design approaches and the default materials.
        /// New projects, stages and materials, and the projects read afterwards, take their descriptors and defaults from here.
        /// </summary>
        /// <param name="resources">The XML text of each resource.</param>
        public static void LoadXmlResources(Dictionary<EXmlResource, byte[]> resources)
        {
            // Each registry is replaced, not merged, so descriptors and types absent from the new
            // XML are gone. Every EXmlResource key used here must be present, or the lookup throws
            // KeyNotFoundException.
            DefaultProjectParameters = new SynevanParameters();
            DefaultProjectParameters.ReadPropertyDescriptorsFromXml(ReadXmlRoot(resources[EXmlResource.ProjectSettings]));

            Stage.StageSettingsPerType.Clear();
            foreach (XmlElement group in ReadXmlRoot(resources[EXmlResource.StageSettings]).GetElementsByTagName("AnalysisType"))
            {
                var settings = new SynevanParameters();
                settings.ReadPropertyDescriptorsFromXml(group);
                // Keyed by the name Enum.Parse gives, so Name must denote a member of
                // EAnalysisType. A numeric Name is stored under the member's name.
                Stage.StageSettingsPerType[Enum.Parse(typeof(EAnalysisType), group.GetAttribute("Name")).ToString()] = settings;
            }

            // material types before materials: a material reads its parameters with the descriptors of its type
            MaterialType.Registered.Clear();
            foreach (XmlElement group in ReadXmlRoot(resources[EXmlResource.MaterialTypes]).GetElementsByTagName("MaterialType"))
            {
                var type = new MaterialType(group.GetAttribute("Name"), (EMaterialCategory)Enum.Parse(typeof(EMaterialCategory), group.GetAttribute("Category")));
                type.Parameters.ReadPropertyDescriptorsFromXml(group);
                MaterialType.Registered[type.Name] = type;
            }

            // Built before the scenarios, which are read with its partial factor descriptors.
            DefaultDesignApproach = new DesignApproach();
            DefaultDesignApproach.Parameters.ReadPropertyDescriptorsFromXml(ReadXmlRoot(resources[EXmlResource.Designapproach]));
            // A null import leaves an empty list, so new projects then start without design
            // approaches.
            DefaultDesignApproaches = DesignApproach.ImportDefaultScenarios(new MemoryStream(resources[EXmlResource.Scenario]), DefaultDesignApproach) ?? new List<DesignApproach>();

            DefaultMaterials = MaterialLibrary.ImportMaterialsFromXml(new MemoryStream(resources[EXmlResource.Materials]));
        }

        private static XmlElement ReadXmlRoot(byte[] xml)
        {
            // With no resolver, external DTDs and entities are not fetched while loading.
            var document = new XmlDocument { XmlResolver = null };
            document.Load(new MemoryStream(xml));
            return document.DocumentElement;
        }

        #endregion

        /// <summary>
        /// Creates an empty project with the default project settings and design approaches.
        /// </summary>
        /// <param name="withDefaultMaterials">True to start with copies of the default materials, false to start without materials.</param>
        public SynevanProject(bool withDefaultMaterials)
        {
            GUID = Guid.NewGuid();
            Filename = string.Empty;
            Title = string.Empty;
            Materials = new MaterialLibrary();
            Stages = new ObservableCollection<Stage>();
            DeferredRead = new Dictionary<string, string>();
            ProjectParameters = new SynevanParameters();
            ProjectParameters.LoadParametersFromTypeDescriptor(DefaultProjectParameters, true);
            // Each approach gets its own clone of the default approach's parameters rather than
            // the same instance.
            DesignApproaches = DefaultDesignApproaches.Select(a => new DesignApproach(a.Name, a.IsDefault) { Parameters = (SynevanParameters)a.Parameters.Clone() }).ToList();
            GridSpacing = 1;
            // Materials are added in ID order.
            if (withDefaultMaterials)
                foreach (var material in DefaultMaterials.Values.OrderBy(m => m.ID))
                    Materials.Add((Material)material.Clone(), true);
        }

        #region Properties

        /// <summary>Gets or sets the unique identifier of the project.</summary>
        [Browsable(false)]
        public Guid GUID { get; set; }

        /// <summary>Gets or sets the file the project is read from and saved to.</summary>
        [Browsable(false)]
        public string Filename { get; set; }

        /// <summary>Gets or sets the title of the project.</summary>
        [LocalizedCategory("Cat_General", ""), LocalizedDisplayName("Nme_Title", "")]
        public string Title { get; set; }

        /// <summary>Gets or sets the drawing boundaries.</summary>
        [Browsable(false)]
        public Rect Boundaries { get; set; }

        /// <summary>Gets or sets the spacing of the drawing grid.</summary>
        public int GridSpacing { get; set; }

        /// <summary>Gets or sets whether the project changed since it was read or saved.</summary>
        [Browsable(false)]
        public bool IsModified { get; set; }

        /// <summary>Gets the materials by ID.</summary>
        [Browsable(false)]
        public MaterialLibrary Materials { get; private set; }

        /// <summary>Gets the stages in their order.</summary>
        [Browsable(false)]
        public ObservableCollection<Stage> Stages { get; private set; }

        /// <summary>Gets the project settings.</summary>
        public SynevanParameters ProjectParameters { get; private set; }

        /// <summary>Gets the design approaches of the project.</summary>
        [LocalizedDisplayName("Nme_DesignApproach", ""), TypeConverter(typeof(ExpandableObjectConverter))]
        public List<DesignApproach> DesignApproaches { get; private set; }

        /// <summary>Gets the parts of the project file kept as XML text to be read by the application later (e.g. "PresentationState").</summary>
        [Browsable(false)]
        public Dictionary<string, string> DeferredRead { get; private set; }

        /// <summary>Gets whether any stage has results.</summary>
        [Browsable(false)]
        public bool HasResults
        {
            // Stages with a null or empty result do not count.
            get { return Stages.Any(s => s.Result != null && s.Result.Count > 0); }
        }

        /// <summary>Gets whether results are saved (project setting "SaveResults", Yes when absent).</summary>
        [Browsable(false)]
        public EYesNo SaveResults
        {
            // Anything other than an EYesNo value, including a missing setting, counts as Yes.
            get { return ProjectParameters.GetValue("SaveResults") is EYesNo ? (EYesNo)ProjectParameters.GetValue("SaveResults") : EYesNo.Yes; }
        }

        /// <summary>Gets where results are saved (project setting "ResultLocation", in the project file when absent).</summary>
        [Browsable(false)]
        public EResultLocation ResultLocation
        {
            get { return ProjectParameters.GetValue("ResultLocation") is EResultLocation ? (EResultLocation)ProjectParameters.GetValue("ResultLocation") : EResultLocation.Integrated; }
        }

        /// <summary>Gets the file results are saved to when they are kept apart: the project file with the results extension.</summary>
        [Browsable(false)]
        public string ResultFilename
        {
            // Only the file name, no folder: "D:\jobs\wall.g2x" gives "wall.g2r". An empty
            // Filename gives an empty string.
            get { return Path.ChangeExtension(Path.GetFileName(Filename ?? string.Empty), ".g2r"); }
        }

        /// <summary>Gets the number of digits results are shown with (project setting "DigitsResults"), or null.</summary>
        [Browsable(false)]
        public int? DigitsResults
        {
            get
            {
                var value = ProjectParameters.GetValue("DigitsResults");
                // Invariant conversion: "3" gives 3, and a value that is not a number throws
                // FormatException.
                return value != null ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : (int?)null;
            }
        }

        #endregion

        /// <summary>Occurs when a material is created for the project.</summary>
        public event EventHandler MaterialCreated;

        /// <summary>
        /// Returns the first material of the category (lowest ID), or creates one of the first registered material type of the category.
        /// </summary>
        public Material GetFirstOrNewMaterial(EMaterialCategory category)
        {
            var material = Materials.Values.Where(m => m.Category == category).OrderBy(m => m.ID).FirstOrDefault();
            if (material != null)
                return material;

            // Without a registered type of the category, a type named after the category with no
            // parameter descriptors is used, and it is not registered.
            var type = MaterialType.Registered.Values.FirstOrDefault(t => t.Category == category) ?? new MaterialType(category.ToString(), category);
            material = new Material { Name = type.Name, Category = category, MaterialTypeName = type };
            material.Parameters.LoadParametersFromTypeDescriptor(type.Parameters, true);
            Materials.Add(material, true);
            IsModified = true;
            // The handler is copied first so an unsubscribe between the check and the call cannot
            // make it null. The sender is the new material.
            var handler = MaterialCreated;
            if (handler != null)
                handler(material, EventArgs.Empty);
            return material;
        }

        /// <summary>
        /// Saves the project to a file with the root element "Project".
        /// </summary>
        /// <param name="filename">The file to write (the project file, its result file or an auto-save file).</param>
        /// <param name="resetModified">True to mark the project as not modified since it was saved.</param>
        /// <param name="resultsOnly">True to write only the results of the stages (the result file of a project).</param>
        /// <param name="separateResults">True to leave the results out (they are saved to the result file).</param>
        /// <param name="writePresentationStates">Writes the state of the presentation (kept in <see cref="DeferredRead"/> when read), or null.</param>
        public void SaveProject(string filename, bool resetModified, bool resultsOnly, bool separateResults, Action<XmlWriter> writePresentationStates)
        {
            // Overwrites an existing file.
            using (var writer = XmlWriter.Create(filename, new XmlWriterSettings { Indent = true }))
            {
                writer.WriteStartElement("Project");
                // resultsOnly drops the definition; separateResults drops the results.
                WriteXml(writer, !resultsOnly, !separateResults);
                if (writePresentationStates != null && !resultsOnly)
                {
                    writer.WriteStartElement("PresentationState");
                    writePresentationStates(writer);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            // Only reached when writing succeeded, so a failed save leaves IsModified as it was.
            if (resetModified)
                IsModified = false;
        }

        #region IXmlSerializable

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads the project from its "Project" element; the reader is left on the end tag (or on the empty element).
        /// Materials come first (features refer to them by ID), then the project parameters, the design approaches and the stages.
        /// The parameter descriptors must be loaded before (<see cref="LoadXmlResources"/>): values of parameters without descriptor are ignored.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            reader.MoveToContent();
            Filename = reader.GetAttribute("Filename");
            // GUID and GridSpacing are required: when missing, their parsing throws. Filename may
            // become null.
            GUID = new Guid(reader.GetAttribute("GUID"));
            Title = reader.GetAttribute("Title") ?? string.Empty;
            Boundaries = Rect.Parse(reader.GetAttribute("Boundaries"));
            GridSpacing = int.Parse(reader.GetAttribute("GridSpacing"), CultureInfo.InvariantCulture);
            // The reader stays on the empty element.
            if (reader.IsEmptyElement)
                return;

            reader.Read();
            // The loop ends on the Project end tag, where the reader is left.
            while (reader.MoveToContent() == XmlNodeType.Element)
            {
                switch (reader.Name)
                {
                    case "Materials":
                        if (!reader.IsEmptyElement)
                            Materials.ReadXml(reader);
                        // Passes the end tag Materials.ReadXml is expected to stop on, or the
                        // empty element itself.
                        reader.Read();
                        break;
                    case "ProjectParameters":
                        ProjectParameters.ReadXml(reader);
                        reader.Read();
                        break;
                    case "DesignApproaches":
                        // the format of the default scenarios, read by their reader with the descriptors of the partial factors
                        var approaches = DesignApproach.ImportDefaultScenarios(new MemoryStream(Encoding.UTF8.GetBytes(reader.ReadOuterXml())), DefaultDesignApproach);
                        if (approaches != null)
                        {
                            DesignApproaches.Clear();
                            DesignApproaches.AddRange(approaches);
                        }
                        break;
                    case "Stages":
                        if (!reader.IsEmptyElement)
                        {
                            reader.Read();
                            while (reader.MoveToContent() == XmlNodeType.Element)
                            {
                                // Stages are bound to the project's design approaches, so
                                // DesignApproaches must come before Stages in the file, as
                                // WriteXml writes them.
                                var stage = new Stage(DesignApproaches);
                                stage.ReadXml(reader);
                                Stages.Add(stage);
                                reader.Read();
                            }
                        }
                        reader.Read();
                        // Resolved only after every stage is read, so each stage can be matched
                        // against the whole list.
                        foreach (var stage in Stages)
                            stage.ResolveStartFrom(Stages);
                        break;
                    case "PresentationState":
                        // Kept as text under the element name; ReadInnerXml also moves past the
                        // element.
                        DeferredRead[reader.Name] = reader.ReadInnerXml();
                        break;
                    default:
                        // Unknown elements are skipped whole.
                        reader.Skip();
                        break;
                }
            }
        }

        /// <summary>
        /// Writes the attributes and the content of the "Project" element (the caller writes the element).
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            // Writes both the definition and the results.
            WriteXml(writer, true, true);
        }

        // definition: materials, parameters, design approaches and the stages' settings and graphs; results: the stages' results.
        private void WriteXml(XmlWriter writer, bool definition, bool results)
        {
            // These attributes are always written, even for a results-only file.
            writer.WriteAttributeString("Filename", Filename ?? string.Empty);
            writer.WriteAttributeString("GUID", GUID.ToString());
            writer.WriteAttributeString("Title", Title ?? string.Empty);
            // Written with the invariant culture, the form Rect.Parse reads back.
            writer.WriteAttributeString("Boundaries", Boundaries.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString("GridSpacing", GridSpacing.ToString(CultureInfo.InvariantCulture));
            if (definition)
            {
                writer.WriteStartElement("Materials");
                Materials.WriteXml(writer);
                writer.WriteEndElement();
                writer.WriteStartElement("ProjectParameters");
                ProjectParameters.WriteXml(writer);
                writer.WriteEndElement();
                writer.WriteStartElement("DesignApproaches");
                foreach (var approach in DesignApproaches)
                {
                    writer.WriteStartElement("DesignApproach");
                    writer.WriteAttributeString("Name", approach.Name);
                    writer.WriteAttributeString("IsDefault", approach.IsDefault ? "true" : "false");
                    approach.Parameters.WriteXml(writer);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            // Stages are always written; each stage gets the flags to pick its own parts.
            writer.WriteStartElement("Stages");
            foreach (var stage in Stages)
            {
                writer.WriteStartElement("Stage");
                stage.WriteXml(writer, definition, results);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        #endregion
    }

    /// <summary>
    /// Tracer that passes the traces to the <see cref="Hooker"/> service.
    /// </summary>
    public class HookerTracer : ITracer
    {
        public void Trace(string title, object data)
        {
            Hooker.WriteLine(title, data);
        }

        public void Trace(object data)
        {
            Hooker.Trace(data);
        }

        public void TraceContent(string contentId, string content)
        {
            Hooker.WriteLine(contentId, content);
        }

        public void TraceState(string stateId, string state)
        {
            Hooker.WriteLine(stateId, state);
        }

        public void TraceError(string errorCategoryId, string context, Exception ex)
        {
            // The exception's text follows the context after ": ".
            Hooker.WriteLine(errorCategoryId, context + ": " + ex);
        }

        public void Sync()
        {
        }
    }
}
