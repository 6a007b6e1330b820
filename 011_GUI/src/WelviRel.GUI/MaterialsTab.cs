/*
 * Ribbon tab with one coloured button per project material, plus a library menu that copies
 * library materials into the project. GenerateMaterialRibbonInfo rebuilds everything.
 * RegisterNewMaterial adds one button and records it in a map keyed by material, and
 * UpdateMaterialButton later finds the button through that map. Each button does two jobs:
 * pressing and dragging past the system drag distance starts a drag carrying the material, while a
 * plain click applies it to the canvas selection or opens it in the property tab.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Ribbon;
using System.Windows.Input;
using System.Windows.Media;
using Synevan.App;
using Synevan.Converters;
using Synevan.Data;

namespace WelviRel.GUI
{
    /// <summary>
    /// The materials tab: a button for each material of the project (in its colour). A material is dragged onto a
    /// shape of the canvas, or clicked to apply it to the selected shapes (with no selection its properties are shown).
    /// New materials come from the material library.
    /// </summary>
    public class MaterialsTab : SynevanRibbonTab
    {
        private readonly RibbonGroup materials = new RibbonGroup { Header = "Materials" };
        private readonly RibbonMenuButton library = new RibbonMenuButton { Label = "Add from library" };
        /// <summary>
        /// Keyed by the material object, so a material registered twice gets one button.
        /// </summary>
        private readonly Dictionary<Material, RibbonButton> buttons = new Dictionary<Material, RibbonButton>();
        /// <summary>
        /// Set on each button's preview mouse-down and measured against on mouse move, both
        /// relative to this tab.
        /// </summary>
        private Point dragStart;

        public MaterialsTab()
        {
            Header = "Materials";
            var add = new RibbonGroup { Header = "Library" };
            add.Items.Add(library);
            Items.Add(add);
            Items.Add(materials);
        }

        /// <summary>Makes the buttons of the current project's materials and the library's menu.</summary>
        public void GenerateMaterialRibbonInfo()
        {
            // Both the group and the map are cleared so the rebuilt buttons match the project
            // exactly. RegisterNewMaterial would otherwise skip materials still in the map.
            materials.Items.Clear();
            buttons.Clear();
            foreach (var material in SynevanProject.Current.Materials.Values.OrderBy(m => m.ID))
                RegisterNewMaterial(material);

            library.Items.Clear();
            // A null default library gives an empty menu instead of an exception.
            foreach (var material in (SynevanProject.DefaultMaterials ?? new MaterialLibrary()).Values.OrderBy(m => m.Name))
            {
                var item = new RibbonMenuItem { Header = material.Name, Tag = material };
                item.Click += (s, e) =>
                {
                    // The project gets a clone, so later edits to the project's material leave the
                    // library entry unchanged.
                    var copy = (Material)((Material)((FrameworkElement)s).Tag).Clone();
                    SynevanProject.Current.Materials.Add(copy, true);
                    SynevanProject.Current.IsModified = true;
                    RegisterNewMaterial(copy);
                };
                library.Items.Add(item);
            }
        }

        /// <summary>Adds the button of a material.</summary>
        public void RegisterNewMaterial(Material material)
        {
            // Null and already registered materials are ignored, which makes repeated calls
            // harmless.
            if (material == null || buttons.ContainsKey(material))
                return;
            var button = new RibbonButton { Tag = material };
            button.PreviewMouseLeftButtonDown += (s, e) => dragStart = e.GetPosition(this);
            button.PreviewMouseMove += Button_PreviewMouseMove;
            button.Click += Button_Click;
            buttons[material] = button;
            materials.Items.Add(button);
            // Fills in the label and colour of the new button.
            UpdateMaterialButton(material);
        }

        /// <summary>Shows the material's name and colour on its button.</summary>
        public void UpdateMaterialButton(Material material)
        {
            RibbonButton button;
            if (material == null || !buttons.TryGetValue(material, out button))
                return;
            button.Label = material.Name;
            button.Background = SelectedBrushConverter.GetMaterialRenderBrush(material, false);
        }

        private void Button_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            var offset = e.GetPosition(this) - dragStart;
            // The drag starts only while the left button is held and the pointer has moved past
            // the system minimum in either axis. DoDragDrop carries the material under its type as
            // the data format.
            if (e.LeftButton == MouseButtonState.Pressed && (System.Math.Abs(offset.X) > SystemParameters.MinimumHorizontalDragDistance || System.Math.Abs(offset.Y) > SystemParameters.MinimumVerticalDragDistance))
                DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(typeof(Material), ((FrameworkElement)sender).Tag), DragDropEffects.Copy);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var material = (Material)((FrameworkElement)sender).Tag;
            var context = SynevanAppContext.Current;
            var canvas = context.CurrentCanvas;
            // A click needs both an open canvas and a non-empty selection to change shapes.
            // Otherwise it only shows the material's properties.
            if (canvas != null && context.SelectedObjects.Count > 0)
            {
                // A new undo session is started before the shapes change. The selection is passed
                // as a separate list.
                canvas.Stage.UndoEngine.StartSession();
                canvas.ApplyMaterialToShapes(material, context.SelectedObjects.ToList());
                context.UpdatePGSelectedObject();
            }
            else
            {
                ((MainWindow)Application.Current.MainWindow).ThePropertyTab.SelectedObject = material;
            }
        }
    }
}
