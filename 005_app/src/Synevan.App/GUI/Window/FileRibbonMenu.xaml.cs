/*
 * Runs the ribbon's application menu for project files: creating, opening from a dialog, the
 * recent list, examples or the auto-save file, saving, closing, and launching manuals and videos.
 * Each open path calls PromptToSave first and then ReadProjectFile, which parses the XML, installs
 * the project as SynevanProject.Current, restores deferred presentation state and builds each
 * stage's UI. Saving checks DenySave and falls back to SaveAs_Click while HasValidFilename is
 * false; SaveAs_Click sets the filename and then calls Save_Click again. Successful saves and
 * non-example opens move the file to the front of the recent list kept in the app settings.
 */
using Microsoft.Win32;
using Synevan.App;
using Synevan.Data;
using Synevan.Licensing;
using Synevan.Shared;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Ribbon;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml;

namespace ZalmeRel
{
    public partial class FileRibbonMenu : RibbonApplicationMenu
    {
        #region Fields
        /// <summary>
        /// Assigned in the constructor, so it points at the most recently constructed menu.
        /// </summary>
        public static FileRibbonMenu Instance;
        /// <summary>
        /// Created in the Loaded handler; wraps MnuLoginLogout so that header text updates go
        /// through UpdateText.
        /// </summary>
        private MLoginLogoutButton loginLogout;
        #endregion

        #region Properties
        /// <summary>
        /// True only when the current project's Filename is a path the user chose or opened;
        /// NewProject and example opens leave it false, which makes Save_Click go through
        /// SaveAs_Click instead.
        /// </summary>
        public static bool HasValidFilename { get; set; }

        /// <summary>
        /// Computed from whether a project is loaded; the drop-down handler reads it each time the
        /// menu opens to enable or disable the Save item.
        /// </summary>
        public bool IsSaveEnabled
        {
            get { return SynevanProject.Current != null; }
            set { }
        }
        #endregion

        #region Construction & Destruction
        public FileRibbonMenu()
        {
            InitializeComponent();
            this.Loaded += FileRibbonMenu_Loaded;

            var context = SynevanAppContext.Current;
            // The submenus are bound to the app context's collection objects themselves, so
            // UpdateRecentFileList edits the same list this menu displays.
            RecentList.ItemsSource = SynevanAppContext.Current.AppSettings.RecentFiles;
            MenuExamples.ItemsSource = context.ProjectExamples;
            MenuManuals.ItemsSource = context.ManualFiles;
            MenuVideos.ItemsSource = context.VideoFiles;

            // Save's enabled state is recomputed on every opening rather than bound.
            this.DropDownOpened += FileRibbonMenu_DropDownOpened;
            Instance = this;
            OpenWelcome.Click += OpenWelcome_Click;
        }
        #endregion

        #region Event Handlers
        private void OpenWelcome_Click(object sender, RoutedEventArgs e)
        {
            G2Welcome.Show();
        }

        private void FileRibbonMenu_DropDownOpened(object sender, EventArgs e)
        {
            ribbonSave.IsEnabled = IsSaveEnabled;
        }

        /// <summary>
        /// Runs after the menu has loaded: the File label replaces the toggle button's border
        /// content, and the login/logout wrapper attaches to its menu item.
        /// </summary>
        private void FileRibbonMenu_Loaded(object sender, RoutedEventArgs e)
        {
            ImproveFileMenuLabel();
            loginLogout = new MLoginLogoutButton(MnuLoginLogout);
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new AboutDialog(SynevanAppContext.Current.BrandImage);
            dialog.ShowDialog();
        }

        private void NewProject_Click(object sender, RoutedEventArgs e)
        {
            NewProject();
        }

        private void OpenExample_Click(object sender, RoutedEventArgs e)
        {
            if (!PromptToSave())
                return;

            // The item's DataContext is the example's path string; examples open with isExample
            // set, so a later Save asks for a new filename.
            string filename = ((RibbonMenuItem)sender).DataContext as string;
            OpenExampleProject(filename);
        }

