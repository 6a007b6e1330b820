using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using Synevan.App;
using Synevan.Data;
using WelviRel.GUI;

namespace ZalmeRel
{
    /// <summary>
    /// The stage list of the project (a run flag and the name of each stage) with its buttons. Choosing a stage in the
    /// list shows its canvas; the main window tells it when another canvas is shown (SwitchStage). It keeps the
    /// result tab of each stage, and the presentation state saved with the project (the result variable each stage shows).
    /// </summary>
    public class StageManager : UserControl
    {
        /// <summary>
        /// One result tab is kept per stage; adding a tab again for the same stage replaces the
        /// entry.
        /// </summary>
        private readonly Dictionary<Stage, ResultsRibbonTab> resultTabs = new Dictionary<Stage, ResultsRibbonTab>();
        private readonly Dictionary<Guid, string[]> selectedVariables = new Dictionary<Guid, string[]>();
        /// <summary>
        /// This is true only while SwitchStage selects the stage in the list, so the selection
        /// handler does not ask again for the canvas that is already being shown.
        /// </summary>
        private bool switching;
        /// <summary>
        /// This is the stage last passed to SwitchStage. It tells a real switch from a repeated
        /// call, so Switched is raised only on a change.
        /// </summary>
        private Stage shown;

        public StageManager()
        {
            StageMgrButtons = new ToolBar { IsEnabled = false };
            var add = new Button { Content = "New stage", ToolTip = "Adds a stage that starts from the current one" };
            add.Click += (s, e) => CreateNewStage();
            var delete = new Button { Content = "Delete stage", ToolTip = "Deletes the current stage" };
            // The stage deleted is the one selected in the list; with none selected, the cast
            // gives null, which DeleteStage ignores.
            delete.Click += (s, e) => DeleteStage(ListViewStages.SelectedItem as Stage);
            StageMgrButtons.Items.Add(add);
            StageMgrButtons.Items.Add(delete);

            // Each list item is a ResultCheckBox followed by the stage's name, bound to Name.
            var item = new FrameworkElementFactory(typeof(StackPanel));
            item.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var flag = new FrameworkElementFactory(typeof(ResultCheckBox));
            flag.SetValue(MarginProperty, new Thickness(0, 0, 6, 0));
            item.AppendChild(flag);
            var name = new FrameworkElementFactory(typeof(TextBlock));
            name.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Name"));
            item.AppendChild(name);
            ListViewStages = new ListView { ItemTemplate = new DataTemplate { VisualTree = item } };
            ListViewStages.SelectionChanged += ListViewStages_SelectionChanged;

            var panel = new DockPanel();
            DockPanel.SetDock(StageMgrButtons, Dock.Top);
            panel.Children.Add(StageMgrButtons);
            panel.Children.Add(ListViewStages);
            Content = panel;
        }

        /// <summary>Raised when a stage is added, removed or becomes the current one.</summary>
        public event EventHandler<NotifyStageChangedArgs> NotifyStageChanged;

        public ListView ListViewStages { get; private set; }
        public ToolBar StageMgrButtons { get; private set; }

        private Stage CurrentStage => SynevanAppContext.Current.CurrentCanvas?.Stage;

        #region The stage list

        /// <summary>Shows the project's stages, the current one selected.</summary>
        public void InitializeStageList()
        {
            ListViewStages.ItemsSource = SynevanProject.Current.Stages;
            // When no canvas is shown yet, the first stage is selected; with no stages, nothing
            // is.
            ListViewStages.SelectedItem = CurrentStage ?? SynevanProject.Current.Stages.FirstOrDefault();
        }

        public void Clean()
        {
            // Detaching the items first empties the list. The tabs and saved state of the closed
            // project are dropped so that they cannot be matched to the next one.
            ListViewStages.ItemsSource = null;
            StageMgrButtons.IsEnabled = false;
            resultTabs.Clear();
            selectedVariables.Clear();
            shown = null;
        }

