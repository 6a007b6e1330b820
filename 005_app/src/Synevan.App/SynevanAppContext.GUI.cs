/*
 * Holds the running application's settings, sample repository and file lists, and passes the rest
 * of the GUI through to the main window. The constructor takes the settings and samples, fixes the
 * example list once, and fills the video list later, when the sample repository's feed arrives.
 * The other lists, such as manuals and languages, rescan the program folder on each read.
 * WritePresentationStates saves the stage list and the property grid's expanded categories with a
 * project. The main-window members find the open MainWindow on each call, so they work only while
 * one is open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using Synevan.Data;
using Synevan.Shapes;
using Synevan.Shared;
using Synevan.Shared.Utilities;
using WelviRel.GUI;
using ZalmeRel;

namespace Synevan.App
{
    /// <summary>
    /// The running WPF application: its settings and files, and the main window's members that the rest of the GUI calls.
    /// </summary>
    public partial class SynevanAppContext
    {
        /// <summary>The running application, created at start-up before the main window.</summary>
        public static SynevanAppContext Current { get; set; }

        /// <summary>
        /// Needs Application.Current to exist, because the feed continuation posts to its
        /// dispatcher.
        /// </summary>
        public SynevanAppContext(ISynevanAppSettings settings, ISampleRepository samples)
        {
            AppSettings = settings;
            Samples = samples;
            // Read once here; a missing examples folder gives an empty list, even if samples
            // exist.
            ProjectExamples = Directory.Exists(ExamplesFolder) ? samples.Samples.Select(f => f.Name).ToArray() : new string[0];
            VideoFiles = new ObservableCollection<KeyValuePair<string, string>>();
            // the feed's videos, when it has been read, on the application's thread
            samples.AsyncInfo.ContinueWith(t => Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // A feed without videos adds nothing. The items are added on the dispatcher
                // because the ObservableCollection is bound to the UI.
                foreach (var video in t.Result.Videos ?? new Shared.Controls.Video[0])
                    VideoFiles.Add(new KeyValuePair<string, string>(video.Key, "https://www.youtube.com/watch?v=" + video.YoutubeId));
            })), System.Threading.Tasks.TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        /// <summary>
        /// Null when no MainWindow is open; every forwarding member below reads through it.
        /// </summary>
        private static MainWindow Window => Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();

        #region The application's state

        /// <summary>The example projects shipped in the "examples" folder beside the program.</summary>
        public static string ExamplesFolder => Path.Combine(FileIO.AppFolder, "examples");

        public ISynevanAppSettings AppSettings { get; private set; }
        public SynevanCustomSettings CurrentSettings => AppSettings.ScreenSettings;
        public ISampleRepository Samples { get; private set; }
        public string DefaultExtension => ".g2x";
        /// <summary>
        /// For example, the name "AutoSave.g2x" is passed to FileIO.TempFile.
        /// </summary>
        public string AutoSaveFilename => FileIO.TempFile("AutoSave" + DefaultExtension);
        /// <summary>
        /// Builds a new BitmapImage on each read.
        /// </summary>
        public ImageSource BrandImage => new BitmapImage(new Uri("pack://application:,,,/WelviRel;component/Resources/Brand.png"));
        public IEnumerable<string> ProjectExamples { get; private set; }
        /// <summary>
        /// Rescans the manuals folder on each read and gives an empty list when the folder is
        /// missing.
        /// </summary>
        public IEnumerable<string> ManualFiles => Directory.Exists(Path.Combine(FileIO.AppFolder, "manuals")) ? Directory.GetFiles(Path.Combine(FileIO.AppFolder, "manuals"), "*.pdf") : new string[0];
        public ObservableCollection<KeyValuePair<string, string>> VideoFiles { get; private set; }

        /// <summary>Whether an analysis runs in this program (then no other project may be opened).</summary>
        public bool AnalysisRunning { get; set; }

        /// <summary>The languages of the user interface: English and each culture whose resources are installed beside the program.</summary>
        public IEnumerable<CultureInfo> Languages => new[] { CultureInfo.GetCultureInfo("en") }.Concat(
            Directory.GetDirectories(FileIO.AppFolder).Select(Path.GetFileName)
                .Where(d => File.Exists(Path.Combine(FileIO.AppFolder, d, "Synevan.Core.resources.dll")))
                .Select(CultureInfo.GetCultureInfo));

        /// <summary>
        /// Matches by two-letter code, so a UI culture "de-AT" picks an installed "de" folder. With
        /// no match it falls back to the first entry, English.
        /// </summary>
        public CultureInfo CurrentLanguage => Languages.FirstOrDefault(c => c.TwoLetterISOLanguageName == CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) ?? Languages.First();

        public void CloseSplashWindow()
        {
            // The splash windows are copied to a list before any of them is closed.
            foreach (var splash in Application.Current.Windows.OfType<SplashWindow>().ToList())
                splash.Close();
        }

        /// <summary>Writes the presentation state saved with a project: the stage list and the expanded categories of the property grid.</summary>
        public void WritePresentationStates(XmlWriter writer)
        {
            // The order StageManager, MaterialStates, PointResultsStates is the order of the saved
            // elements.
            writer.WriteStartElement("StageManager");
            StageManager.WriteXml(writer);
            writer.WriteEndElement();
            writer.WriteStartElement("MaterialStates");
            foreach (var state in MaterialStates)
            {
                // Finds a material's ID by searching the project's dictionary for the same value.
                var id = SynevanProject.Current.Materials.FirstOrDefault(kvp => kvp.Value == state.Key);
                // A material that is no longer in the project gives the default pair, with a null
                // Value, and its state is not saved.
                if (id.Value == null) continue;
                writer.WriteStartElement("Material");
                writer.WriteAttributeString("ID", id.Key.ToString(CultureInfo.InvariantCulture));
                state.Value.WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteFullEndElement(); // the reader steps into the element: it must have an end tag
            writer.WriteStartElement("PointResultsStates");
            foreach (var state in PointResultsStates)
            {
                writer.WriteStartElement("PointResults");
                // The EResType is written by its name.
                writer.WriteAttributeString("Type", state.Key.ToString());
                state.Value.WriteXml(writer);
                writer.WriteEndElement();
            }
            // Same full end tag as MaterialStates, so an empty list still has an end tag.
            writer.WriteFullEndElement();
        }

        #endregion

        #region The main window's members

        /// <summary>
        /// These members pass straight through to the current MainWindow.
        /// </summary>
        public StageManager StageManager => Window.StageManager;
        public WelviRelCanvas CurrentCanvas => Window.CurrentCanvas;
        public HashSet<SynevanShape> SelectedObjects => Window.SelectedObjects;
        public bool ShowResults => Window.ShowResults;
        public Dictionary<Material, CategoryStates> MaterialStates => Window.ThePropertyTab.MaterialStates;
        public Dictionary<EResType, CategoryStates> PointResultsStates => Window.ThePropertyTab.PointResultsStates;

        public ETool CurrentTool
        {
            get { return Window.CurrentTool; }
            set { Window.CurrentTool = value; }
        }

        public void UpdatePGSelectedObject() => Window.ThePropertyTab.UpdatePGSelectedObject();
        public WelviRelCanvas GetCanvas(object sender) => Window.GetCanvas(sender);
        public void ActivateStageCanvas(Stage stage) => Window.ActivateStageCanvas(stage);
        public void CleanProjectUI() => Window.CleanProjectUI();
        public void InitializeProjectUI() => Window.InitializeProjectUI();
        public void InitializeStageUI(Stage stage, bool select = true, int insertAfter = -1) => Window.InitializeStageUI(stage, select, insertAfter);
        /// <summary>
        /// The canvas is cast to WelviRelCanvas; any other SynevanCanvasBase throws
        /// InvalidCastException.
        /// </summary>
        public void EscapeCurrentTool(SynevanCanvasBase canvas) => Window.EscapeCurrentTool((WelviRelCanvas)canvas);
        public void PerformUndo() => Window.PerformUndo();
        public void PerformRedo() => Window.PerformRedo();
        /// <summary>
        /// A null canvas passes the cast as null.
        /// </summary>
        public void UpdateAllCanvases(SynevanCanvasBase canvas = null) => Window.UpdateAllCanvases((WelviRelCanvas)canvas);
        public void UpdateCriticalResults(Stage stage) => Window.UpdateCriticalResults(stage);
        public void InvalidateResults(WelviRelCanvas canvas) => Window.InvalidateResults(canvas);

        #endregion
    }
}