        private void OpenManual_Click(object sender, RoutedEventArgs e)
        {
            // The item's DataContext string is passed straight to Process.Start as the target to
            // launch.
            Process.Start(new ProcessStartInfo(((FrameworkElement)sender).DataContext as string));
        }

        private void OpenVideo_Click(object sender, RoutedEventArgs e)
        {
            // Video items carry a key/value pair; only Value is launched.
            var video = (KeyValuePair<string, string>)((RibbonMenuItem)sender).DataContext;
            Process.Start(new ProcessStartInfo(video.Value));
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            if (!PromptToSave())
                return;

            OpenProjectDialog();
        }

        private void OpenRecent_Click(object sender, RoutedEventArgs e)
        {
            if (!PromptToSave())
                return;

            string filename = ((FrameworkElement)sender).DataContext as string;
            OpenRecentProject(filename);
        }

        /// <summary>
        /// Public, and called with null event args by SaveAs_Click and PromptToSave. It writes the
        /// project to its own filename, then, when results are kept in a separate file and the
        /// project has results, writes those results to a second file. An exception from either
        /// write ends in the same error box.
        /// </summary>
        public void Save_Click(object sender, RoutedEventArgs e)
        {
            if (SynevanProject.Current == null || DenySave())
                return;

            var project = SynevanProject.Current;

            if (!HasValidFilename)
            {
                SaveAs_Click(sender, e);
                return;
            }

            try
            {
                // Passed to the main save; the second write below also requires HasResults, so a
                // project without results writes only the main file.
                bool separateResults = project.SaveResults == EYesNo.Yes && project.ResultLocation == EResultLocation.SeparateFile;
                project.SaveProject(project.Filename, true, false, separateResults, SynevanAppContext.Current.WritePresentationStates);
                // The recent list is updated before the results file is written, so a failing
                // results write still leaves the project at the top of the list.
                UpdateRecentFileList(project.Filename);

                if (project.HasResults && project.SaveResults == EYesNo.Yes && project.ResultLocation == EResultLocation.SeparateFile)
                {
                    string resultFile = project.ResultFilename;
                    // A relative ResultFilename is resolved against the project file's folder:
                    // project C:\Work\plan.x with ResultFilename plan.res gives C:\Work\plan.res.
                    // GetDirectoryName returns null for a root path, which the empty-string
                    // fallback covers.
                    if (!Path.IsPathRooted(resultFile))
                        resultFile = Path.Combine(Path.GetDirectoryName(SynevanProject.Current.Filename) ?? "", resultFile);

                    project.SaveProject(resultFile, true, true, false, SynevanAppContext.Current.WritePresentationStates);
                }
            }
            catch
            {
                SynevanMessageBox.Show(MessageBoxImage.Error, Synevan.Localize.Resources.Apl.Msg_70);
            }
        }