        public void AddResultRibbonTab(Stage stage, ResultsRibbonTab tab)
        {
            resultTabs[stage] = tab;
            // A tab is visible only for the current stage, and only when that stage has results.
            tab.Visibility = stage == CurrentStage && stage.Result.Count > 0 ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>Makes the stage the current one in the list (its canvas is shown) with the tool.</summary>
        public void SelectInitialStage(Stage stage, ETool tool)
        {
            ListViewStages.SelectedItem = stage;
            SynevanAppContext.Current.CurrentTool = tool;
        }

        /// <summary>The canvas shown is now the stage's: select it in the list, show its result tab, and notify.</summary>
        public void SwitchStage(Stage stage)
        {
            var old = shown;
            shown = stage;
            // The flag brackets only the selection change, so later user selections in the list
            // still activate canvases.
            switching = true;
            ListViewStages.SelectedItem = stage;
            switching = false;
            foreach (var tab in resultTabs)
                tab.Value.Visibility = tab.Key == stage && stage.Result.Count > 0 ? Visibility.Visible : Visibility.Hidden;
            SynevanAppContext.Current.UpdateCriticalResults(stage);
            // Listeners hear only real changes, not the same stage shown again.
            if (old != stage)
                NotifyStageChanged?.Invoke(this, new NotifyStageChangedArgs(EStageChangedEvent.Switched, stage, old));
        }

        private void ListViewStages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var stage = ListViewStages.SelectedItem as Stage;
            // A null selection (for example after Clean) and the stage already shown activate
            // nothing.
            if (!switching && stage != null && stage != CurrentStage)
                SynevanAppContext.Current.ActivateStageCanvas(stage);
        }

        /// <summary>Keeps the list up to date with the stage's name and run flag.</summary>
        public void StageOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Refreshing the list redraws each item with the new name and run flag. Only a
            // run-flag change marks the project modified here.
            if (e.PropertyName == "Name" || e.PropertyName == "RunFlag")
                ListViewStages.Items.Refresh();
            if (e.PropertyName == "RunFlag")
                SynevanProject.Current.IsModified = true;
        }

        #endregion

        #region Adding and removing stages

        /// <summary>Adds a stage after the current one that starts from it, with a copy of its geometry, and shows it.</summary>
        public void CreateNewStage()
        {
            var project = SynevanProject.Current;
            // Without a shown canvas, the new stage follows the last stage. With no stages at all,
            // it starts from nothing.
            var current = CurrentStage ?? project.Stages.LastOrDefault();
            // The name counts the stages: with three stages it is "Stage 4".
            var stage = new Stage(project.DesignApproaches) { Name = "Stage " + (project.Stages.Count + 1) };
            stage.AnalysisType = current != null ? current.AnalysisType : stage.AnalysisType;
            // The defaults are looked up by the analysis type's name, so the type must be copied
            // from the current stage before they are loaded.
            stage.Parameters.LoadParametersFromTypeDescriptor((ICustomTypeDescriptor)Stage.StageSettingsPerType[stage.AnalysisType.ToString()], true);
            if (current != null)
            {
                // The geometry is a copy, so editing the new stage leaves the current one as it
                // was.
                stage.Data = current.Data.Copy(true);
                stage.Dimensionality = current.Dimensionality;
                stage.StartFrom = current;
            }
            // The stage goes right after the one it starts from; in an empty project it goes at
            // index 0.
            int index = current == null ? project.Stages.Count : project.Stages.IndexOf(current) + 1;
            project.Stages.Insert(index, stage);
            project.IsModified = true;

            // The value index - 1 is the position of the stage it follows, or -1 when it is the
            // first stage.
            SynevanAppContext.Current.InitializeStageUI(stage, true, index - 1);
            SynevanAppContext.Current.GetCanvas(stage).GenerateVisualsForGraph(false);
            NotifyStageChanged?.Invoke(this, new NotifyStageChangedArgs(EStageChangedEvent.Added, stage, current));
        }

        /// <summary>Deletes a stage that no other stage starts from, with its canvas and result tab.</summary>
        private void DeleteStage(Stage stage)
        {
            var project = SynevanProject.Current;
            // A project always keeps at least one stage.
            if (stage == null || project.Stages.Count < 2)
                return;
            if (stage.IsFollowed)
            {
                SynevanMessageBox.Show(MessageBoxImage.Warning, "Another stage starts from '" + stage.Name + "': it cannot be deleted.");
                return;
            }
            // The canvas sits two levels inside its dock document; when the chain does not lead to
            // one, no document is removed.
            var document = (SynevanAppContext.Current.GetCanvas(stage)?.Parent as FrameworkElement)?.Parent as AvalonDock.DocumentContent;
            document?.ContainerPane?.Items.Remove(document);
            ResultsRibbonTab tab;
            if (resultTabs.TryGetValue(stage, out tab))
                (tab.Parent as ItemsControl)?.Items.Remove(tab);
            resultTabs.Remove(stage);
            // The deleted stage no longer holds the stage it started from.
            stage.StartFrom = null;
            project.Stages.Remove(stage);
            project.IsModified = true;
            // The event carries the current stage as the new one and the deleted stage as the old
            // one.
            NotifyStageChanged?.Invoke(this, new NotifyStageChangedArgs(EStageChangedEvent.Removed, CurrentStage, stage));
        }

