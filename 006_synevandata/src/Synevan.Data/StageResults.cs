/*
 * Holds a stage's analysis results as a dictionary from result type to result block, alongside
 * status, critical values, a copied graph and a map from materials to shapes. CloneData snapshots
 * the stage's graph and materials and repoints the copied features at the copied materials. The
 * material-parameter methods combine that map with a block's ShapeResults to decide which
 * parameters to show, and build or reuse result variables for them. ReadXml and WriteXml persist
 * the attributes, critical results and non-empty blocks; reading only loads results when Data
 * already has nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using Synevan.Localize;
using Synevan.Numeric;
using Synevan.Shapes;
using System.Globalization;
namespace Synevan.Data {
    [Serializable]
    public class StageResults : Dictionary<EResType, ResultBlock>, IXmlSerializable {
        public EAnalysisStatus Status { get; set; }
        public Dictionary<string, string> CriticalResults { get; set; }
        public Graph Data { get; set; }
        public EDimensionality Dimensionality { get; set; }
        public bool IsStochastic { get; set; }
        /// <summary>
        /// Keys are material clones made by CloneData, each mapped to the set of copied shapes that
        /// use it.
        /// </summary>
        public Dictionary<Material, HashSet<SynevanShape>> Materials;
        public StageResults() {
            Status = EAnalysisStatus.None;
            Data = new Graph();
            Materials = new Dictionary<Material, HashSet<SynevanShape>>();
            IsStochastic = false;
        }
        /// <summary>
        /// Serialization constructor: the base restores the dictionary entries, while the other
        /// members are reset to their defaults and CriticalResults stays null.
        /// </summary>
        public StageResults(SerializationInfo info, StreamingContext context)
            : base(info, context) {
            Status = EAnalysisStatus.None;
            Data = new Graph();
            Materials = new Dictionary<Material, HashSet<SynevanShape>>();
            IsStochastic = false;
        }
        /// <summary>
        /// Shallow: the blocks and the CriticalResults dictionary are shared with the source, and
        /// Data, Materials, Status and Dimensionality are left unchanged.
        /// </summary>
        public void CopyFrom(StageResults results) {
            Clear();
            foreach (var kvp in results) Add(kvp.Key, kvp.Value);
            CriticalResults = results.CriticalResults;
        }
        public void CloneData(Stage stage, Dictionary<SynevanFeature, Type> givenFeatures = null,
            Dictionary<Material, HashSet<SynevanShape>> givenMaterials = null, bool serialize = false) {
            Data = stage.Data.Copy(false, serialize);
            Dimensionality = stage.Dimensionality;
            // Without explicit features or materials, the whole graph's feature list and the
            // stage's used materials are taken.
            var givenFeat = givenFeatures ?? stage.Data.FormFeaturesList();
            var givenMat = givenMaterials ?? stage.GetUsedMaterials(givenFeat);
            Materials.Clear();
            // Maps each original material to its clone so feature references can be swapped below;
            // the clone keeps the original ID so lookups by ID still match.
            var changedMaterials = new Dictionary<Material, Material>();
            foreach (var m in givenMat.Keys) {
                changedMaterials[m] = (Material)m.Clone();
                changedMaterials[m].ID = m.ID;
                var shp = new HashSet<SynevanShape>();
                // Each shape is stored through its Clone member, so the map holds the copied
                // shapes rather than the stage's own.
                foreach (var shape in givenMat[m]) shp.Add(shape.Clone);
                Materials[changedMaterials[m]] = shp;
            }
            // Update references in the features (and shape's features)
            foreach (var p in givenFeat.Keys) {
                var s = p.RelatedShape;
                Material m;
                if (p is Solid) {
                    m = ((Solid)p).Material;
                    // The indexer throws if a feature's material is not among the given materials,
                    // so givenMat must cover every material the features reference.
                    if (m != null) s.Clone.FeatureOfType<Solid>().Material = changedMaterials[m];
                } else if (p is Structural) {
                    m = ((Structural)p).Material;
                    if (m != null) {
                        // Looks up the copy by the original feature's exact runtime type; if the
                        // copy has no such Structural feature, nothing is changed.
                        var clonedStructural = s.Clone.Features[p.GetType()] as Structural;
                        if (clonedStructural != null) clonedStructural.Material = changedMaterials[m];
                    }
                    // Plate interface and hinge materials are remapped too, each non-null one
                    // needing an entry in changedMaterials.
                    if (p is Plate) {
                        var sp = s.FeatureOfType<Plate>();
                        var scp = s.Clone.FeatureOfType<Plate>();
                        if (sp.InterfaceMinus != null)
                            scp.InterfaceMinus = changedMaterials[sp.InterfaceMinus];
                        if (sp.InterfacePlus != null)
                            scp.InterfacePlus = changedMaterials[sp.InterfacePlus];
                        if (sp.HingeBegin != null)
                            scp.HingeBegin = changedMaterials[sp.HingeBegin];
                        if (sp.HingeEnd != null)
                            scp.HingeEnd = changedMaterials[sp.HingeEnd];
                    }
                    // GeoGrid interfaces are remapped the same way as the Plate ones.
                    if (p is GeoGrid) {
                        var sp = s.FeatureOfType<GeoGrid>();
                        var scp = s.Clone.FeatureOfType<GeoGrid>();
                        if (sp.InterfaceMinus != null)
                            scp.InterfaceMinus = changedMaterials[sp.InterfaceMinus];
                        if (sp.InterfacePlus != null)
                            scp.InterfacePlus = changedMaterials[sp.InterfacePlus];
                    }
                    if (p is Pile) {
                        var sp = s.FeatureOfType<Pile>();
                        var scp = s.Clone.FeatureOfType<Pile>();
                    }
                    if (p is Nail) {
                        var sp = s.FeatureOfType<Nail>();
                        var scp = s.Clone.FeatureOfType<Nail>();
                    }
                }
            }
        }
        /// <summary>
        /// A material counts only if at least one of its shapes has a result in this block, reports
        /// that material, and has the shape type named by the AssociatedShapeAttribute on the
        /// resType enum field. Indexing throws if resType has no block.
        /// </summary>
        public IEnumerable<MaterialParameterInfo> GetUsedMaterialParameters(EResType resType) {
            var plasticStrains = this[resType].ShapeResults;
            var params0 = new List<MaterialParameterInfo>();
            var materials = Materials.Keys
                .Where(m => Materials[m].Any(s => plasticStrains.ContainsKey(s)
                && s.GetMaterial() == m
                && s.GetType() == resType.GetType().GetField(resType.ToString()).FirstAttribute<AssociatedShapeAttribute>().ShapeType));
            foreach (var m in materials) {
                // Add always visible material parameters
                params0.AddRange(MaterialParameterInfo.GetVisibleParameters(m));
            }
            // Deduplicates by material type and name, so two materials of one type that both
            // expose a parameter such as "Cohesion" yield a single entry.
            return params0.DistinctBy(p => p.MaterialType + "," + p.Name).ToList();
        }
        // Updates material parameters directly into result (adds parameters that are active)
        public void UpdateMaterialParameters(EResType resType) {
            if (ContainsKey(resType)) {
                var resBlock = this[resType];
                if (resBlock.ResultSets.ContainsKey(Resources.Anl.Out_MaterialParameters)) {
                    var resSet0 = resBlock.ResultSets[Resources.Anl.Out_MaterialParameters];
                    var variables = resSet0.Variables.Values.ToList();
                    // Rebuilt variables get consecutive keys 0, 1, 2 in the order visited.
                    var vars1 = new Dictionary<int, ResultVariable>();
                    var i1 = 0;
                    // Parameters are grouped by material type, and within each group sorted by the
                    // concatenation of Category and DisplayName.
                    foreach (var category in GetUsedMaterialParameters(resType).GroupBy(p => p.MaterialType).ToList()) {
                        foreach (var parameter in category.OrderBy(p => p.Category + p.DisplayName)) {
                            // A variable already present in the set is reused so its values
                            // survive; only missing ones are created empty.
                            if (!variables.Any(v => v.Name == parameter.FilteredDisplayName && v.Category == category.Key)) {
                                vars1[i1++] = new ResultVariable(parameter.FilteredDisplayName, EResVarType.Scalar, category.Key);
                            } else {
                                vars1[i1++] = variables.FirstOrDefault(v => v.Name == parameter.FilteredDisplayName && v.Category == category.Key);
                            }
                        }
                    }
                    // Replacing the dictionary drops variables for parameters that are no longer
                    // in use.
                    resSet0.Variables = vars1;
                    new ResultFixer().FixUnits(resSet0);
                }
            }
        }

        public ResultSet GetMaterialParametersSet(ResultSet MPset, EResType resType)
        {
            var usedParams = GetUsedMaterialParameters(resType);
            var estres = new ResultSet(Resources.Anl.Out_MaterialParameters);
            // Averaging is inherited from the given set, defaulting to true when there is none.
            estres.Averaged = MPset != null ? MPset.Averaged : true;
            // One pass per distinct material type name, so several materials of the same type do
            // not produce duplicate variables.
            foreach (var mat in Materials.Keys.DistinctBy(m => m.MaterialTypeName.Name))
            {
                foreach (var par in usedParams.Where(p => p.MaterialType == mat.MaterialTypeName.Name))
                {
                    if (MPset != null)
                    {
                        var existing = MPset.Variables.Values.FirstOrDefault(v => v.Name == par.FilteredDisplayName && v.Category == mat.MaterialTypeName.Name);
                        // An existing variable is reused only if it carries values; otherwise a
                        // new distribution is built from these results.
                        if (existing != null && existing.Values != null)
                        {
                            // Using Count as the key appends with sequential keys 0, 1, 2.
                            estres.Variables[estres.Variables.Count] = existing;
                        }
                        else
                        {
                            var mpvariable = new ResultVariable(par.FilteredDisplayName,  EResVarType.Scalar, mat.MaterialTypeName.Name);
                            mpvariable.BuildMatParameterDistribution(this, resType);
                            estres.Variables[estres.Variables.Count] = mpvariable;
                        }
                    }
                    else
                    {
                        var mpvariable = new ResultVariable(par.FilteredDisplayName, EResVarType.Scalar, mat.MaterialTypeName.Name);
                        mpvariable.BuildMatParameterDistribution(this, resType);
                        estres.Variables[estres.Variables.Count] = mpvariable;
                    }

                }
            }
            return estres;
        }
        /// <summary>
        /// IXmlSerializable permits returning null here.
        /// </summary>
        public XmlSchema GetSchema() {
            return null;
        }

        public void ReadXml(XmlReader reader) {
            // Missing attributes default to None and PlainStrain; an unknown name makes Enum.Parse
            // throw.
            Status = (EAnalysisStatus)Enum.Parse(typeof(EAnalysisStatus), reader.GetAttribute("Status") ?? EAnalysisStatus.None.ToString());
            Dimensionality = (EDimensionality)Enum.Parse(typeof(EDimensionality), reader.GetAttribute("Dimensionality") ?? EDimensionality.PlainStrain.ToString());
            // Only "1" reads as true, matching what WriteXml writes.
            IsStochastic = reader.GetAttribute("IsStochastic") == "1" ? true : false;
            // The element name is remembered so the loop stops at this element's own end tag.
            var name = reader.Name;
            reader.MoveToContent();
            while (reader.Read()) {
                if (reader.NodeType == XmlNodeType.Element) {
                    // Empty elements are skipped, so an empty CriticalResults or ResultBlocks
                    // element adds nothing.
                    if (reader.IsEmptyElement) continue;
                    ResultBlock matParResBlock;
                    switch (reader.Name) {
                        case "CriticalResults":
                            reader.Read();
                            while (reader.Name == "Result") {
                                // Results are only loaded when Data already has nodes; on a
                                // freshly constructed instance Data is an empty Graph, so every
                                // entry is skipped.
                                if (Data.Nodes.Count == 0) {
                                    reader.Skip();
                                    continue;
                                }
                                if (CriticalResults == null) CriticalResults = new Dictionary<string, string>();
                                var name0 = reader.GetAttribute("Name") ?? "";
                                // Reads the text node, then the end tag, then advances to the next
                                // sibling; a duplicate name makes Add throw.
                                reader.Read(); // Read to the content
                                CriticalResults.Add(name0, reader.Value);
                                reader.Read();
                                reader.Read(); //Current critical result end-tag
                            }
                            break;

                        case "ResultBlocks":
                            matParResBlock = null;
                            reader.Read();
                            while (reader.Name == "Block") {
                                if (Data.Nodes.Count == 0) {
                                    reader.Skip();
                                    continue;
                                }
                                var resType = reader.GetAttribute("ResType");
                                var resultBlock = new ResultBlock();
                                resultBlock.ReadXml(reader);
                                // A "Materials" block is not stored under its own key; its
                                // MaterialParameters set is folded into the Solids block below.
                                if (resType == "Materials") {
                                    matParResBlock = resultBlock;
                                } else {
                                    // A missing ResType becomes an empty string, which Enum.Parse
                                    // rejects; a repeated block type makes Add throw.
                                    var blockType = (EResType)Enum.Parse(typeof(EResType), resType ?? "");
                                    Add(blockType, resultBlock);
                                }
                                reader.Read(); //Current result block end-tag
                            }

                            // Rebuilds the Solids sets so that the renamed material-parameter set
                            // is added first, followed by the existing sets.
                            if (matParResBlock != null && matParResBlock.ResultSets.ContainsKey("MaterialParameters")
                                && ContainsKey(EResType.Solids)) {
                                var motherSet = new Dictionary<string, ResultSet>();
                                matParResBlock.ResultSets["MaterialParameters"].Name = Resources.Anl.Out_MaterialParameters;
                                motherSet.Add(Resources.Anl.Out_MaterialParameters, matParResBlock.ResultSets["MaterialParameters"]);
                                foreach (var key in this[EResType.Solids].ResultSets.Keys) motherSet.Add(key, this[EResType.Solids].ResultSets[key]);
                                this[EResType.Solids].ResultSets.Clear();
                                foreach (var key in motherSet.Keys) this[EResType.Solids].ResultSets.Add(key, motherSet[key]);
                            }
                            break;
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement && reader.Name == name)
                    break;
            }
        }

        public void WriteXml(XmlWriter writer) {
            writer.WriteAttributeString("Status", Status.ToString());
            writer.WriteAttributeString("Dimensionality", Dimensionality.ToString());
            writer.WriteAttributeString("IsStochastic", IsStochastic ? "1" : "0");
            if (CriticalResults != null) {
                writer.WriteStartElement("CriticalResults");
                foreach (var cr in CriticalResults) {
                    writer.WriteStartElement("Result");
                    writer.WriteAttributeString("Name", cr.Key);
                    writer.WriteString(cr.Value.ToString(CultureInfo.InvariantCulture));
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            writer.WriteStartElement("ResultBlocks");
            // Blocks with no result sets are not written, so they are gone after a save and
            // reload.
            foreach (var block in this.Where(b => b.Value.ResultSets.Count > 0)) {
                writer.WriteStartElement("Block");
                // The enum name written here is what ReadXml parses back into the key.
                writer.WriteAttributeString("ResType", block.Key.ToString());
                block.Value.WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
    }
}
