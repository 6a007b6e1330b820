/*
 * A WPF combo box edits a generic ValueOrEnum<> that is either the data context itself or the
 * Value of a SimpleProperty data context. It lists every enum member not removed by
 * HiddenAttribute.FilterEnum, plus one entry built from LastValue. It becomes editable when the
 * bound or chosen entry reports IsValue. A data context change rebuilds the items, a selection
 * change copies CurrentValue back, and losing focus parses typed text into CurrentValue. Each
 * write path snapshots the data context by cloning it first, then reports the old and new values
 * through the hosting SimpleProperty, all by reflection.
 */
namespace ZalmeRel
{
	using ZalmeRel.PropertyGrid;
	using System;
	using System.Linq;
	using System.Windows;
	using System.Windows.Controls;
	using Synevan.Data;

	/// <summary>
	/// The ValueOrEnumCombobox allows automatic creation of the combo box with items,
	/// but also responds to selection changes and shows and allows editing a value as
	/// a text box when that is selected.
	/// </summary>
	public class ValueOrEnumCombobox : ComboBox
	{
		/// <summary>
		/// IsEditable starts false and is switched on only by the IsValue flag of the bound or
		/// selected entry.
		/// </summary>
		public ValueOrEnumCombobox()
		{
			IsEditable = false;
			DataContextChanged += OnDataContextChanged;
			SelectionChanged += OnSelectionChanged;
			LostFocus += OnLostFocus;
		}

		public override void OnApplyTemplate()
		{
			System.Windows.Controls.TextBox editText = (System.Windows.Controls.TextBox)Template.FindName("PART_EditableTextBox", this);
			if (editText != null)
			{
				editText.Padding = new Thickness(1, -2, 1, -2);
			}
			base.OnApplyTemplate();
		}

		private void OnDataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs args)
		{
			var valOrEnum = args.NewValue;
			// A SimpleProperty is unwrapped to its Value, while any other context must itself be a
			// ValueOrEnum<>, or the items are left as they were.
			if (valOrEnum is SimpleProperty)
				valOrEnum = ((SimpleProperty)valOrEnum).Value;
            else if (args.NewValue == null || !args.NewValue.GetType().IsGenericType || args.NewValue.GetType().GetGenericTypeDefinition() != typeof(ValueOrEnum<>))
                return;

            Type voeType = valOrEnum.GetType();
            // The single generic argument is the enum type, and each member that FilterEnum keeps
            // is wrapped in a new ValueOrEnum built from that enum value.
            var items = Synevan.Shared.Attributes.HiddenAttribute.FilterEnum(voeType.GetGenericArguments()[0])
                            .Cast<Enum>()
                            .Select(enumval => Activator.CreateInstance(voeType, enumval))
                            .ToList();

            // The extra entry wraps LastValue, so a free value stays selectable next to the enum
            // members.
            items.Add(Activator.CreateInstance(voeType, voeType.GetProperty("LastValue").GetValue(valOrEnum)));

            ItemsSource = items;
            // Matching relies on ValueOrEnum.Equals; when no item matches, nothing is selected.
            SelectedItem = items.FirstOrDefault(ve => ve.Equals(valOrEnum));
            IsEditable = (bool)voeType.GetProperty("IsValue").GetValue(valOrEnum);
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            if (args.AddedItems.Count > 0)
            {
                Type valOrEnum = DataContext.GetType();
                if (valOrEnum.IsGenericType)
                {
                    var addedObject = args.AddedItems[0];
                    Type addedType = addedObject.GetType();
                    if (addedObject != null)
                    {
                        IsEditable = (bool)addedType.GetProperty("IsValue").GetValue(addedObject);
                        // The clone is taken before CurrentValue is overwritten, so the
                        // notification carries the prior state.
                        object oldValue = ((ICloneable)DataContext).Clone();
                        object newProp = null;
                        if (valOrEnum.GetGenericTypeDefinition() == typeof(ValueOrEnum<>))
                        {
                            // CurrentValue is copied only when the data context is itself a
                            // ValueOrEnum<>; otherwise newProp stays null.
                            newProp = addedType.GetProperty("CurrentValue").GetValue(addedObject);
                            valOrEnum.GetProperty("CurrentValue").SetValue(DataContext, newProp);
                        }
                        if (IsEditable)
                        {
                            // Applying the template right after IsEditable turns on makes the edit
                            // text box available, so it can take focus.
                            ApplyTemplate();
                            var editText = (System.Windows.Controls.TextBox)Template.FindName("PART_EditableTextBox", this);
                            if (editText != null)
                            {
                                editText.Focus();
                            }
                        }
                        NotifyChange(oldValue, newProp);
                    }
                }
            }
        }

        private void OnLostFocus(object sender, RoutedEventArgs e)
        {
            if (DataContext == null)
                return;

            if (DataContext.GetType().IsGenericType && DataContext.GetType().GetGenericTypeDefinition() == typeof(ValueOrEnum<>))
            {
                object oldValue = ((ICloneable)DataContext).Clone();
                double dblResult;
                // Text that doesn't parse as a double leaves CurrentValue unchanged and sends no
                // notification.
                if (double.TryParse(Text, out dblResult))
                {
                    DataContext.GetType().GetProperty("CurrentValue").SetValue(DataContext, dblResult);
                    object newValue = ((ICloneable)DataContext).Clone();
                    NotifyChange(oldValue, newValue);
                }
            }
        }

        private void NotifyChange(object oldValue, object newValue)
        {
            // Changes are reported only when the templated parent is a ContentPresenter whose
            // content is a SimpleProperty.
            var propGrid = (TemplatedParent as ContentPresenter)?.Content as SimpleProperty;
            if (propGrid != null)
            {
                propGrid.NotifyComponentChanged(propGrid.Property.Name, propGrid.Property, oldValue, newValue);	
            }
        }
    }
}