        #endregion

        #region Run flags

        /// <summary>
        /// The stages (and the stages that start from them) were changed: their results no longer match, so they are
        /// deprecated and queued to run again.
        /// </summary>
        public void RescheduleStages(IEnumerable<Stage> stages)
        {
            // This is a breadth-first walk through the followers. The done set handles a stage
            // listed twice or reached through several stages, processing it only once.
            var todo = new Queue<Stage>(stages);
            var done = new HashSet<Stage>();
            while (todo.Count > 0)
            {
                var stage = todo.Dequeue();
                if (!done.Add(stage))
                    continue;
                // Stages never analysed (None) or already Deprecated keep their flag, but their
                // followers are still visited.
                if (stage.Result != null && stage.Result.Status != EAnalysisStatus.None && stage.Result.Status != EAnalysisStatus.Deprecated)
                {
                    stage.Result.Status = EAnalysisStatus.Deprecated;
                    stage.RunFlag = ERunFlag.Run;
                    SynevanAppContext.Current.InvalidateResults(SynevanAppContext.Current.GetCanvas(stage));
                }
                // Every stage that starts from this one is queued, even when this one had no
                // results to deprecate.
                foreach (var follower in SynevanProject.Current.Stages.Where(s => s.StartFrom == stage))
                    todo.Enqueue(follower);
            }
        }

        /// <summary>A material was changed: the stages that use it are rescheduled.</summary>
        public void ProcessMaterialChange(Material material)
        {
            // The matching stages are collected into a list before any stage is rescheduled.
            RescheduleStages(SynevanProject.Current.Stages.Where(s => s.GetUsedMaterials(null).ContainsKey(material)).ToList());
        }

        #endregion

        #region Presentation state

        /// <summary>Shows the stage's result variable as it was saved with the project.</summary>
        public void UpdatePresentationState(Stage stage)
        {
            string[] v;
            // A stage without a saved entry keeps the variable it has. The array order is Block,
            // ResultSet, Category, Variable, as ReadXml builds it. An unknown block name makes
            // Enum.Parse throw.
            if (selectedVariables.TryGetValue(stage.GUID, out v))
                stage.SelectedVariable = new ResultVariableRef(stage, (EResType)Enum.Parse(typeof(EResType), v[0]), v[1], v[2], v[3]);
        }

        /// <summary>Reads the state written by <see cref="WriteXml"/>; the reader is left on the end tag (or the empty element).</summary>
        public void ReadXml(XmlReader reader)
        {
            // The state is cleared first so that entries of a previously loaded project never
            // remain.
            selectedVariables.Clear();
            // An empty element has no children and no end tag, so the reader stays on it.
            if (reader.IsEmptyElement)
                return;
            int depth = reader.Depth;
            // Children are one level deeper than the element. Reading stops when the depth falls
            // back to the element's own, which is its end tag.
            while (reader.Read() && reader.Depth > depth)
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "Stage")
                    selectedVariables[new Guid(reader.GetAttribute("GUID"))] = new[] { "Block", "ResultSet", "Category", "Variable" }.Select(reader.GetAttribute).ToArray();
            }
        }

        /// <summary>Writes the result variable each stage shows.</summary>
        public void WriteXml(XmlWriter writer)
        {
            // Stages without a valid variable are not written, so after reading they keep whatever
            // they have.
            foreach (var stage in SynevanProject.Current.Stages.Where(s => s.SelectedVariable.IsValid))
            {
                writer.WriteStartElement("Stage");
                writer.WriteAttributeString("GUID", stage.GUID.ToString());
                writer.WriteAttributeString("Block", stage.SelectedVariable.GetBlockType().ToString());
                writer.WriteAttributeString("ResultSet", stage.SelectedVariable.GetResultSet().Name);
                writer.WriteAttributeString("Category", stage.SelectedVariable.GetVariable().Category);
                writer.WriteAttributeString("Variable", stage.SelectedVariable.GetVariable().Name);
                writer.WriteEndElement();
            }
        }

        #endregion
    }
}
