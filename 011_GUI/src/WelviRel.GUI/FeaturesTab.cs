using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls.Ribbon;
using Synevan.App;
using Synevan.Common.Extensions;
using Synevan.Data;
using Synevan.Localize;
using Synevan.Numeric;
using Synevan.Parameters;
using Synevan.Shapes;
using Synevan.Shared.Attributes;

namespace WelviRel.GUI
{
    /// <summary>
    /// The features tab: a toggle button for each feature (and each of its types, e.g. the kinds of support), grouped by
    /// category. A click applies the feature to the selected shapes; with no selection, a feature that is drawn
    /// (plates, anchors, result points ...) makes its tool current.
    /// </summary>
    public class FeaturesTab : SynevanRibbonTab
    {
        public FeaturesTab()
        {
            Header = "Features";
            var features = typeof(Load).Assembly.GetTypes()
                .Where(t => typeof(SynevanFeature).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttributes(typeof(AssociatedShapeAttribute), false).Length > 0);
            foreach (var group in features.GroupBy(t => SynevanProperty.FilterDisplayName(t.FirstAttribute<System.ComponentModel.CategoryAttribute>()?.Category ?? "Other")).OrderBy(g => g.Key))
            {
                var ribbonGroup = new RibbonGroup { Header = group.Key };
                foreach (var type in group)
                    foreach (var reference in References(type))
                    {
                        var button = new RibbonToggleButton { Label = reference.DisplayName, CommandParameter = reference };
                        button.Click += Feature_Click;
                        ribbonGroup.Items.Add(button);
                    }
                Items.Add(ribbonGroup);
            }
        }

        /// <summary>The groups of feature buttons (each button's CommandParameter is its FeatureReference).</summary>
        public IEnumerable<RibbonGroup> FeatureGroups => Items.OfType<RibbonGroup>();

        private static IEnumerable<FeatureReference> References(Type type)
        {
            var description = type.FirstAttribute<LocalizedDescriptionAttribute>();
            string name = SynevanProperty.FilterDisplayName(description != null ? description.Description : type.Name);
            var toolName = type.FirstAttribute<AssociatedToolAttribute>()?.ToolName;
            ETool tool;
            object associatedTool = toolName != null && Enum.TryParse(toolName, out tool) ? (object)tool : null;
            var subTypes = type.GetProperties().FirstOrDefault(p => p.GetCustomAttributes(typeof(FeatureTypeEnumAttribute), true).Length > 0);
            if (subTypes == null || !subTypes.PropertyType.IsEnum)
                return new[] { new FeatureReference { TypeOfFeature = type, DisplayName = name, AssociatedTool = associatedTool } };
            return HiddenAttribute.FilterEnum(subTypes.PropertyType)
                .Select(v => new FeatureReference { TypeOfFeature = type, SubType = v, DisplayName = name + ": " + subTypes.PropertyType.EnumField(v).Name, AssociatedTool = associatedTool });
        }

        private void Feature_Click(object sender, RoutedEventArgs e)
        {
            var button = (RibbonToggleButton)sender;
            var reference = (FeatureReference)button.CommandParameter;
            var context = SynevanAppContext.Current;
            var canvas = context.CurrentCanvas;
            button.IsChecked = false;
            if (canvas != null && context.SelectedObjects.Count > 0)
            {
                canvas.ApplyFeatureToShapes(reference, context.SelectedObjects.ToList());
                context.UpdatePGSelectedObject();
            }
            else if (reference.AssociatedTool is ETool)
            {
                context.CurrentTool = (ETool)reference.AssociatedTool;
            }
        }
    }
}
