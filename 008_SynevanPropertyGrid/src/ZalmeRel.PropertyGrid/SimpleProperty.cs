using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows;
using System.Windows.Controls;

namespace ZalmeRel.PropertyGrid
{
	/// <summary>
	/// One row of the <see cref="SynevanPropertyGrid"/>: a property (descriptor) of a component.
	/// </summary>
	public class SimpleProperty : PropertyGridItem
	{
		private readonly object component;

		// Filled by the grid.
		internal readonly List<SimpleProperty> Children = new List<SimpleProperty>();
		internal List<Attribute> ConditionAttributes;
		internal Border Label;
		internal FrameworkElement Editor;
		internal Action Refresh;

		internal SimpleProperty( SynevanPropertyGrid grid, PropertyDescriptor property, object component, SimpleProperty parent, string category, int level )
			: base( property.DisplayName ?? property.Name, category, property.Description, level )
		{
			Grid = grid;
			Property = property;
			Parent = parent;
			this.component = component;
		}

		internal SynevanPropertyGrid Grid { get; private set; }

		/// <summary>Gets the row of the property whose value holds this property (a field), or null.</summary>
		public SimpleProperty Parent { get; private set; }

		/// <summary>Gets the descriptor of the property.</summary>
		public PropertyDescriptor Property { get; private set; }

		/// <summary>Gets the type of the property's value.</summary>
		public Type PropertyType
		{
			get { return Property.PropertyType; }
		}

		/// <summary>Gets the type that declares the property.</summary>
		public Type ComponentType
		{
			get { return Property.ComponentType; }
		}

		/// <summary>Gets the object that owns the property (for a field: the current value of the parent property).</summary>
		public object Component
		{
			get
			{
				if( Parent == null )
					return component;
				object owner = Parent.Value;
				// For a type descriptor, the owner the value is read against is whatever
				// GetPropertyOwner returns, not necessarily the parent value itself.
				return ( owner as ICustomTypeDescriptor )?.GetPropertyOwner( Property ) ?? owner;
			}
		}

		/// <summary>Gets whether the value cannot be changed.</summary>
		public bool IsReadOnly
		{
			// A field of a value-type parent is read-only when the parent is, since the changed
			// copy could not be stored back.
			get { return Property.IsReadOnly || ( Parent != null && Parent.PropertyType.IsValueType && Parent.IsReadOnly ); }
		}

		/// <summary>Gets the value (null when it cannot be read) or sets it through the descriptor and reports the change.</summary>
		public object Value
		{
			get
			{
				// A failing getter shows as an empty value instead of breaking the grid.
				try
				{
					object owner = Component;
					return owner == null ? null : Property.GetValue( owner );
				}
				catch( Exception )
				{
					return null;
				}
			}
			set
			{
				// The old value is read before writing so the change event can report both values.
				object oldValue = Value;
				Write( value );
				NotifyComponentChanged( Property.Name, Property, oldValue, value );
			}
		}

		/// <summary>
		/// Writes the value without reporting it; a changed field of a value type is stored back into its parent.
		/// </summary>
		internal void Write( object value )
		{
			object owner = Component;
			Property.SetValue( owner, value );
			StoreInParent( owner );
			OnPropertyChanged( "Value" );
		}

		private void StoreInParent( object owner )
		{
			// A value-type owner is a boxed copy. After its field is set, the copy has to be
			// written back into the parent property, and so on up the chain, e.g. X of a point
			// held in a struct held in a property.
			if( Parent == null || owner == null || !owner.GetType().IsValueType )
				return;
			object parentOwner = Parent.Component;
			Parent.Property.SetValue( parentOwner, owner );
			Parent.StoreInParent( parentOwner );
		}

		/// <summary>
		/// Makes the grid raise its ComponentChanged event with this row as sender (after the value was changed).
		/// </summary>
		public void NotifyComponentChanged( string name, PropertyDescriptor property, object oldValue, object newValue )
		{
			OnPropertyChanged( "Value" );
			// Component is evaluated after the write, so the event names the current owner.
			Grid?.OnComponentChanged( this, new ComponentChangedEventArgs( Component, property ?? Property, oldValue, newValue ) );
		}
	}
}
