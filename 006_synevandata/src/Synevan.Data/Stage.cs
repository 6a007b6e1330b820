using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Synevan.Parameters;
using Synevan.Shapes;
using Synevan.Utils;

namespace Synevan.Data
{
    /// <summary>
    /// A stage of the project: its geometry graph with features, analysis type, settings and results.
    /// A stage may start from the results of another stage (<see cref="StartFrom"/>).
    /// </summary>
    public class Stage : INotifyPropertyChanged, IXmlSerializable
    {
        #region Fields

        /// <summary>Stage parameter descriptors per analysis type name.</summary>
        public static readonly Dictionary<string, SynevanParameters> StageSettingsPerType = new Dictionary<string, SynevanParameters>();

        private string name;
        private EAnalysisType analysisType;
        private ERunFlag runFlag;
        private Stage startFrom;
        private Guid startFromGUID;
        private EDimensionality dimensionality;
        private StageResults result;
        private readonly HashSet<Stage> followers = new HashSet<Stage>();
        /// <summary>
        /// Per-type maxima are computed on first request or by ReevaluateMaxLoads only. After loads
        /// are edited, ReevaluateMaxLoads must run for the cached value to follow.
        /// </summary>
        private readonly Dictionary<Type, double> maxLoads = new Dictionary<Type, double>();

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        public Stage(List<DesignApproach> designApproaches)
        {
            GUID = Guid.NewGuid();
            name = string.Empty;
            DesignApproaches = designApproaches ?? new List<DesignApproach>();
            Data = new Graph();
            Parameters = new SynevanParameters();
            UndoEngine = new UndoEngine();
            // An empty reference, so SelectedVariable is not null after construction.
            SelectedVariable = new ResultVariableRef();
            result = new StageResults();
            runFlag = ERunFlag.Blank;
            dimensionality = EDimensionality.PlainStrain;
        }

        #region Properties

        /// <summary>Gets or sets the unique identifier of the stage.</summary>
        public Guid GUID { get; set; }

        /// <summary>Gets or sets the name of the stage.</summary>
        public string Name
        {
            get { return name; }
            // Set raises PropertyChanged only when the value really changes.
            set { Set(ref name, value, "Name"); }
        }

        /// <summary>Gets the design approaches the stage can be analysed with.</summary>
        public List<DesignApproach> DesignApproaches { get; private set; }

        /// <summary>Gets or sets the analysis type; the stage settings follow the type.</summary>
        public EAnalysisType AnalysisType
        {
            get { return analysisType; }
            set { Set(ref analysisType, value, "AnalysisType"); }
        }

        /// <summary>Gets or sets the run flag (queued, finished, failed...).</summary>
        public ERunFlag RunFlag
        {
            get { return runFlag; }
            set { Set(ref runFlag, value, "RunFlag"); }
        }

        /// <summary>Gets or sets the stage whose results this stage starts from, or null.</summary>
        public Stage StartFrom
        {
            get { return startFrom; }
            set
            {
                // Setting the same stage again changes nothing and raises no event.
                if (startFrom == value)
                    return;
                // Updates the followers of both the old and the new start stage, which keeps
                // IsFollowed correct on each.
                if (startFrom != null)
                    startFrom.followers.Remove(this);
                startFrom = value;
                if (startFrom != null)
                    startFrom.followers.Add(this);
                OnPropertyChanged("StartFrom");
            }
        }

        /// <summary>Gets whether another stage starts from this stage.</summary>
        public bool IsFollowed
        {
            get { return followers.Count > 0; }
        }

        /// <summary>Gets or sets the plane strain, plane stress or axisymmetric conditions of the stage.</summary>
        public EDimensionality Dimensionality
        {
            get { return dimensionality; }
            set { Set(ref dimensionality, value, "Dimensionality"); }
        }

        /// <summary>Gets or sets the geometry graph of the stage.</summary>
        public Graph Data { get; set; }

        /// <summary>Gets or sets the stage settings.</summary>
        public SynevanParameters Parameters { get; set; }

        /// <summary>Gets or sets the results of the last analysis.</summary>
        public StageResults Result
        {
            get { return result; }
            set { Set(ref result, value, "Result"); }
        }

        /// <summary>Gets whether results are held in memory for the stage.</summary>
        public bool IsLoaded
        {
            // Result may be set to null. IsLoaded then returns false and CriticalResults returns
            // an empty string.
            get { return result != null; }
        }

        /// <summary>Gets the undo/redo service of the edits of the stage.</summary>
        public UndoEngine UndoEngine { get; private set; }

