/*
 * Drives a project analysis for the command-line tool and loads the project file and localized XML
 * data it needs. ReadProject turns a "Project" XML element into a project, and ReadXmlResources
 * reads six embedded XML documents for a culture. A run is a fixed sequence: PreRunAnalysis stores
 * the project, builds the stage queue and subscribes to each stage's property changes;
 * PerformAnalysis hands the queue to the G2 engine; PostRunAnalysis clears the run flag of stages
 * left out. While the engine runs, run-flag changes go to the progress object by stage GUID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Synevan.Analysis;
using Synevan.Analysis.G2;
using Synevan.App;
using Synevan.Data;
using Synevan.Shapes;
using Synevan.Localize;
using Sp;


namespace Synevan.G2Cmd
{
    public class G2AnalysisRunner : AnalysisRunner

    {
        /// <summary>
        /// PerformAnalysis sets this and PostRunAnalysis reads it, so PostRunAnalysis must be
        /// called after PerformAnalysis.
        /// </summary>
        private IEnumerable<Stage> Queue;

        public G2AnalysisRunner(IAnalysisProgress progress)
        {
            this.Progress = progress;
            // These are static settings, so creating a runner changes the application name and the
            // default project extension for the whole process.
            SynevanAppContext.AppName = "SybeLix";
            SynevanProject.DefaultExtension = ".g2x";
        }

        public static SynevanProject ReadProject(XmlReader reader, out string errorMessage)
        {
            errorMessage = null;
            // BeginSerializationID is called on the node, edge and face types before any XML is
            // read.
            Node.BeginSerializationID(); 
            Edge.BeginSerializationID();
            Face.BeginSerializationID();
            SynevanProject project =null;

            try
            {
                reader.MoveToContent();
                // If the first content element is not named Project, null is returned with
                // errorMessage left null; any exception while reading also yields null.
                if (reader.Name == "Project")
                {
                    try { project = new SynevanProject(false) { Filename = reader.GetAttribute("Filename") }; }
                    catch (Exception)
                    {
                        // errorMessage is set only when creating the project object fails; the
                        // rethrow lands in the outer catch, which returns null.
                        errorMessage = Resources.Apl.Lic_26;
                        throw new InvalidOperationException();
                    }
                    project.ReadXml(reader);
                } 
            }
            catch (Exception)
            {
                return null;
            }
            return project; 
        }
        public static Dictionary<EXmlResource, byte[]> ReadXmlResources(string culture)
        {
            Dictionary<EXmlResource, byte[]> xmlResources = new Dictionary<EXmlResource, byte[]>();
            Assembly executing = System.Reflection.Assembly.GetExecutingAssembly();
            // Both suffixes are empty for "en", the empty string or null, which selects the base
            // resource names; for "de-DE" the DesignApproach name becomes
            // "SybeLix.Resources.Data.de_DE.DesignApproach_de_DE.xml".
            string langToUse = (culture == "en" || culture == "" || culture == null) ? "" : "." + culture.Replace("-", "_");
            string langFile = (culture == "en" || culture == "" || culture == null) ? "" : "_" + culture.Replace("-", "_");

            Stream stream = executing.GetManifestResourceStream("SybeLix.Resources.Data" + langToUse + ".DesignApproach" + langFile + ".xml");
            // Each stream is read whole into a byte array, stored under its resource kind.
            xmlResources[EXmlResource.Designapproach] = new BinaryReader(stream).ReadBytes((int)stream.Length);
            stream = executing.GetManifestResourceStream("SybeLix.Resources.Data" + langToUse + ".DefaultScenarios" + langFile + ".xml");
            xmlResources[EXmlResource.Scenario] = new BinaryReader(stream).ReadBytes((int)stream.Length);
            stream = executing.GetManifestResourceStream("SybeLix.Resources.Data" + langToUse + ".ProjectSettings" + langFile + ".xml");
            xmlResources[EXmlResource.ProjectSettings] = new BinaryReader(stream).ReadBytes((int)stream.Length);
            stream = executing.GetManifestResourceStream("SybeLix.Resources.Data" + langToUse + ".StageSettings" + langFile + ".xml");
            xmlResources[EXmlResource.StageSettings] = new BinaryReader(stream).ReadBytes((int)stream.Length);
            stream = executing.GetManifestResourceStream("SybeLix.Resources.Data" + langToUse + ".MaterialTypes" + langFile + ".xml");
            xmlResources[EXmlResource.MaterialTypes] = new BinaryReader(stream).ReadBytes((int)stream.Length);
            stream = executing.GetManifestResourceStream("SybeLix.Resources.Data" + langToUse + ".Materials" + langFile + ".xml");
            xmlResources[EXmlResource.Materials] = new BinaryReader(stream).ReadBytes((int)stream.Length);
            return xmlResources;
        }

        #region FEABC AnalysisRunner implementations
        /// <summary>
        /// Prepares the analysis queue before analysis is performed
        /// </summary>
        public override IEnumerable<Stage> PreRunAnalysis(SynevanProject project)
        {
            TheProject = project;
            bool isAnalysisNeeded;
            List<Stage> analysisQueue = PrepareAnalysisQueue(out isAnalysisNeeded);
                
            
            // When PrepareAnalysisQueue reports isAnalysisNeeded as true, null is returned and no
            // stage handlers are attached.
            if (isAnalysisNeeded)
            {
                return null;
            }

            foreach (var stage in analysisQueue)
            {
                stage.PropertyChanged += Stage_PropertyChanged;
            }
            return analysisQueue;
        }

        /// <summary>
        /// Runs G2 command engine
        /// </summary>
        public override bool PerformAnalysis(IEnumerable<Stage> analysisQueue)
        {
            // Copying the queue into a HashSet makes the Contains checks in PostRunAnalysis set
            // lookups; true is returned once the engine call returns.
            Queue = new HashSet<Stage>(analysisQueue);
            G2Analysis.PerformAnalysis(Queue, TheProject.ProjectParameters, Progress);
            return true;
        }

        /// <summary>
        /// Resets the run flag of the stages that were not queued
        /// </summary>
        public override void PostRunAnalysis()
        {
            // Each project stage that was not in the queue passed to PerformAnalysis gets RunFlag
            // None.
            foreach (var stage in TheProject.Stages.Where(stage => !
                    Queue.Contains(stage)))
            {
                stage.RunFlag = ERunFlag.None;
            }
        }
        
        #endregion

        /// <summary>
        /// Reports the run flag of the stage to the progress
        /// </summary>
        void Stage_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Stage stage = (Stage)sender;
            // Only RunFlag changes are forwarded, keyed by the stage GUID as a string; the console
            // logger's UpdateRunFlag is empty, so with that logger they have no visible effect.
            if (e.PropertyName == "RunFlag")
            {
                Progress.UpdateRunFlag(stage.GUID.ToString(), stage.RunFlag);
              
            }
        }

    }
}