        private void SaveAs_Click(object sender, RoutedEventArgs e)
        {
            if (SynevanProject.Current == null || DenySave())
                return;

            // The dialog suggests the current name and folder only when HasValidFilename is set. A
            // folder that no longer exists, or a path that throws while being split, leaves the
            // dialog with no initial folder.
            string fileName = string.Empty;
            string directory = string.Empty;

            try
            {
                fileName = HasValidFilename ? Path.GetFileName(SynevanProject.Current.Filename) : string.Empty;
                directory = HasValidFilename ? Path.GetDirectoryName(SynevanProject.Current.Filename) : string.Empty;
                if (!Directory.Exists(directory))
                    directory = string.Empty;
            }
            catch
            {
            }

            var extension = SynevanAppContext.Current.DefaultExtension;
            // The filter offers only the app's default extension, and AddExtension appends it when
            // the user types a bare name.
            var dialog = new SaveFileDialog
            {
                AddExtension = true,
                CheckPathExists = true,
                CreatePrompt = false,
                DefaultExt = extension,
                FileName = fileName,
                Filter = SynevanAppContext.AppDisplayName + " " + Synevan.Localize.Resources.Apl.Msg_71 + " (*" + extension + ")|*" + extension,
                FilterIndex = 0,
                OverwritePrompt = true,
                Title = Synevan.Localize.Resources.Apl.Msg_72,
                InitialDirectory = directory
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // Filename and HasValidFilename are set before Save_Click runs, so it writes
                    // to the chosen path instead of reopening this dialog.
                    SynevanProject.Current.Filename = dialog.FileName;
                    HasValidFilename = true;
                    Application.Current.MainWindow.Title = Path.GetFileName(dialog.FileName) + " - " + SynevanAppContext.AppDisplayName;
                    Save_Click(this, null);
                }
                catch
                {
                    SynevanMessageBox.Show(MessageBoxImage.Error, Synevan.Localize.Resources.Apl.Msg_73);
                }
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            if (!PromptToSave())
                return;

            // The GUID is traced before Current is cleared; this runs only after PromptToSave
            // allows the project to be discarded.
            SynevanProject.Tracer.Trace(string.Format("Project.Close {0}", SynevanProject.Current?.GUID));
            SynevanProject.Current = null;
            SynevanAppContext.Current.CleanProjectUI();
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.MainWindow.Close();
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Opens a path as a normal project, so it can be saved in place and joins the recent list.
        /// </summary>
        public void OpenFile(string file)
        {
            if (!PromptToSave())
                return;

            ReadProjectFile(file, false, true);
        }

        /// <summary>
        /// Returns true only when the user picks a file and ReadProjectFile produces a project; a
        /// cancelled dialog or any read failure gives false. It does not call PromptToSave itself;
        /// Open_Click does that before calling it.
        /// </summary>
        public bool OpenProjectDialog()
        {
            var extension = SynevanAppContext.Current.DefaultExtension;
            var dialog = new OpenFileDialog
            {
                AddExtension = true,
                CheckPathExists = true,
                DefaultExt = extension,
                Filter = SynevanAppContext.AppDisplayName + " " + Synevan.Localize.Resources.Apl.Msg_71 + " (*" + extension + ")|*" + extension,
                FilterIndex = 0,
                Title = Synevan.Localize.Resources.Apl.Msg_74,
                Multiselect = false
            };

            if (dialog.ShowDialog() == true && ReadProjectFile(dialog.FileName, false, true) != null)
                return true;

            return false;
        }

        /// <summary>
        /// Builds a project with a 20 by 20 boundary and grid spacing 1, makes it current, then
        /// adds one stage named Stage 1. If the SynevanProject constructor throws, an error box is
        /// shown and nothing else changes.
        /// </summary>
        public void NewProject()
        {
            if (!PromptToSave())
                return;

            try
            {
                var project = new SynevanProject(false);
                project.Boundaries = new Rect(0, 0, 20, 20);
                project.GridSpacing = 1;
                project.Title = Synevan.Localize.Resources.Apl.Msg_75 + " " + SynevanAppContext.AppDisplayName + " " + Synevan.Localize.Resources.Apl.Msg_71;
                SynevanProject.Current = project;
                SynevanProject.Tracer.Trace(string.Format("Project.New: {0}", SynevanProject.Current.GUID));
            }
            catch (Exception)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show(Synevan.Localize.Resources.Apl.Lic_26, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Shape serialization IDs restart before any stage geometry exists, as ReadProjectFile
            // also does before it parses.
            Synevan.Shapes.Node.BeginSerializationID();
            Synevan.Shapes.Edge.BeginSerializationID();
            Synevan.Shapes.Face.BeginSerializationID();

            var stage = new Stage(SynevanProject.Current.DesignApproaches) { Name = "Stage 1" };
            stage.AnalysisType = stage.AnalysisType;
            string analysisType = stage.AnalysisType.ToString();
            // Stage.StageSettingsPerType is keyed by the analysis type's enum name, and its entry
            // supplies the new stage's parameters.
            stage.Parameters.LoadParametersFromTypeDescriptor((ICustomTypeDescriptor)Stage.StageSettingsPerType[analysisType], true);

            SynevanProject.Current.Stages.Add(stage);
            // Cleared after the stage is added, so closing an untouched new project asks nothing;
            // HasValidFilename false routes the first save to Save As.
            SynevanProject.Current.IsModified = false;
            HasValidFilename = false;
            SynevanProject.Tracer.Trace(string.Format("Stage.New: {0}", stage.GUID));

            // Project UI is initialized before the stage UI.
            SynevanAppContext.Current.InitializeProjectUI();
            SynevanAppContext.Current.InitializeStageUI(stage, true, -1);
        }

        public void OpenRecentProject(string filename)
        {
            ReadProjectFile(filename, false, true);
        }

        public void OpenExampleProject(string filename)
        {
            ReadProjectFile(filename, true, true);
        }

        /// <summary>
        /// Parses a project XML file; on success it makes the project current, rebuilds the whole
        /// project UI and returns it. A missing file or folder, or an IO, XML or access error,
        /// shows a message and returns null. A root element not named Project leaves project null
        /// and returns null with no message. SynevanProject.Current is assigned whatever setProject
        /// is; setProject only decides the IsModified reset and the recent-list update at the end.
        /// </summary>
        public SynevanProject ReadProjectFile(string filename, bool isExample, bool setProject = false)
        {
            Mouse.OverrideCursor = Cursors.Wait;

            Synevan.Shapes.Node.BeginSerializationID();
            Synevan.Shapes.Edge.BeginSerializationID();
            Synevan.Shapes.Face.BeginSerializationID();
            // Material states are keyed by Material objects, so they are emptied before this
            // file's states are read in below.
            SynevanAppContext.Current.MaterialStates.Clear();

            var settings = new XmlReaderSettings { IgnoreComments = true, IgnoreWhitespace = true };
            SynevanProject project = null;

            try
            {
                // FileShare.None keeps any other handle from opening the file while it is read.
                using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.None, 100000))
                using (var reader = XmlReader.Create(stream, settings))
                {
                    reader.MoveToContent();
                    if (reader.Name == "Project")
                    {
                        try
                        {
                            // The Filename attribute stored in the file is taken first and is
                            // replaced below unless the file is the auto-save file.
                            project = new SynevanProject(false) { Filename = reader.GetAttribute("Filename") };
                        }
                        catch (Exception)
                        {
                            Mouse.OverrideCursor = null;
                            MessageBox.Show(Synevan.Localize.Resources.Apl.Lic_26, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            return null;
                        }
                        project.ReadXml(reader);
                    }
                }
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException)
            {
                // Only a missing file or folder removes the path from the recent list and saves
                // the settings.
                SynevanMessageBox.Show(MessageBoxImage.Warning, string.Format(Synevan.Localize.Resources.Apl.Msg_78 + " Error. \r\n" + Synevan.Localize.Resources.Apl.Msg_79, filename));
                SynevanAppContext.Current.AppSettings.RecentFiles.Remove(filename);
                SynevanAppContext.Current.AppSettings.Save();
                project = null;
            }
            catch (Exception ex) when (ex is IOException || ex is XmlException || ex is UnauthorizedAccessException)
            {
                Mouse.OverrideCursor = null;
                SynevanMessageBox.Show(MessageBoxImage.Error, ex.Message);
                project = null;
            }

            if (project == null)
            {
                Mouse.OverrideCursor = null;
                return null;
            }

            SynevanProject.Current = project;
            // Example projects get no valid filename, so saving one asks for a new path instead of
            // overwriting the example file.
            HasValidFilename = !isExample;

            // For a normal file, the path opened replaces the stored Filename. For the auto-save
            // file, the stored Filename is kept (or the auto-save path if it is blank) and gets
            // the (Recovered) suffix once, so C:\Work\plan.x becomes C:\Work\plan.x (Recovered).
            if (string.IsNullOrWhiteSpace(project.Filename) || filename != SynevanAppContext.Current.AutoSaveFilename)
                project.Filename = filename;

            if (filename == SynevanAppContext.Current.AutoSaveFilename && !project.Filename.EndsWith(" (Recovered)"))
                project.Filename += " (Recovered)";

            SynevanAppContext.Current.InitializeProjectUI();
            Application.Current.MainWindow.Title = Path.GetFileName(project.Filename) + " - " + SynevanAppContext.AppDisplayName;

            // Presentation state is held as deferred raw XML and replayed only for non-example
            // files. Each top-level element is dispatched by name, and the loop ends at the first
            // node that is not an element.
            if (!isExample && project.DeferredRead.ContainsKey("PresentationState"))
            {
                var parserContext = new XmlParserContext(null, null, null, XmlSpace.None);
                // With XmlResolver set to null, no external resources are fetched while the
                // fragment is parsed.
                var stateReader = new XmlTextReader(project.DeferredRead["PresentationState"], XmlNodeType.Element, parserContext) { XmlResolver = null };

                while (stateReader.Read() && stateReader.NodeType == XmlNodeType.Element)
                {
                    if (stateReader.Name == "StageManager")
                    {
                        SynevanAppContext.Current.StageManager.ReadXml(stateReader);
                    }
                    else if (stateReader.Name == "MaterialStates")
                    {
                        // Steps into the children. Each Material element whose ID matches a
                        // project material gets its CategoryStates; the others are passed over by
                        // the Read at the end of the loop.
                        stateReader.Read();
                        while (stateReader.Name == "Material")
                        {
                            string idText = stateReader.GetAttribute("ID");
                            if (idText != null)
                            {
                                int id = int.Parse(idText);
                                // When no key matches, FirstOrDefault yields a default pair whose
                                // Value is null, so the entry is skipped.
                                var material = project.Materials.FirstOrDefault(kvp => kvp.Key == id).Value;
                                if (material != null)
                                {
                                    var states = new CategoryStates();
                                    states.ReadXml(stateReader);
                                    SynevanAppContext.Current.MaterialStates[material] = states;
                                }
                            }
                            stateReader.Read();
                        }
                    }
                    else if (stateReader.Name == "PointResultsStates")
                    {
                        stateReader.Read();
                        while (stateReader.Name == "PointResults")
                        {
                            string typeText = stateReader.GetAttribute("Type");
                            if (typeText != null)
                            {
                                // The Type attribute holds an EResType member name, and the states
                                // read for it replace any existing entry for that type.
                                var resType = (EResType)Enum.Parse(typeof(EResType), typeText);
                                var states = new CategoryStates();
                                states.ReadXml(stateReader);
                                SynevanAppContext.Current.PointResultsStates[resType] = states;
                            }
                            stateReader.Read();
                        }
                    }
                }
            }

            var stages = project.Stages.ToList();
            // Stages are initialized from last to first, so stage 0, the only one passed true, is
            // handled last; each stage's canvas then builds its visuals.
            for (int i = stages.Count - 1; i >= 0; i--)
            {
                var stage = stages[i];
                SynevanAppContext.Current.InitializeStageUI(stage, i == 0, -2);
                SynevanAppContext.Current.GetCanvas(stage).GenerateVisualsForGraph(false);
            }

            SynevanAppContext.Current.StageManager.InitializeStageList();
            // Invoking an empty action at ApplicationIdle priority blocks until the dispatcher has
            // run all pending higher-priority work, so layout of the stage list finishes before
            // the first stage is activated.
            SynevanAppContext.Current.StageManager.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(() => { }));

            if (project.Stages.Count > 0)
                SynevanAppContext.Current.ActivateStageCanvas(project.Stages.First());

            if (setProject)
            {
                SynevanProject.Current = project;
                // Reset so the freshly opened project starts unmodified; examples are kept off the
                // recent list.
                SynevanProject.Current.IsModified = false;
                if (!isExample)
                    UpdateRecentFileList(filename);
            }

            Mouse.OverrideCursor = null;
            SynevanProject.Tracer.Trace("Project.Open: " + filename);
            return project;
        }