        /// <summary>Gets or sets the result variable shown.</summary>
        public ResultVariableRef SelectedVariable { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Returns the run flag that shows the status of an analysis.
        /// </summary>
        public static ERunFlag DetermineRunFlag(EAnalysisStatus status)
        {
            // Any status not listed maps to Blank.
            switch (status)
            {
                case EAnalysisStatus.Succeeded:
                    return ERunFlag.Green;
                case EAnalysisStatus.Terminated:
                    return ERunFlag.Yellow;
                case EAnalysisStatus.Failed:
                    return ERunFlag.Red;
                default:
                    return ERunFlag.Blank;
            }
        }

        /// <summary>
        /// Returns the critical results of the last analysis, one "name: value" a line.
        /// </summary>
        public string CriticalResults()
        {
            if (result == null || result.CriticalResults == null)
                return string.Empty;
            return string.Join(Environment.NewLine, result.CriticalResults.Select(r => r.Key + ": " + r.Value));
        }

        /// <summary>
        /// Shows or hides the axis of symmetry: the stage becomes axisymmetric or plane strain.
        /// </summary>
        public void ToggleAxisOfSymmetry(bool axisymmetric)
        {
            // Turning the axis off always gives plane strain, even if the stage was plane stress
            // before.
            Dimensionality = axisymmetric ? EDimensionality.AxiSymmetric : EDimensionality.PlainStrain;
        }

        /// <summary>
        /// Returns the materials used by the given features with the shapes that use each.
        /// </summary>
        public Dictionary<Material, HashSet<SynevanShape>> GetUsedMaterials(Dictionary<SynevanFeature, Type> features)
        {
            var used = new Dictionary<Material, HashSet<SynevanShape>>();
            Action<Material, SynevanShape> add = (m, s) =>
            {
                // Unset materials (e.g. an interface or hinge left empty) are skipped. A material
                // used by several features collects all their shapes.
                if (m == null || s == null) return;
                if (!used.ContainsKey(m)) used[m] = new HashSet<SynevanShape>();
                used[m].Add(s);
            };
            // Null features means every feature of the stage graph.
            foreach (var feature in (features ?? Data.FormFeaturesList()).Keys)
            {
                var shape = feature.RelatedShape;
                if (feature is Solid)
                    add(((Solid)feature).Material, shape);
                else if (feature is Structural)
                {
                    add(((Structural)feature).Material, shape);
                    if (feature is Plate)
                    {
                        var plate = (Plate)feature;
                        add(plate.InterfaceMinus, shape);
                        add(plate.InterfacePlus, shape);
                        add(plate.HingeBegin, shape);
                        add(plate.HingeEnd, shape);
                    }
                    else if (feature is GeoGrid)
                    {
                        add(((GeoGrid)feature).InterfaceMinus, shape);
                        add(((GeoGrid)feature).InterfacePlus, shape);
                    }
                }
            }
            return used;
        }

        /// <summary>
        /// Recomputes the largest magnitude of the loads of the given type on the stage (of every type when null).
        /// </summary>
        public void ReevaluateMaxLoads(Type loadType)
        {
            if (loadType == null)
            {
                // The keys are copied because the recursive calls write into maxLoads. Only types
                // already cached are refreshed.
                foreach (var type in maxLoads.Keys.ToList())
                    ReevaluateMaxLoads(type);
                return;
            }
            // Matches the exact runtime type, so subclasses are not counted. DefaultIfEmpty gives
            // 0 when the stage has no such load.
            maxLoads[loadType] = AllFeatures().OfType<Load>().Where(l => l.GetType() == loadType)
                .Select(l => l.Magnitude()).DefaultIfEmpty(0.0).Max();
        }

        /// <summary>
        /// Returns the largest magnitude of the loads of the same type as the given load (0 when there is none).
        /// </summary>
        public double GetMaxLoad(Load load)
        {
            var type = load.GetType();
            // The first request for a type computes and caches the value. Later requests return
            // the cache.
            if (!maxLoads.ContainsKey(type))
                ReevaluateMaxLoads(type);
            return maxLoads[type];
        }

        /// <summary>
        /// Returns the largest magnitude of the values (pressures for pressure conditions, else heads or fluxes)
        /// of the flow conditions of the same type as the given one.
        /// </summary>
        public double GetMaxFlowBC(FlowBC flowBC)
        {
            // Not cached, so it is recomputed on each call. Magnitudes are compared: begin -5 and
            // end 3 give 5.
            return AllFeatures().OfType<FlowBC>().Where(f => f.Type == flowBC.Type)
                .Select(f => f.Type == EFlowBCType.FixedPressure
                    ? Math.Max(Math.Abs(f.BeginFP), Math.Abs(f.EndFP))
                    : Math.Max(Math.Abs(f.BeginFH), Math.Abs(f.EndFH)))
                .DefaultIfEmpty(0.0).Max();
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Sets <see cref="StartFrom"/> to the stage whose GUID was read with this stage, once all stages are read.
        /// </summary>
        internal void ResolveStartFrom(IEnumerable<Stage> stages)
        {
            // Guid.Empty means the element had no StartFrom attribute. A GUID that matches no
            // stage sets StartFrom to null.
            if (startFromGUID != Guid.Empty)
                StartFrom = stages.FirstOrDefault(s => s.GUID == startFromGUID);
        }

        #region IXmlSerializable

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads the stage from its element; the reader is left on the end tag (or on the empty element).
        /// The parameter descriptors are those of the analysis type (<see cref="StageSettingsPerType"/>); the materials
        /// of the project must be read before (features resolve them by ID). The stage the stage starts from is set by
        /// <see cref="ResolveStartFrom"/>.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            reader.MoveToContent();
            Name = reader.GetAttribute("Name") ?? string.Empty;
            // GUID, AnalysisType, RunFlag and Dimensionality are required: new Guid and Enum.Parse
            // throw on a missing (null) attribute.
            GUID = new Guid(reader.GetAttribute("GUID"));
            AnalysisType = (EAnalysisType)Enum.Parse(typeof(EAnalysisType), reader.GetAttribute("AnalysisType"));
            RunFlag = (ERunFlag)Enum.Parse(typeof(ERunFlag), reader.GetAttribute("RunFlag"));
            Dimensionality = (EDimensionality)Enum.Parse(typeof(EDimensionality), reader.GetAttribute("Dimensionality"));
            var startFromText = reader.GetAttribute("StartFrom");
            startFromGUID = startFromText != null ? new Guid(startFromText) : Guid.Empty;
            SynevanParameters descriptors;
            // Leaves descriptors null when the analysis type has no entry.
            StageSettingsPerType.TryGetValue(AnalysisType.ToString(), out descriptors);
            Parameters.LoadParametersFromTypeDescriptor(descriptors, true);
            // An empty element has no end tag. Returning here leaves the reader on it, as the
            // summary states.
            if (reader.IsEmptyElement)
                return;

            reader.Read();
            while (reader.MoveToContent() == XmlNodeType.Element)
            {
                switch (reader.Name)
                {
                    case "Parameters":
                        Parameters.ReadXml(reader);
                        break;
                    case "Graph":
                        Data.ReadXml(reader);
                        break;
                    case "ResultGraph":
                        // the graph the results were computed on, read before them: result blocks refer to its shapes by ID
                        result.Data.ReadXml(reader);
                        // Materials are rebuilt from the graph the results were computed on, not
                        // from the stage's current graph.
                        result.Materials = GetUsedMaterials(result.Data.FormFeaturesList());
                        break;
                    case "Results":
                        result.ReadXml(reader);
                        break;
                    default:
                        // Skip already moves past the unknown element, so continue avoids the
                        // extra Read below.
                        reader.Skip();
                        continue;
                }
                // Assumes each child reader leaves the reader on its end tag. This Read steps past
                // that tag.
                reader.Read();
            }
        }

        /// <summary>
        /// Writes the attributes and the content of the stage element (the caller writes the element).
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            // Writes both the definition and the results.
            WriteXml(writer, true, true);
        }

