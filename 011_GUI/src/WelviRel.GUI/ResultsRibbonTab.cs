/*
 * Ribbon tab for one stage's results. It fills a combo box with the response, vector and tensor
 * variables of the stage's result blocks, and picking one makes the canvas show it. View buttons
 * switch the canvas's result view. A slider scales the deformed point positions, and a 100 ms
 * timer drives that slider back and forth for the animation. Setting IsValid to false shows a note
 * that the results are outdated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Ribbon;
using System.Windows.Threading;
using Synevan.Data;
using ZalmeRel;
using Res = Synevan.Localize.Resources.Anl;

namespace WelviRel.GUI
{
    /// <summary>
    /// The results tab of a stage: the result variable shown, the view, the deformation scale and its animation.
    /// </summary>
    public class ResultsRibbonTab : SynevanRibbonTab
    {
        private readonly Stage stage;
        private readonly ComboBox variables = new ComboBox { Width = 260 };
        private readonly TextBlock outdated = new TextBlock { Text = "The geometry has changed since the analysis", Visibility = Visibility.Collapsed };
        /// <summary>
        /// Slider change per timer tick. Its sign flips at the ends of the 0 to 1 range.
        /// </summary>
        private double animationStep = 0.1;
        private bool isValid = true;

        public ResultsRibbonTab(Stage stage, WelviRelCanvas canvas)
        {
            this.stage = stage;
            TheCanvas = canvas;
            DeformationSlider = new ResultDeformationSlider();
            DeformationSlider.ValueChanged += (s, e) => UpdateDeformation();
            ResultAnimation = new ResultAnimationControl();
            // The animation control only starts and stops the timer. Each tick moves the slider,
            // and the slider's ValueChanged recomputes the deformation.
            ResultAnimation.Start += (s, e) => AnimationTimer.Start();
            ResultAnimation.Stop += (s, e) => AnimationTimer.Stop();
            ResultAnimation.Begin += (s, e) => { AnimationTimer.Stop(); DeformationSlider.Value = DeformationSlider.Minimum; };
            ResultAnimation.End += (s, e) => { AnimationTimer.Stop(); DeformationSlider.Value = 1; };
            AnimationTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            AnimationTimer.Tick += (s, e) => Animate();
            // SelectedValue is the ResultVariableRef, because the combo's SelectedValuePath is
            // "Value".
            variables.SelectionChanged += (s, e) => ShowVariable(variables.SelectedValue as ResultVariableRef);

            var result = new RibbonGroup { Header = "Result" };
            result.Items.Add(variables);
            result.Items.Add(outdated);
            var view = new RibbonGroup { Header = "View" };
            foreach (var v in new[] { "Variable", "Mesh", "Damage", "Material", "Vector", "Original" })
            {
                // The labels double as EResultView member names. Enum.Parse throws at construction
                // if a label matches no member.
                var button = new RibbonButton { Label = v, CommandParameter = Enum.Parse(typeof(SynevanCanvasBase.EResultView), v) };
                button.Click += (s, e) => ShowView((SynevanCanvasBase.EResultView)((RibbonButton)s).CommandParameter);
                view.Items.Add(button);
            }
            var deformation = new RibbonGroup { Header = "Deformation" };
            deformation.Items.Add(DeformationSlider);
            deformation.Items.Add(ResultAnimation);
            var plots = new RibbonGroup { Header = "Plots" };
            var xy = new RibbonButton { Label = Synevan.Localize.Resources.Apl.Rbn_XYPlots };
            xy.Click += (s, e) => (Window.GetWindow(this) as MainWindow)?.ShowXYPlotDialog();
            plots.Items.Add(xy);
            foreach (var group in new[] { result, view, deformation, plots })
                Items.Add(group);
        }

        public WelviRelCanvas TheCanvas { get; private set; }
        public ResultDeformationSlider DeformationSlider { get; private set; }
        public ResultAnimationControl ResultAnimation { get; private set; }
        public DispatcherTimer AnimationTimer { get; private set; }

        /// <summary>Whether the results still match the stage's geometry (false once it is edited).</summary>
        public bool IsValid
        {
            get { return isValid; }
            set
            {
                isValid = value;
                outdated.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>Lists the result variables of the stage's results and shows the selected (or the first) one.</summary>
        public void InitializeResultRibbon()
        {
            // One entry per variable of every result set of every block. The label is "set: name"
            // followed directly by the units, and the value is a reference built from the stage,
            // block key, set name, category and name.
            var items = stage.Result.SelectMany(block => block.Value.ResultSets.Values.SelectMany(set => set.Variables.Values
                .Where(v => v.Type == EResVarType.Response || v.Type == EResVarType.Vector || v.Type == EResVarType.Tensor)
                .Select(v => new KeyValuePair<string, ResultVariableRef>(set.Name + ": " + v.Name + v.Units, new ResultVariableRef(stage, block.Key, set.Name, v.Category, v.Name)))))
                .ToList();
            variables.DisplayMemberPath = "Key";
            variables.SelectedValuePath = "Value";
            variables.ItemsSource = items;
            var selected = stage.SelectedVariable.GetVariable();
            // FindIndex returns -1 when the stage's selected variable is missing or not listed,
            // and Math.Max turns that into 0, the first entry.
            variables.SelectedIndex = Math.Max(0, items.FindIndex(i => selected != null && i.Value.GetVariable() == selected));
            IsValid = true;
            UpdateDeformation();
        }

        private void ShowVariable(ResultVariableRef variable)
        {
            // Empty selections and invalid references leave the stage and the canvas unchanged.
            if (variable == null || !variable.IsValid)
                return;
            stage.SelectedVariable = variable;
            TheCanvas.ResultView = SynevanCanvasBase.EResultView.Variable;
            // The texture comes from the gradient slider before the canvas gets the result set and
            // variable.
            TheCanvas.UpdateTexture(ResultGradientSlider.CreateTexture());
            TheCanvas.UpdateResultCanvas(variable.GetResultSet(), variable.GetVariable());
        }

        private void ShowView(SynevanCanvasBase.EResultView view)
        {
            TheCanvas.ResultView = view;
            TheCanvas.Refresh(true, true);
        }

        /// <summary>Moves the result points by the total deformations times the slider's value and the block's initial scale.</summary>
        private void UpdateDeformation()
        {
            // Only blocks with points and exactly two deformation value lists (x and y) are
            // deformed. Other blocks keep their previous DeformedPoints.
            foreach (var block in stage.Result.Values.Where(b => b.Points != null && b.TotalDeformationVectors?.Refs?.Count == 2))
            {
                ResultSet displacements;
                bool averaged = block.ResultSets.TryGetValue(Res.Out_Displacements, out displacements) && displacements.Averaged;
                var ux = block.TotalDeformationVectors.Refs[0].Values;
                var uy = block.TotalDeformationVectors.Refs[1].Values;
                double scale = DeformationSlider.Value * block.InitialScale;
                block.DeformedPoints = block.Points.Select((p, i) =>
                {
                    // With averaged displacements, a point's values are looked up through
                    // block.Indexes. Otherwise point i uses value i.
                    int k = averaged ? block.Indexes[i] : i;
                    // Example: slider 0.5 and initial scale 200 give scale 100. A point (1, 2)
                    // with ux = 0.01 and uy = -0.02 is then drawn at (2, 0).
                    return new Point(p.X + scale * ux[k], p.Y + scale * uy[k]);
                }).ToArray();
            }
            TheCanvas.Refresh(true, true);
        }

        /// <summary>One step of the animation: the scale goes back and forth between none and the initial scale.</summary>
        private void Animate()
        {
            // The step reverses before it would leave 0 to 1. Example: at 0.95 with step 0.1, 1.05
            // would exceed 1, so the step becomes -0.1 and the slider goes to 0.85.
            if (DeformationSlider.Value + animationStep > 1 || DeformationSlider.Value + animationStep < 0)
                animationStep = -animationStep;
            DeformationSlider.Value += animationStep;
        }
    }
}