        /// <summary>
        /// Returns true when the caller may discard the current project: there is no project, it
        /// has no changes, the user chose No, or the save cleared IsModified. Cancel, or a save
        /// that leaves the project modified (denied or Save As cancelled), returns false. While
        /// LicenseEjectScope.On is set, the box has no Cancel button. Yes is the default button.
        /// </summary>
        public bool PromptToSave()
        {
            if (SynevanProject.Current != null && SynevanProject.Current.IsModified)
            {
                string name = string.IsNullOrWhiteSpace(SynevanProject.Current.Filename) ? Synevan.Localize.Resources.Apl.Msg_83 : Path.GetFileName(SynevanProject.Current.Filename);
                MessageBoxButton buttons = LicenseEjectScope.On ? MessageBoxButton.YesNo : MessageBoxButton.YesNoCancel;
                MessageBoxResult result = SynevanMessageBox.Show(MessageBoxImage.Question, buttons, name + " " + Synevan.Localize.Resources.Apl.Msg_84 + "\r\n" + Synevan.Localize.Resources.Apl.Msg_85, MessageBoxResult.Yes, null, null);

                if (result == MessageBoxResult.Cancel)
                    return false;
                if (result == MessageBoxResult.No)
                    return true;

                Save_Click(this, null);
                return !SynevanProject.Current.IsModified;
            }
            return true;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Saving is blocked when the license reports the ReadOnly feature as valid; in that case
        /// the denial is traced and a restriction dialog names the license title.
        /// </summary>
        private bool DenySave()
        {
            if (!Boot.License.FeatureValid("ReadOnly"))
                return false;

            SynevanProject.Tracer.TraceContent("LicenseDenied", "Save denied");
            new DialogSystem().ShowLicenseRestriction(string.Format(Synevan.Localize.Resources.Apl.LicDeny_NoSave, Environment.NewLine, Boot.License.LicenseTitle));
            return true;
        }

        /// <summary>
        /// Moves newFile to the front without duplicating it and caps the list at 9 entries. With 9
        /// entries and a new file, the new file goes to index 0 and the entry pushed to index 9 is
        /// removed. The settings are saved on every call.
        /// </summary>
        private static void UpdateRecentFileList(string newFile)
        {
            ISynevanAppSettings settings = SynevanAppContext.Current.AppSettings;

            if (settings.RecentFiles.Contains(newFile))
                settings.RecentFiles.Remove(newFile);

            settings.RecentFiles.Insert(0, newFile);

            while (settings.RecentFiles.Count > 9)
                settings.RecentFiles.RemoveAt(9);

            settings.Save();
        }

        private void ImproveFileMenuLabel()
        {
            // Applying the template first lets FindName locate PART_ToggleButton and its
            // InnerBorder, whose content is replaced by a localized File text label.
            this.ApplyTemplate();

            var toggleButton = (RibbonToggleButton)this.Template.FindName("PART_ToggleButton", this);
            var border = (Border)toggleButton.Template.FindName("InnerBorder", toggleButton);
            var label = new TextBlock
            {
                Visibility = Visibility.Visible,
                Text = Synevan.Localize.Resources.Apl.Rbn_File,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5, 0, 0, 0)
            };
            border.Child = label;
        }
        #endregion

        #region Nested Types
        /// <summary>
        /// Adapts the base login/logout behavior to a ribbon menu item: clicks call Trigger, and
        /// text updates are translated with Localizer.Tr and shown as the item's header. Load runs
        /// after the click handler is attached.
        /// </summary>
        private class MLoginLogoutButton : LoginLogoutButton
        {
            private readonly RibbonApplicationMenuItem element;

            public MLoginLogoutButton(RibbonApplicationMenuItem element)
                : base(element, Boot.License)
            {
                this.element = element;
                element.Click += (sender, e) => Trigger();
                Load();
            }

            protected override void UpdateText(string t)
            {
                element.Header = Localizer.Tr(t);
            }
        }
        #endregion
    }
}