        // definition: parameters and graph; results: the results with the graph they were computed on.
        internal void WriteXml(XmlWriter writer, bool definition, bool results)
        {
            writer.WriteAttributeString("Name", Name ?? string.Empty);
            writer.WriteAttributeString("GUID", GUID.ToString());
            writer.WriteAttributeString("AnalysisType", AnalysisType.ToString());
            writer.WriteAttributeString("RunFlag", RunFlag.ToString());
            writer.WriteAttributeString("Dimensionality", Dimensionality.ToString());
            // Left out when there is no start stage. ReadXml then reads Guid.Empty.
            if (StartFrom != null)
                writer.WriteAttributeString("StartFrom", StartFrom.GUID.ToString());
            if (definition)
            {
                writer.WriteStartElement("Parameters");
                Parameters.WriteXml(writer);
                writer.WriteEndElement();
                writer.WriteStartElement("Graph");
                Data.WriteXml(writer);
                writer.WriteEndElement();
            }
            if (results && result != null)
            {
                // ResultGraph is written only when it has nodes. ReadXml accepts the element being
                // absent.
                if (result.Data != null && result.Data.Nodes.Count > 0)
                {
                    writer.WriteStartElement("ResultGraph");
                    result.Data.WriteXml(writer);
                    writer.WriteEndElement();
                }
                writer.WriteStartElement("Results");
                result.WriteXml(writer);
                writer.WriteEndElement();
            }
        }

        #endregion

        private IEnumerable<SynevanFeature> AllFeatures()
        {
            // Nodes are cast to SynevanShape so that the three sequences share one element type
            // for Concat.
            return Data.Nodes.Cast<SynevanShape>().Concat(Data.Edges).Concat(Data.Faces)
                .SelectMany(s => s.Features.Values.OfType<SynevanFeature>());
        }

        private void Set<T>(ref T field, T value, string property)
        {
            // Compared with EqualityComparer<T>.Default, so equal values raise no event.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            OnPropertyChanged(property);
        }

        private void OnPropertyChanged(string property)
        {
            // Copied to a local so that an unsubscription between the null check and the call
            // cannot make the call on null.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(property));
        }

        #endregion
    }
}
