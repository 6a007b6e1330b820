/*
 * Reads and writes project XML the way the application does and checks that nothing is lost. Every
 * test first loads the settings resources into SynevanProject's static defaults, which projects,
 * stages and materials take their parameters from; the last test clears one default and restores
 * it in a finally block. Projects are read through G2AnalysisRunner.ReadProject, either from the
 * example file or from text. They are written with WriteXml inside a Project element, or with
 * SaveProject to a temporary file, then read back and compared.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml;
using Synevan.Data;
using Synevan.G2Cmd;
using Synevan.Shapes;
using Xunit;

namespace Synevan.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, so the static settings and localizer
    /// these tests change cannot be swapped under another test in the same collection.
    /// </summary>
    [Collection("Graph")]
    public class ProjectFileTests
    {
        /// <summary>
        /// Found once, when the class is first used; the example project is read from under this
        /// folder.
        /// </summary>
        private static readonly string Repo = FindRepo();

        private static string FindRepo()
        {
            // CodeBase is a URI, so LocalPath turns it into a file path. The loop then climbs from
            // the test assembly's folder until a parent holds the marker folder. At the root
            // GetDirectoryName gives null and Path.Combine throws, so a missing folder fails the
            // tests instead of looping.
            var dir = Path.GetDirectoryName(new Uri(typeof(ProjectFileTests).Assembly.CodeBase).LocalPath);
            while (!Directory.Exists(Path.Combine(dir, "012_SybeLix")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        // The settings resources handed over as the program's Main does.
        private static void LoadSettings()
        {
            // Each test calls this first because the defaults read here are static and another
            // test may have changed them.
            SynevanProject.LoadXmlResources(G2AnalysisRunner.ReadXmlResources(null));
        }

        private static XmlReader Reader(TextReader text)
        {
            // Comments and whitespace are skipped so the indented text that Write produces reads
            // the same as the file does.
            return XmlReader.Create(text, new XmlReaderSettings { IgnoreComments = true, IgnoreWhitespace = true });
        }

        // The example project, read as the file menu and SybeLix read a file.
        private static SynevanProject ReadExample(out string errorMessage)
        {
            using (var reader = Reader(new StreamReader(Path.Combine(Repo, "examples", "Footing.g2x"))))
                return G2AnalysisRunner.ReadProject(reader, out errorMessage);
        }

        /// <summary>
        /// The error message is dropped; on input that is not a project the result is null, which
        /// callers assert on.
        /// </summary>
        private static SynevanProject Read(string xml)
        {
            string errorMessage;
            using (var reader = Reader(new StringReader(xml)))
                return G2AnalysisRunner.ReadProject(reader, out errorMessage);
        }

        /// <summary>
        /// WriteXml writes only the project's content, so the root element is added here. The
        /// writer is disposed before ToString so all output is flushed, and indenting lets two
        /// writes be compared as text.
        /// </summary>
        private static string Write(SynevanProject project)
        {
            var text = new StringBuilder();
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { Indent = true }))
            {
                writer.WriteStartElement("Project");
                project.WriteXml(writer);
                writer.WriteEndElement();
            }
            return text.ToString();
        }

        /// <summary>
        /// Builds a 4 by 2 rectangle. Nodes go in before the edges that join them, and edge i runs
        /// from node i to node (i + 1) % 4, so i = 3 closes the loop back to node 0 and the graph
        /// has one face.
        /// </summary>
        private static Stage NewStage(SynevanProject project, string name)
        {
            var stage = new Stage(project.DesignApproaches) { Name = name };
            var nodes = new[] { new Point(0, 0), new Point(4, 0), new Point(4, 2), new Point(0, 2) }.Select(p => new Node(p)).ToList();
            foreach (var node in nodes)
                stage.Data.Insert(node);
            for (int i = 0; i < 4; i++)
                stage.Data.Insert(new Edge(EdgeType.Line, nodes[i], nodes[(i + 1) % 4]));
            project.Stages.Add(stage);
            return stage;
        }

        [Fact]
        public void ExampleReadsWritesAndReadsBackToTheSameProject()
        {
            LoadSettings();
            string errorMessage;
            var example = ReadExample(out errorMessage);

            Assert.Null(errorMessage);
            Assert.Equal(new[] { "Sand", "Clay" }, example.Materials.Values.Select(m => m.Name));
            // Materials is looked up by key, and key 2 is Clay, the second of the two values.
            var clay = example.Materials[2];
            Assert.Same(MaterialType.Registered["Mohr-Coulomb"], clay.MaterialTypeName);
            Assert.Equal(20.0, clay.Parameters.GetValue("c"));
            Assert.Equal(EYesNo.No, clay.Parameters.GetValue("UseTensionCutOff"));
            Assert.Equal(9.81, example.ProjectParameters.GetValue("Gravity"));
            Assert.Equal(1.0, Assert.Single(example.DesignApproaches).Parameters.GetValue("U_Permanent"));
            var stage = Assert.Single(example.Stages);
            Assert.Equal(EAnalysisType.LimitAnalysis, stage.AnalysisType);
            Assert.Equal(ERunFlag.ToRun, stage.RunFlag);
            // A stage read from a file carries every parameter its analysis type defines, none
            // missing and none extra.
            Assert.Equal(Stage.StageSettingsPerType["LimitAnalysis"].Properties.Count, stage.Parameters.Properties.Count);
            Assert.Equal(8, stage.Data.Nodes.Count);
            // Ordering by Y puts the lower face first: Rect(0, 0, 20, 5) is the clay and Rect(0,
            // 5, 20, 5) the sand above it.
            var faces = stage.Data.Faces.Where(f => f.Type == FaceType.Face).OrderBy(f => f.Bounds.Y).ToList();
            Assert.Equal(new[] { new Rect(0, 0, 20, 5), new Rect(0, 5, 20, 5) }, faces.Select(f => f.Bounds));
            Assert.Same(clay, faces[0].FeatureOfType<Solid>().Material);
            Assert.Same(example.Materials[1], faces[1].FeatureOfType<Solid>().Material);
            var load = stage.Data.Edges.Single(e => e.ContainsFeature(typeof(MultiplierDistributedLoad)));
            // The load lies on a horizontal edge from x = 9 to 11 at y = 10, the top of the upper
            // face.
            Assert.Equal(new Rect(9, 10, 2, 0), load.Bounds);
            Assert.Equal(5, stage.Data.Edges.Count(e => e.ContainsFeature(typeof(Support))));

            string written = Write(example);
            var copy = Read(written);

            // Writing the copy must give exactly the text written from the example, so a read
            // followed by a write loses or reorders nothing.
            Assert.Equal(written, Write(copy));
            // The copy's solid must point at the copy's own material object, so materials are
            // joined to faces again on read.
            Assert.Same(copy.Materials[2], copy.Stages[0].Data.Faces.Single(f => f.Bounds.Y == 0 && f.Type == FaceType.Face).FeatureOfType<Solid>().Material);
        }

        [Fact]
        public void NewStageCopiesTheExampleGraphWithItsLoad()
        {
            LoadSettings();
            string errorMessage;
            var example = ReadExample(out errorMessage);

            // as StageManager.CreateNewStage copies the current stage's graph
            var copy = example.Stages[0].Data.Copy(true);
            var load = copy.Edges.Single(e => e.ContainsFeature(typeof(MultiplierDistributedLoad)));
            Assert.Equal(new Rect(9, 10, 2, 0), load.Bounds);
            // The copied load's RelatedShape must be the copied edge itself, not the example's
            // edge it came from.
            Assert.Same(load, load.FeatureOfType<MultiplierDistributedLoad>().RelatedShape);
        }

        [Fact]
        public void SettingsHandedOverGiveNewProjectsStagesAndMaterialsTheirDescriptorsAndDefaults()
        {
            LoadSettings();

            // as FileRibbonMenu.NewProject makes a project and its first stage
            var project = new SynevanProject(false);
            var stage = new Stage(project.DesignApproaches) { Name = "Stage 1" };
            stage.Parameters.LoadParametersFromTypeDescriptor((ICustomTypeDescriptor)Stage.StageSettingsPerType[stage.AnalysisType.ToString()], true);
            // Whether found or made, the fluid material must have the Fluid type and all of that
            // type's parameters.
            var fluid = project.GetFirstOrNewMaterial(EMaterialCategory.Fluids);

            Assert.Equal(9.81, project.ProjectParameters.GetValue("Gravity"));
            Assert.Equal(1, project.ProjectParameters.GetValue("RFruns"));
            Assert.Equal(3, project.DigitsResults);
            Assert.Equal("Unity", Assert.Single(project.DesignApproaches).Name);
            // Each project gets its own parameters for the default design approach, so editing
            // them leaves the static defaults untouched.
            Assert.NotSame(SynevanProject.DefaultDesignApproaches[0].Parameters, project.DesignApproaches[0].Parameters);
            Assert.Equal(1000, stage.Parameters.GetValue("TargetElements"));
            Assert.Equal("Fluid", fluid.MaterialTypeName.Name);
            Assert.Equal(MaterialType.Registered["Fluid"].Parameters.Properties.Count, fluid.Parameters.Properties.Count);
        }

        [Fact]
        public void DefaultLibraryHoldsAMaterialOfEachRegisteredTypeWithItsDefaults()
        {
            LoadSettings();
            var library = SynevanProject.DefaultMaterials.Values.ToList();

            // Both lists are ordered by name so only their contents are compared: exactly one
            // library material for each registered type.
            Assert.Equal(MaterialType.Registered.Values.OrderBy(t => t.Name), library.Select(m => m.MaterialTypeName).OrderBy(t => t.Name));
            Assert.All(library, m => Assert.Equal(m.MaterialTypeName.Parameters.Properties.Count, m.Parameters.Properties.Count));
            Assert.Equal(20.0, library.Single(m => m.Name == "Mohr-Coulomb").Parameters.GetValue("Gamma"));
        }

        [Fact]
        public void MaterialGivesTheGridItsTypeColourAndParametersUnderTheNamesTheWindowReads()
        {
            LoadSettings();
            Synevan.Shared.Localizer.Default = new Synevan.Localize.DefaultLocalizer();
            // A clone, so setting its type below leaves the static library material as it was.
            var material = (Material)SynevanProject.DefaultMaterials.Values.Single(m => m.Name == "Mohr-Coulomb").Clone();
            // Browsable properties are keyed by the display names the grid shows. The localizer
            // set above makes these names match the Resources.Dat texts, and ToDictionary throws
            // if two properties share a name.
            var shown = TypeDescriptor.GetProperties(material).Cast<PropertyDescriptor>().Where(p => p.IsBrowsable).ToDictionary(p => p.DisplayName);

            Assert.Same(material.MaterialTypeName, shown[Resources.Dat.Nme_MaterialType].GetValue(material));
            Assert.Equal(material.MaterialColor, shown[Resources.Dat.Nme_Color].GetValue(material));
            Assert.Same(material.Parameters, shown.Values.Single(p => p.PropertyType == typeof(Synevan.Parameters.SynevanParameters)).GetValue(material));

            // a type typed in the grid goes through the property's converter and brings that type's parameters
            var type = shown[Resources.Dat.Nme_MaterialType];
            type.SetValue(material, type.Converter.ConvertFrom("Tresca"));
            // Changing the type replaces the parameter set with Tresca's, counted against the
            // registered Tresca type.
            Assert.Equal(MaterialType.Registered["Tresca"].Parameters.Properties.Count, material.Parameters.Properties.Count);
        }

        [Fact]
        public void StagesKeepTheStageTheyStartFromAndTheirResultsOnTheGraphTheyWereComputedOn()
        {
            LoadSettings();
            var project = new SynevanProject(false);
            var first = NewStage(project, "Initial");
            var second = NewStage(project, "Loading");
            first.StartFrom = second; // a stage may name a stage written after it
            var face = second.Data.Faces.Single(f => f.Type == FaceType.Face);
            // The result clones the stage's graph now, before the node added below, so the stage
            // ends with 5 nodes and its result keeps 4.
            second.Result.CloneData(second);
            second.Result.Status = EAnalysisStatus.Succeeded;
            second.Result.CriticalResults = new Dictionary<string, string> { { "Load multiplier", "12.5" } };
            var block = new ResultBlock { Points = new[] { new Point(0, 0), new Point(4, 0), new Point(4, 2) }, Indexes = new[] { 0, 1, 2 } };
            // The block is keyed by face.Clone; after reading, the key must be the face in the
            // result's own graph, not the stage's.
            block.ShapeResults[face.Clone] = new ShapeResults { Simplexes = new[,] { { 0, 1, 2 } } };
            block.ResultSets["Displacements"] = new ResultSet("Displacements");
            var displacements = block.ResultSets["Displacements"].Variables;
            displacements[0] = new ResultVariable("u[x]", EResVarType.Node, "Displacements") { Values = new[] { 0.0, 0.05, 0.0 } };
            displacements[1] = new ResultVariable("u[y]", EResVarType.Node, "Displacements") { Values = new[] { 0.0, 0.0, -0.1 } };
            // as the engine builds them (Results.FormDistributions): the stage's deformations, which are the total ones too
            block.StageDeformationVectors = new ResultVariable("StageDeformations", EResVarType.Vector) { Refs = new List<ResultVariable> { displacements[0], displacements[1] } };
            // One variable object serves as both stage and total deformations; after reading, both
            // must refer to the variables read back.
            block.TotalDeformationVectors = block.StageDeformationVectors;
            second.Result[EResType.Solids] = block;
            second.Data.Insert(new Node(new Point(2, 0))); // the stage changed after its analysis

            // saved as the file menu saves, read back as it reads
            string file = Path.GetTempFileName();
            SynevanProject copy;
            try
            {
                project.SaveProject(file, true, false, false, null);
                copy = Read(File.ReadAllText(file));
            }
            finally
            {
                File.Delete(file);
            }

            var readFirst = copy.Stages[0];
            var readSecond = copy.Stages[1];
            Assert.Same(readSecond, readFirst.StartFrom);
            Assert.Equal(EAnalysisStatus.Succeeded, readSecond.Result.Status);
            Assert.Equal("12.5", readSecond.Result.CriticalResults["Load multiplier"]);
            // Five stage nodes against four result nodes shows the result kept the graph it was
            // computed on, not the changed stage.
            Assert.Equal(5, readSecond.Data.Nodes.Count);
            Assert.Equal(4, readSecond.Result.Data.Nodes.Count);
            var shape = Assert.Single(readSecond.Result[EResType.Solids].ShapeResults.Keys);
            Assert.Same(readSecond.Result.Data.Faces.Single(f => f.Type == FaceType.Face), shape);
            var readBlock = readSecond.Result[EResType.Solids];
            // Skip(2) leaves the third value, -0.1, the y displacement at (4, 2).
            Assert.Equal(new[] { -0.1 }, readBlock.ResultSets["Displacements"].Variables[1].Values.Skip(2));
            // a click on the results view (PointResults2D) finds the simplex under the point in the block read back
            var atPoint = new WelviRel.Data.PointResults2D(readSecond.Result, EResType.Solids, 3);
            atPoint.CalculateResults(new Point(3, 1), null);
            // At (3, 1) in the triangle (0,0), (4,0), (4,2) the weights are 0.25, 0.25 and 0.5, so
            // u[y] = 0.5 × -0.1 = -0.05. Entry 0 is the set's header line and entry 2 is u[y].
            Assert.Equal(new KeyValuePair<string, string>("  u[y]", "-0.050"), atPoint["Displacements"][2]);
            foreach (var vectors in new[] { readBlock.StageDeformationVectors, readBlock.TotalDeformationVectors })
                Assert.Equal(new[] { readBlock.ResultSets["Displacements"].Variables[0], readBlock.ResultSets["Displacements"].Variables[1] }, vectors.Refs);
            // The first stage never ran, so it reads back with no result status.
            Assert.Equal(EAnalysisStatus.None, readFirst.Result.Status);
        }

        [Fact]
        public void SavedProjectLeavesSeparateResultsToItsResultFile()
        {
            LoadSettings();
            var project = new SynevanProject(false) { IsModified = true };
            var stage = NewStage(project, "Stage 1");
            stage.Result.CloneData(stage);
            stage.Result.Status = EAnalysisStatus.Succeeded;
            string projectFile = Path.GetTempFileName();
            string resultFile = Path.GetTempFileName();
            try
            {
                // as FileRibbonMenu.Save_Click saves with results in a separate file
                project.SaveProject(projectFile, true, false, true, w => w.WriteElementString("StageManager", "state"));
                // The result file holds the stage under the same GUID with its result and result
                // graph, but none of the stage's own nodes.
                project.SaveProject(resultFile, true, true, false, null);

                var saved = Read(File.ReadAllText(projectFile));
                // Saving the project file clears IsModified, which was set to true when the
                // project was made.
                Assert.False(project.IsModified);
                Assert.Equal(4, saved.Stages[0].Data.Nodes.Count);
                // Results went to the other file, so the stage in the project file reads back with
                // status None although it succeeded.
                Assert.Equal(EAnalysisStatus.None, saved.Stages[0].Result.Status);
                // The element the callback wrote is kept as raw XML under PresentationState rather
                // than being read into the project.
                Assert.Equal("<StageManager>state</StageManager>", saved.DeferredRead["PresentationState"]);
                var results = Read(File.ReadAllText(resultFile));
                Assert.Equal(stage.GUID, results.Stages[0].GUID);
                Assert.Empty(results.Stages[0].Data.Nodes);
                Assert.Equal(EAnalysisStatus.Succeeded, results.Stages[0].Result.Status);
                Assert.Equal(4, results.Stages[0].Result.Data.Nodes.Count);
            }
            finally
            {
                File.Delete(projectFile);
                File.Delete(resultFile);
            }
        }

        [Fact]
        public void FileThatIsNotAProjectOrIsCutShortReadsAsNoProject()
        {
            LoadSettings();
            string written = Write(new SynevanProject(false));
            string errorMessage;

            // A document whose root is Materials is not a project, so ReadProject returns null.
            Assert.Null(Read("<Materials><Material ID=\"1\" Name=\"Sand\" /></Materials>"));
            // Cutting the text just before <Stages leaves the document unclosed, which also reads
            // as null.
            Assert.Null(Read(written.Substring(0, written.IndexOf("<Stages", StringComparison.Ordinal))));

            SynevanProject.DefaultDesignApproaches = null; // a project that cannot be made
            try
            {
                using (var reader = Reader(new StringReader(written)))
                    Assert.Null(G2AnalysisRunner.ReadProject(reader, out errorMessage));
                // When the project itself cannot be built, ReadProject returns null with the
                // message from Resources.Apl.Lic_26.
                Assert.Equal(Resources.Apl.Lic_26, errorMessage);
            }
            finally
            {
                // Restores the static defaults even when an assertion fails, so later tests see a
                // whole set of settings.
                LoadSettings();
            }
        }
    }
}
