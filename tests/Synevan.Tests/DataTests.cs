/*
 * Exercises the data layer without any window: XML round trips of graphs, materials and stage
 * results, parameter descriptors with expressions and visibility conditions, map interpolation,
 * enum filtering, XLSX import and the analysis queue. Round-trip tests write with WriteXml into a
 * string through Write, restart the Node, Edge and Face serialization IDs, then read the string
 * back through Read. The class belongs to the "Graph" xUnit collection, so it never runs in
 * parallel with other classes in that collection while these static ID counters are in use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Xml;
using DocumentFormat.OpenXml.Packaging;
using Synevan.Common.Extensions;
using Synevan.Data;
using Synevan.Parameters;
using Synevan.Shapes;
using Synevan.Shared.Attributes;
using Xunit;
using Xl = DocumentFormat.OpenXml.Spreadsheet;

namespace Synevan.Tests
{
    [Collection("Graph")]
    public class DataTests
    {
        /// <summary>
        /// A 10 by 5 rectangle: four nodes and four line edges, where (i + 1) % 4 closes the loop
        /// so that the last edge runs from (0,5) back to (0,0). Callers rely on the graph having
        /// exactly one face of type Face.
        /// </summary>
        internal static Graph Rectangle()
        {
            var graph = new Graph();
            var nodes = new[] { new Point(0, 0), new Point(10, 0), new Point(10, 5), new Point(0, 5) }.Select(p => new Node(p)).ToList();
            foreach (var node in nodes)
                graph.Insert(node);
            for (int i = 0; i < 4; i++)
                graph.Insert(new Edge(EdgeType.Line, nodes[i], nodes[(i + 1) % 4]));
            return graph;
        }

        /// <summary>
        /// Wraps whatever write produces in a single root element and omits the XML declaration, so
        /// the string can be passed straight to Read.
        /// </summary>
        private static string Write(string root, Action<XmlWriter> write)
        {
            var text = new StringBuilder();
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                writer.WriteStartElement(root);
                write(writer);
                writer.WriteEndElement();
            }
            return text.ToString();
        }

        // As the program reads a project part: comments and white space ignored, reader on the root element.
        private static void Read(string xml, Action<XmlReader> read)
        {
            using (var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { IgnoreComments = true, IgnoreWhitespace = true }))
            {
                reader.MoveToContent();
                read(reader);
            }
        }

        /// <summary>
        /// Wraps the given Property elements in a Parameters root and reads them as descriptors;
        /// tests then load values from these into a fresh SynevanParameters.
        /// </summary>
        private static SynevanParameters Descriptors(string properties)
        {
            var doc = new XmlDocument();
            doc.LoadXml("<Parameters>" + properties + "</Parameters>");
            var descriptors = new SynevanParameters();
            descriptors.ReadPropertyDescriptorsFromXml(doc.DocumentElement);
            return descriptors;
        }

        [Fact]
        public void FeatureTextsRoundTripThroughTheGraphAndResolveTheirMaterial()
        {
            var material = new Material { Name = "Sand", MaterialTypeName = new MaterialType("Mohr-Coulomb", EMaterialCategory.Solids) };
            var library = new MaterialLibrary();
            library.Add(material, true);
            var graph = Rectangle();
            var face = graph.Faces.Single(f => f.Type == FaceType.Face);
            face.Features[typeof(Solid)] = new Solid(face) { Material = material, WeightType = EDALoadType.Unfavourable };
            var bottom = graph.Edges.Single(e => e.Bounds.Height == 0 && e.Bounds.Y == 0);
            bottom.Features[typeof(Support)] = new Support(ESupportType.FullyFixed, bottom) { UseRelaxation = EYesNo.Yes, RelaxationFactor = 0.25 };
            var top = graph.Edges.Single(e => e.Bounds.Height == 0 && e.Bounds.Y == 5);
            top.Features[typeof(FixedDistributedLoad)] = new FixedDistributedLoad(top) { BeginY = -10, EndY = -20 };

            // Materials are written and read before the graph, so that the material ID stored in
            // the Solid's text can be matched to a material of the library that has just been read
            // (checked with Assert.Same against read[1]).
            string materialsXml = Write("Materials", library.WriteXml);
            string graphXml = Write("Graph", graph.WriteXml);
            Assert.Contains(">1,Unfavourable</Feature>", graphXml); // Solid text: material ID, weight type

            // The three ID counters are restarted before anything is read back, so the read does
            // not depend on IDs left behind by earlier tests.
            Node.BeginSerializationID();
            Edge.BeginSerializationID();
            Face.BeginSerializationID();
            var read = new MaterialLibrary();
            Read(materialsXml, read.ReadXml);
            var copy = new Graph();
            Read(graphXml, copy.ReadXml);

            var solid = copy.Faces.Single(f => f.Type == FaceType.Face).FeatureOfType<Solid>();
            Assert.Same(read[1], solid.Material);
            Assert.Equal("Sand", solid.Material.Name);
            Assert.Equal(EDALoadType.Unfavourable, solid.WeightType);
            var support = copy.Edges.Single(e => e.ContainsFeature(typeof(Support))).FeatureOfType<Support>();
            Assert.Equal(ESupportType.FullyFixed, support.Type);
            Assert.Equal(EYesNo.Yes, support.UseRelaxation);
            Assert.Equal(0.25, support.RelaxationFactor);
            var load = copy.Edges.Single(e => e.ContainsFeature(typeof(FixedDistributedLoad))).FeatureOfType<FixedDistributedLoad>();
            // The load runs from -10 to -20 along the top edge; at (5,5), that edge's midpoint, it
            // gives (0, -15), the mean of its two ends.
            Assert.Equal(new[] { 0.0, -15.0 }, load.GetValue(new[] { 5.0, 5.0 }));
        }

        [Fact]
        public void PlatesOfDifferentMaterialsStaySeparateWhenTheirJointLosesItsThirdEdge()
        {
            // two plates in line, steel and concrete, and a third edge at their joint
            var graph = new Graph();
            var nodes = new[] { new Point(0, 0), new Point(5, 0), new Point(10, 0), new Point(5, 5) }.Select(p => new Node(p)).ToList();
            foreach (var node in nodes)
                graph.Insert(node);
            foreach (var end in new[] { 0, 2, 3 })
                graph.Insert(new Edge(EdgeType.Line, nodes[1], nodes[end]));
            // The edge from (5,0) to (0,0) has bounds starting at X 0 and gets steel; the edge to
            // (10,0) starts at X 5 and gets concrete.
            foreach (var edge in graph.Edges.Where(e => e.Bounds.Height == 0).ToList())
                edge.Features[typeof(Plate)] = new Plate(edge) { Material = new Material { Name = edge.Bounds.X == 0 ? "Steel" : "Concrete" } };

            // Deleting the vertical edge leaves (5,0) joining only two collinear edges; the
            // assertion checks that both edges remain, one per material, rather than being joined
            // into a single edge.
            graph.Delete(graph.Edges.Single(e => e.Bounds.Height > 0));

            Assert.Equal(new[] { "Concrete", "Steel" }, graph.Edges.Select(e => e.FeatureOfType<Plate>().Material.Name).OrderBy(n => n));
        }

        [Fact]
        public void ListsOfferTheFirstCommitsValuesOnceUnderTheirFirstCommitNames()
        {
            // The expected lists fix both the values FilterEnum returns and their order, and the
            // next assertion fixes the field name each value resolves to.
            var supports = HiddenAttribute.FilterEnum(typeof(ESupportType));

            Assert.Equal(new object[] { ESupportType.NormalFixed, ESupportType.TangentialFixed, ESupportType.FullyFixed, ESupportType.NoneFixed }, supports);
            Assert.Equal(new[] { "NormalFixed", "TangentialFixed", "FullyFixed", "NoneFixed" }, supports.Select(v => typeof(ESupportType).EnumField(v).Name));
            Assert.Equal(new object[] { EYesNo.No, EYesNo.Yes }, HiddenAttribute.FilterEnum(typeof(EYesNo)));
        }

        [Fact]
        public void MaterialIdZeroOrUnknownResolvesToNoMaterial()
        {
            // Both ID 0 and an ID that no read material carries give null rather than throwing.
            Assert.Null(Material.GetDeserializedMaterial(0));
            Assert.Null(Material.GetDeserializedMaterial(987654));
        }

        [Fact]
        public void ExpressionOfAParameterFollowsTheParametersItNames()
        {
            var descriptors = Descriptors(
                "<Property Name='E' Type='System.Double'><DefaultValue>30000</DefaultValue></Property>" +
                "<Property Name='nu' Type='System.Double'><DefaultValue>0.25</DefaultValue></Property>" +
                "<Property Name='G' Type='System.Double'><Expression>{E}/(2*(1+{nu}))</Expression></Property>");
            var parameters = new SynevanParameters();
            parameters.LoadParametersFromTypeDescriptor(descriptors, true);

            // With nu at its default 0.25, G = 50000 / (2 * 1.25) = 20000, checked to 9 places;
            // with the default E of 30000 it would have been 12000, so this shows G follows the
            // new value of E.
            parameters.SetValue("E", 50000.0);

            Assert.Equal(20000.0, (double)parameters.GetValue("G"), 9);
        }

        [Theory]
        [InlineData("{E}*/2")]
        [InlineData("({E}+1")]
        [InlineData("{E}+1)")]
        [InlineData("{E}%2")]
        public void MalformedExpressionIsRejected(string text)
        {
            // Each input has one fault the parser must reject: two operators in a row, an unclosed
            // bracket, an unopened bracket, or a % operator.
            Assert.Throws<ApplicationException>(() => ExpressionParser.Parse(text));
        }

        [Fact]
        public void VisibleMaterialParametersFollowTheirShowWhenAndHideWhenConditions()
        {
            // Registers the assembly that holds EYesNo, whose full name the UseTension descriptor
            // gives as its Type.
            SynevanProperty.RegisterAssembly(typeof(EYesNo).Assembly);
            var descriptors = Descriptors(
                "<Property Name='UseTension' Type='Synevan.Data.EYesNo'><DefaultValue>No</DefaultValue></Property>" +
                "<Property Name='TensionLimit' Type='System.Double'><ShowWhen Property='UseTension' Value='Yes'/></Property>" +
                "<Property Name='Dilation' Type='System.Double'><HideWhen Property='UseTension' Value='Yes'/></Property>" +
                "<Property Name='Internal' Type='System.Double'><IsBrowsable>false</IsBrowsable></Property>");
            var material = new Material { MaterialTypeName = new MaterialType("Mohr-Coulomb", EMaterialCategory.Solids) };
            material.Parameters.LoadParametersFromTypeDescriptor(descriptors, true);

            // With UseTension at its default No, TensionLimit is hidden because it shows only on
            // Yes, Dilation is shown, and Internal never appears because IsBrowsable is false.
            Assert.Equal(new[] { "UseTension", "Dilation" }, MaterialParameterInfo.GetVisibleParameters(material).Select(p => p.Name));

            material.Parameters.SetValue("UseTension", EYesNo.Yes);

            var visible = MaterialParameterInfo.GetVisibleParameters(material).ToList();
            // Once UseTension is Yes, TensionLimit appears and Dilation drops out; the order
            // follows the descriptors.
            Assert.Equal(new[] { "UseTension", "TensionLimit" }, visible.Select(p => p.Name));
            Assert.All(visible, p => Assert.Equal("Mohr-Coulomb", p.MaterialType));
        }

        [Fact]
        public void MapParameterInterpolatesInsideItsPointsRefusesPointsOutsideAndIsNotChangedByScalingItsClone()
        {
            var parameter = new MaterialParameter();
            var data = parameter.Data[EMaterialParameterDependency.Space];
            data.Type = EMaterialParameterType.Map;
            var points = new[] { new[] { 0.0, 0.0 }, new[] { 4.0, 0.0 }, new[] { 4.0, 2.0 }, new[] { 0.0, 2.0 }, new[] { 1.0, 1.0 } };
            // Values lie on the plane v = 2x + 3y + 1 at the four corners of a 4 by 2 rectangle
            // and at the inner point (1,1), so a point inside can be expected to give the plane's
            // value to 9 places.
            data.Map = new FunctionParameter { Points = points.ToList(), Values = points.Select(p => 2 * p[0] + 3 * p[1] + 1).ToArray() };
            data.Map.Build(1e-3, "c");

            // At (3, 0.5): 2 * 3 + 3 * 0.5 + 1 = 8.5.
            Assert.Equal(2 * 3.0 + 3 * 0.5 + 1, parameter.GetValue(new[] { 3.0, 0.5 }), 9);
            Assert.Equal(2 * 0.5 + 3 * 1.5 + 1, parameter.GetValue(new[] { 0.5, 1.5 }), 9);
            // (6, 1) lies beyond the points' x range of 0 to 4, so GetValue throws.
            Assert.Throws<Exception>(() => parameter.GetValue(new[] { 6.0, 1.0 }));

            // as Tables.InitMaterialParameters scales the clone it analyses with
            var clone = (MaterialParameter)parameter.Clone();
            // After Scale(2.0, 0.5) the clone at (0.5, 0.25) gives twice what the original gives
            // at (1, 0.5): 9 against 4.5. The next assertion checks that scaling the clone left
            // the original at 4.5.
            clone.Scale(2.0, 0.5);
            Assert.Equal(2 * 1.0 + 3 * 0.5 + 1, parameter.GetValue(new[] { 1.0, 0.5 }), 9);
            Assert.Equal(2 * (2 * 1.0 + 3 * 0.5 + 1), clone.GetValue(new[] { 0.5, 0.25 }), 9);
        }

        [Fact]
        public void StageResultsRoundTripKeepsBlocksSetsAndVectorComponents()
        {
            var graph = Rectangle();
            var face = graph.Faces.Single(f => f.Type == FaceType.Face);
            var block = new ResultBlock
            {
                Points = new[] { new Point(0, 0), new Point(10, 0), new Point(10, 5), new Point(0, 5) },
                Indexes = new[] { 0, 1, 2, 3 }
            };
            block.ShapeResults[face] = new ShapeResults { Simplexes = new[,] { { 0, 1, 2 }, { 0, 2, 3 } } };
            var set = new ResultSet("Displacements") { Averaged = true };
            // The NaN value must survive the round trip; Assert.Equal treats two NaNs as equal.
            set.Variables[0] = new ResultVariable("u[x]", EResVarType.Scalar, "Displacements") { Values = new[] { 0.0, 0.5, 0.25, double.NaN } };
            set.Variables[1] = new ResultVariable("u[y]", EResVarType.Scalar, "Displacements") { Values = new[] { -1.0, -2.0, 0.0, 0.0 } };
            set.Variables[2] = new ResultVariable("u vector", EResVarType.Vector, "Displacements");
            // The vector variable holds references to its two component variables rather than
            // values of its own; after reading, these must refer to the read set's own variables.
            set.Variables[2].Refs = new List<ResultVariable> { set.Variables[0], set.Variables[1] };
            block.ResultSets[set.Name] = set;
            var results = new StageResults { Status = EAnalysisStatus.Succeeded };
            results[EResType.Solids] = block;

            string graphXml = Write("Graph", graph.WriteXml);
            string resultsXml = Write("Results", results.WriteXml);
            Node.BeginSerializationID();
            Edge.BeginSerializationID();
            Face.BeginSerializationID();
            var copy = new StageResults();
            // The graph is read into copy.Data before the results, so that face references in
            // ShapeResults can be matched to faces of that graph, which Assert.Same checks.
            Read(graphXml, copy.Data.ReadXml);
            Read(resultsXml, copy.ReadXml);

            Assert.Equal(EAnalysisStatus.Succeeded, copy.Status);
            var readBlock = copy[EResType.Solids];
            Assert.Equal(block.Points, readBlock.Points);
            Assert.Equal(block.Indexes, readBlock.Indexes);
            var readFace = Assert.Single(readBlock.ShapeResults.Keys);
            Assert.Same(copy.Data.Faces.Single(f => f.Type == FaceType.Face), readFace);
            Assert.Equal(new[,] { { 0, 1, 2 }, { 0, 2, 3 } }, readBlock.ShapeResults[readFace].Simplexes);
            var readSet = readBlock.ResultSets["Displacements"];
            Assert.True(readSet.Averaged);
            Assert.Equal(new[] { 0.0, 0.5, 0.25, double.NaN }, readSet.Variables[0].Values);
            Assert.Equal(new[] { readSet.Variables[0], readSet.Variables[1] }, readSet.Variables[2].Refs);
            // The maximum is taken over 0, 0.5 and 0.25 and is 0.5; the NaN does not become the
            // maximum.
            Assert.Equal(0.5, readSet.Variables[0].Range.DataMaximumValue);
        }

        [Fact]
        public void XlsxRowWithAnEmptyCellGivesItsColumnCountAndValuesByCellReference()
        {
            // A1 = 1.5, B1 empty (no cell written), C1 = 2.5
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            using (var doc = SpreadsheetDocument.Create(file, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
            {
                var book = doc.AddWorkbookPart();
                book.Workbook = new Xl.Workbook();
                var sheet = book.AddNewPart<WorksheetPart>();
                var row = new Xl.Row { RowIndex = 1 };
                row.Append(new Xl.Cell { CellReference = "A1", CellValue = new Xl.CellValue("1.5") }, new Xl.Cell { CellReference = "C1", CellValue = new Xl.CellValue("2.5") });
                sheet.Worksheet = new Xl.Worksheet(new Xl.SheetData(row));
                book.Workbook.AppendChild(new Xl.Sheets(new Xl.Sheet { Id = book.GetIdOfPart(sheet), SheetId = 1, Name = "Data" }));
            }
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");   // a decimal comma: the file's numbers are invariant
            try
            {
                using (var importer = new DataImporter(file, new CsvImportParameters { FirstRowIsHeader = false }))
                {
                    var first = importer.Rows[0];
                    Assert.Equal(3, DataImporter.GetColumnCount(first));
                    // B1 has no cell, so column 1 reads 0.0, and the column count of 3 comes from
                    // the reference C1 rather than from the two cells that exist.
                    Assert.Equal(new[] { 1.5, 0.0, 2.5 }, Enumerable.Range(0, 3).Select(c => DataImporter.GetCell(first, c)));
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
                File.Delete(file);
            }
        }

        /// <summary>
        /// Gives the abstract steps do-nothing bodies so that only PrepareAnalysisQueue, inherited
        /// from AnalysisRunner, is exercised.
        /// </summary>
        private class QueueRunner : AnalysisRunner
        {
            public QueueRunner(SynevanProject project)
            {
                TheProject = project;
            }

            public override IEnumerable<Stage> PreRunAnalysis(SynevanProject project) { return null; }

            public override bool PerformAnalysis(IEnumerable<Stage> analysisQueue) { return false; }

            public override void PostRunAnalysis() { }
        }

        [Fact]
        public void QueuedStagesRunAfterTheStageTheyStartFromAndNeedItsResults()
        {
            var project = new SynevanProject(false);
            var first = new Stage(project.DesignApproaches) { Name = "1" };
            var second = new Stage(project.DesignApproaches) { Name = "2", StartFrom = first, RunFlag = ERunFlag.ToRun };
            var third = new Stage(project.DesignApproaches) { Name = "3", StartFrom = second, RunFlag = ERunFlag.ToRun };
            // The stages are added out of order, yet the queue comes out as second then third,
            // following the StartFrom chain rather than list order.
            foreach (var stage in new[] { first, third, second })
                project.Stages.Add(stage);
            bool isAnalysisNeeded;

            var queue = new QueueRunner(project).PrepareAnalysisQueue(out isAnalysisNeeded);

            Assert.Equal(new[] { second, third }, queue);
            Assert.True(isAnalysisNeeded); // the first stage has no results yet
            // The first stage is followed because the second starts from it; no stage starts from
            // the third.
            Assert.True(first.IsFollowed);
            Assert.False(third.IsFollowed);

            // Once the first stage's result is marked Succeeded, the stages queued from it have
            // the results they need, so no extra analysis is reported.
            first.Result.Status = EAnalysisStatus.Succeeded;
            new QueueRunner(project).PrepareAnalysisQueue(out isAnalysisNeeded);
            Assert.False(isAnalysisNeeded);
        }
    }
}
