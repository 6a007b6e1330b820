using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using Synevan.Data;
using Synevan.Numeric;
using Synevan.Shapes;
using Res = Synevan.Localize.Resources.Anl;

namespace WelviRel.Data
{
    /// <summary>
    /// Result values at a point, as lines (name, value) per category. The property grid shows each line as a
    /// read-only property of its category, after the point's own properties.
    /// </summary>
    public abstract class PointResultsBase : Dictionary<string, List<KeyValuePair<string, string>>>, ICustomTypeDescriptor
    {
        /// <summary>Fills in the results at the position, of the given shape if one is selected.</summary>
        public abstract void CalculateResults(object position, SynevanShape selectedShape);

        /// <summary>
        /// Fills in the material parameters of the stage's results at the position, interpolated in the simplex that holds it.
        /// </summary>
        public void CalculateMaterialParameters(object position, Stage stage, EResType type)
        {
            var point = (Point)position;
            ResultBlock block = stage.Result[type];
            ResultSet set;
            if (!block.ResultSets.TryGetValue(Res.Out_MaterialParameters, out set))
                return;

            foreach (var shape in block.ShapeResults.Keys.Where(s => block.ShapeResults[s].Trees != null && s.ContainsPoint(point, 0)))
            {
                double[] pnt = shape.ProjectPoint(point, true);
                double[] shp = null;
                double tolerance = double.MaxValue;
                TreeSimplex sim = block.ShapeResults[shape].Trees.FindSimplex(pnt, ref shp, block.ShapeResults[shape].TreePoints, ref tolerance, null, pnt);
                if (sim == null || !(Vec.MinVal(shp) > -1e-6))
                    continue;

                string category = Res.Out_MaterialParameters + set.Units;
                this[category] = new List<KeyValuePair<string, string>>();
                foreach (ResultVariable variable in set.Variables.Values)
                {
                    double value = sim.Nod.Select(t => set.Averaged ? block.Indexes[t] : t).Select((p, i) => variable.Values[p] * shp[i]).Sum();
                    this[category].Add(new KeyValuePair<string, string>("  " + variable.Name + variable.Units, value.ToString("G6", CultureInfo.InvariantCulture)));
                }
                return;
            }
        }

        #region ICustomTypeDescriptor: the point's own properties, then one property per result line

        public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            var own = TypeDescriptor.GetProperties(this, attributes, true).Cast<PropertyDescriptor>()
                .Where(p => p.ComponentType != typeof(PointResultsBase) && typeof(PointResultsBase).IsAssignableFrom(p.ComponentType));
            var lines = this.SelectMany(category => category.Value.Select((line, i) => (PropertyDescriptor)new LineDescriptor(category.Key, i, line)));
            return new PropertyDescriptorCollection(own.Concat(lines).ToArray());
        }

        public PropertyDescriptorCollection GetProperties() => GetProperties(null);
        public AttributeCollection GetAttributes() => TypeDescriptor.GetAttributes(this, true);
        public string GetClassName() => TypeDescriptor.GetClassName(this, true);
        public string GetComponentName() => TypeDescriptor.GetComponentName(this, true);
        public TypeConverter GetConverter() => TypeDescriptor.GetConverter(this, true);
        public EventDescriptor GetDefaultEvent() => null;
        public PropertyDescriptor GetDefaultProperty() => null;
        public object GetEditor(Type editorBaseType) => null;
        public EventDescriptorCollection GetEvents(Attribute[] attributes) => EventDescriptorCollection.Empty;
        public EventDescriptorCollection GetEvents() => EventDescriptorCollection.Empty;
        public object GetPropertyOwner(PropertyDescriptor pd) => this;

        /// <summary>A result line shown as a read-only text property of its category.</summary>
        private sealed class LineDescriptor : PropertyDescriptor
        {
            private readonly string value;

            public LineDescriptor(string category, int index, KeyValuePair<string, string> line)
                : base(category + "#" + index, new Attribute[] { new CategoryAttribute(category), new DisplayNameAttribute(line.Key), ReadOnlyAttribute.Yes })
            {
                value = line.Value;
            }

            public override Type ComponentType => typeof(PointResultsBase);
            public override bool IsReadOnly => true;
            public override Type PropertyType => typeof(string);
            public override object GetValue(object component) => value;
            public override bool CanResetValue(object component) => false;
            public override void ResetValue(object component) { }
            public override void SetValue(object component, object newValue) { }
            public override bool ShouldSerializeValue(object component) => false;
        }

        #endregion
    }
}
