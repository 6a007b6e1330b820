/*
 * Shows a Stage's run flag as an icon and cycles that flag on click, with allowed transitions
 * depending on the stage's analysis status. The control follows its DataContext: it detaches from
 * the previous Stage, attaches to the new one's PropertyChanged, and redraws. Every redraw moves
 * to the UI thread, refreshes critical results when the stage is the selected one in the stage
 * list, and swaps the control template chosen by RunFlag. Mouse down and mouse up are marked
 * handled, so the click stays inside this control.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Synevan.App;
using Synevan.Data;
using Synevan.Shared;

namespace ZalmeRel
{
    /// <summary>
    /// Interaction logic for ResultCheckBox.xaml
    /// </summary>
    public partial class ResultCheckBox : UserControl
    {
        public ResultCheckBox()
        {
            this.InitializeComponent();
            this.DataContextChanged += Control_DataContextChanged;
        }

        private void Control_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Stage oldStage = e.OldValue as Stage;
            // Detaching stops a Stage that is no longer shown from still driving this control's
            // icon.
            if (oldStage != null) oldStage.PropertyChanged -= this.Stage_PropertyChanged;
            Stage stage = this.DataContext as Stage;
            // A null or non-Stage DataContext leaves the last applied template in place.
            if (stage == null) return;
            stage.PropertyChanged += this.Stage_PropertyChanged;
            this.UpdateIcon(stage);
        }
        /// <summary>
        /// Redraws on any property change, not only RunFlag.
        /// </summary>
        private void Stage_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Stage stage = sender as Stage;
            if (stage == null) return;
            this.UpdateIcon(stage);
        }
        private void UpdateIcon(Stage stage)
        {
            // PropertyChanged may arrive on another thread; Invoke blocks and re-enters this
            // method on the dispatcher thread.
            if (!this.CheckAccess())
            {
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action<Stage>(this.UpdateIcon), stage);
                return;
            }
            if (SynevanAppContext.Current.StageManager.ListViewStages.SelectedItem == stage)
            {
                SynevanAppContext.Current.UpdateCriticalResults(stage);
            }            
            // Resources are keyed by the RunFlag value itself; a missing key makes the cast yield
            // a null template.
            this.Template = this.Resources[stage.RunFlag] as ControlTemplate;
            // Builds the new template's visual tree at once instead of waiting for the next layout
            // pass.
            this.ApplyTemplate();
        }
        private void ResultCheckBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Stage stage = this.DataContext as Stage;
            if (stage == null) return;
            // toggle RunFlags
            switch(stage.Result.Status)
            {
                case EAnalysisStatus.NoAnalysis:
                    // Without a prior analysis, clicks alternate only between Run and Ignore.
                    stage.RunFlag = (stage.RunFlag == ERunFlag.Run) ? ERunFlag.Ignore : ERunFlag.Run;
                    break;
                case EAnalysisStatus.UpToDate:
                    // Cycle is Run to ReRun to Ignore to Run; e.g. three clicks from Run give
                    // ReRun, Ignore, then Run again. Any other flag drops to Ignore.
                    if (stage.RunFlag == ERunFlag.ReRun)
                        stage.RunFlag = ERunFlag.Ignore;
                    else if (stage.RunFlag == ERunFlag.Ignore)
                        stage.RunFlag = ERunFlag.Run;
                    else if (stage.RunFlag == ERunFlag.Run)
                        stage.RunFlag = ERunFlag.ReRun;
                    else
                        stage.RunFlag = ERunFlag.Ignore;
                    break;
                case EAnalysisStatus.Deprecated:
                    // ForceDeprecate can be left, becoming Run, but clicking never returns to it;
                    // after that Run and Ignore alternate.
                    if (stage.RunFlag == ERunFlag.ForceDeprecate)
                        stage.RunFlag = ERunFlag.Run;
                    else if (stage.RunFlag == ERunFlag.Run)
                        stage.RunFlag = ERunFlag.Ignore;
                    else if (stage.RunFlag == ERunFlag.Ignore)
                        stage.RunFlag = ERunFlag.Run;
                    else
                        stage.RunFlag = ERunFlag.Ignore;
                    break;
                case EAnalysisStatus.Aborted:
                    // Same pattern as Deprecated: ForceAbort leaves to Run, then Run and Ignore
                    // alternate.
                    if (stage.RunFlag == ERunFlag.ForceAbort)
                        stage.RunFlag = ERunFlag.Run;
                    else if (stage.RunFlag == ERunFlag.Run)
                        stage.RunFlag = ERunFlag.Ignore;
                    else if (stage.RunFlag == ERunFlag.Ignore)
                        stage.RunFlag = ERunFlag.Run;
                    else
                        stage.RunFlag = ERunFlag.Ignore;
                    break;                
            }
           // Other statuses keep the flag unchanged, but the icon is still refreshed.
           this.UpdateIcon(stage);        
        }        
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            this.ResultCheckBox_MouseDown(this, e);
            // Marking the event handled stops ancestors from also reacting to the click that
            // toggled the flag.
            e.Handled = true;
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            // Mouse up is also handled so parents do not see half of the click.
            e.Handled = true;
        }
    }
}
