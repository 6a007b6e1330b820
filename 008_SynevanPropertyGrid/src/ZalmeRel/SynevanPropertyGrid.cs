using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Synevan.Common.Extensions;
using Synevan.Data;
using Synevan.Parameters;
using Synevan.Shapes;
using Synevan.Shared.Attributes;
using Synevan.Shared.Extensions;
using ZalmeRel.PropertyGrid;

namespace ZalmeRel
{
	/// <summary>
	/// Lists the properties of the selected object, grouped by category, and edits them.
	/// </summary>
	public class SynevanPropertyGrid : UserControl
	{
		/// <summary>
		/// Collect stops descending once depth reaches 4, so deeper values get a plain row without
		/// children.
		/// </summary>
		private const int MaxDepth = 4;
		private static readonly IComparer<string> KeyComparer = Comparer<string>.Create( CompareKeys );

		private readonly StackPanel categoriesPanel = new StackPanel();
		private readonly Border descriptionArea;
		private readonly FormattedTextBlock descriptionTitle = new FormattedTextBlock { FontWeight = FontWeights.Bold };
		private readonly TextBlock descriptionText = new TextBlock { TextWrapping = TextWrapping.Wrap };
		private readonly CategoryStates ownStates = new CategoryStates();
		private readonly List<SimpleProperty> allRows = new List<SimpleProperty>(); // every row built, shown or not
		private readonly List<SimpleProperty> rows = new List<SimpleProperty>(); // the rows shown, in order
		private readonly Dictionary<string, Expander> expanders = new Dictionary<string, Expander>();
		private object selectedObject;
		private CategoryStates categoryState;
		private SimpleProperty selectedRow;
		/// <summary>
		/// True while this code sets expanders or editors, so their events do not record category
		/// states or commit values.
		/// </summary>
		private bool refreshing;

		public SynevanPropertyGrid()
		{
			descriptionArea = new Border
			{
				BorderBrush = SystemColors.ControlDarkBrush,
				BorderThickness = new Thickness( 0, 1, 0, 0 ),
				Padding = new Thickness( 4 ),
				MinHeight = 48,
				Child = new StackPanel { Children = { descriptionTitle, descriptionText } }
			};
			DockPanel.SetDock( descriptionArea, Dock.Bottom );
			var dock = new DockPanel();
			dock.Children.Add( descriptionArea );
			dock.Children.Add( new ScrollViewer
			{
				Content = categoriesPanel,
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
				HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
			} );
			Content = dock;
		}

		#region Public members

		/// <summary>Raised after the selected object was set and its rows built.</summary>
		public event EventHandler SelectionChanged;

		/// <summary>Raised after a value was changed; the sender is the <see cref="SimpleProperty"/> of the value.</summary>
		public event ComponentChangedEventHandler ComponentChanged;

		/// <summary>Raised when Ctrl+Z is pressed in the grid.</summary>
		public event EventHandler Undo;

		/// <summary>Raised when Ctrl+Y is pressed in the grid.</summary>
		public event EventHandler Redo;

		/// <summary>
		/// Gets or sets the object whose properties are shown; setting it rebuilds the rows and raises SelectionChanged.
		/// </summary>
		public object SelectedObject
		{
			get { return selectedObject; }
			set
			{
				// The field is set before the rebuild, because ReloadItems reads it.
				// SelectionChanged is raised only after the rows exist.
				selectedObject = value;
				ReloadItems();
				SelectionChanged?.Invoke( this, EventArgs.Empty );
			}
		}

		/// <summary>
		/// Gets or sets the expanded states of the categories (null: those of the selected object if it is an
		/// <see cref="IPropertyGridFormatter"/>, else the grid's own); expanding and collapsing is recorded in it.
		/// </summary>
		public CategoryStates CategoryState
		{
			get { return categoryState; }
			set
			{
				categoryState = value;
				// This is read after the assignment, so a null value falls back to the formatter's
				// states or the grid's own.
				var states = CurrentStates;
				// Setting IsExpanded raises Expanded/Collapsed, and this keeps them from being
				// written back into the states just read.
				refreshing = true;
				try
				{
					foreach( var expander in expanders )
						expander.Value.IsExpanded = states.IsExpanded( expander.Key );
				}
				finally
				{
					refreshing = false;
				}
			}
		}

		/// <summary>Gets or sets the visibility of the area showing the description of the selected row.</summary>
		public Visibility ShowDescription
		{
			get { return descriptionArea.Visibility; }
			set { descriptionArea.Visibility = value; }
		}

		/// <summary>
		/// Rebuilds the rows from the selected object.
		/// </summary>
		public void ReloadItems()
		{
			allRows.Clear();
			rows.Clear();
			expanders.Clear();
			categoriesPanel.Children.Clear();
			// This drops the row of the discarded controls and empties the description area.
			Select( null );
			if( selectedObject == null )
				return;

			var top = new List<SimpleProperty>();
			Collect( selectedObject, null, null, false, 0, 0, top );
			// ToList fixes the sorted order once, so the formatter gets a finished list. Each
			// row's children follow right after it.
			IEnumerable<PropertyGridItem> items = Flatten( top.OrderBy( r => r.Category, KeyComparer ).ThenBy( r => r.Name, KeyComparer ) ).ToList();
			var formatter = selectedObject as IPropertyGridFormatter;
			if( formatter != null )
				items = formatter.Filter( items ) ?? Enumerable.Empty<PropertyGridItem>();

			// Items the filter returns that are not SimpleProperty get no row.
			rows.AddRange( items.OfType<SimpleProperty>() );
			var states = CurrentStates;
			// GroupBy keeps the order in which categories first appear. Rows of one category
			// display name share a single expander even if the filter separated them.
			foreach( var category in rows.GroupBy( r => r.CategoryDisplayName ) )
				categoriesPanel.Children.Add( CreateCategory( category.Key, category.ToList(), states ) );
			RefreshRows();
		}

		/// <summary>
		/// Shows (expands, scrolls to) and focuses the row of a property; with select, also selects the row and its text.
		/// </summary>
		public void FocusSimpleProperty( string categoryDisplayName, string propertyName, bool select )
		{
			// Editors are refreshed first so the focused row shows the current value.
			RefreshRows();
			string category = categoryDisplayName.Trimmed();
			// The first match wins. The property may be named by its name, its display name or its
			// descriptor's name.
			var row = rows.FirstOrDefault( r => ( string.IsNullOrEmpty( category ) || r.CategoryDisplayName == category )
				&& ( r.Name == propertyName || r.DisplayName == propertyName || r.Property.Name == propertyName ) );
			if( row == null )
				return;

			Expander expander;
			if( expanders.TryGetValue( row.CategoryDisplayName, out expander ) )
				expander.IsExpanded = true;
			if( select )
				Select( row );

			// This runs later at Input priority so the expander opened above has been laid out
			// before BringIntoView and Focus.
			Dispatcher.BeginInvoke( DispatcherPriority.Input, new Action( () =>
			{
				row.Editor.BringIntoView();
				// A ValueOrEnum editor is a presenter, so focus goes to its generated combo box.
				// An empty presenter is focused itself.
				var control = row.Editor is ContentPresenter && VisualTreeHelper.GetChildrenCount( row.Editor ) > 0
					? VisualTreeHelper.GetChild( row.Editor, 0 ) as UIElement
					: row.Editor;
				control?.Focus();
				if( select )
					( row.Editor as TextBox )?.SelectAll();
			} ) );
		}

		#endregion

		#region Events

		internal void OnComponentChanged( SimpleProperty row, ComponentChangedEventArgs e )
		{
			// Handlers run before the re-read, so values they change and conditions that depend on
			// the new value show up.
			ComponentChanged?.Invoke( row, e );
			RefreshRows();
		}

		protected override void OnPreviewKeyDown( KeyEventArgs e )
		{
			base.OnPreviewKeyDown( e );
			// Any held Ctrl counts, so Ctrl+Shift+Z also raises Undo.
			if( ( Keyboard.Modifiers & ModifierKeys.Control ) == 0 )
				return;

			var handler = e.Key == Key.Z ? Undo : e.Key == Key.Y ? Redo : null;
			if( handler != null )
			{
				// Marking the preview as handled keeps the key from reaching the focused editor.
				e.Handled = true;
				handler( this, EventArgs.Empty );
			}
		}

		private void OnExpandedChanged( Expander expander, RoutedEventArgs e, string name )
		{
			// Only the expander's own events count, not ones bubbling up from elements inside it.
			if( e.OriginalSource == expander && !refreshing )
				CurrentStates.SetExpanded( name, expander.IsExpanded );
		}

		#endregion

		#region Rows

		private CategoryStates CurrentStates
		{
			// Precedence: explicit state, then the formatter's state if it returns one, then the
			// grid's own.
			get { return categoryState ?? ( selectedObject as IPropertyGridFormatter )?.GetCategoryState() ?? ownStates; }
		}

		/// <summary>
		/// Adds the rows of the browsable properties of obj to output. A value that is a custom type descriptor
		/// (parameters) gives its properties in place of its own row; a collection gives the properties of the
		/// features it holds (of all its items, under its name, when its converter expands it); a value whose
		/// converter has properties gives its row, then its fields one level deeper.
		/// </summary>
		private void Collect( object obj, SimpleProperty parent, string category, bool forceCategory, int level, int depth, List<SimpleProperty> output )
		{
			PropertyDescriptorCollection properties;
			try
			{
				properties = TypeDescriptor.GetProperties( obj );
			}
			catch( Exception )
			{
				// An object whose descriptors cannot be read gives no rows.
				return;
			}

			foreach( PropertyDescriptor property in properties )
			{
				if( !property.IsBrowsable )
					continue;

				// For a custom type descriptor, reads and writes go to the object that actually
				// holds the property.
				object owner = ( obj as ICustomTypeDescriptor )?.GetPropertyOwner( property ) ?? obj;
				string own = property.Category;
				// The inherited category is used when forced (fields of an expandable value) or
				// when the property has none or only the default one.
				bool useCategory = forceCategory || ( category != null && ( string.IsNullOrEmpty( own ) || own == CategoryAttribute.Default.Category ) );
				var row = new SimpleProperty( this, property, owner, parent, useCategory ? category : own, level );
				// Every row is kept, even ones replaced by their children, so IsMet can find a
				// tested property by name.
				allRows.Add( row );

				object value = row.Value;
				Type type = property.PropertyType;
				// Leaves get a single row. Reaching MaxDepth also ends the descent.
				if( value == null || value is string || type.IsPrimitive || type.IsEnum || IsValueOrEnum( type ) || depth >= MaxDepth )
				{
					output.Add( row );
					continue;
				}

				if( value is ICustomTypeDescriptor )
				{
					// Parameters add no row of their own. Their properties become its children at
					// the same level.
					Collect( value, row, null, false, level, depth + 1, output );
					continue;
				}

				bool expandable = Converter( row ).GetPropertiesSupported();
				if( value is IEnumerable )
				{
					// A dictionary's values are used. Unless the converter expands, only
					// SynevanFeature items count. A feature gets its own category, and other items
					// take the collection's name.
					var features = ( ( value as IDictionary )?.Values ?? ( IEnumerable )value ).OfType<object>().Where( i => expandable || i is SynevanFeature ).ToList();
					foreach( var feature in features )
						Collect( feature, null, feature is SynevanFeature ? FeatureCategory( feature ) : row.Name, false, level, depth + 1, output );
					// An expandable collection with no items falls through to its own row. A
					// non-expandable collection never gets a row.
					if( features.Count > 0 || !expandable )
						continue;
				}

				output.Add( row );
				if( expandable )
					Collect( value, row, row.Category, true, level + 1, depth + 1, row.Children );
			}
		}

		private static IEnumerable<SimpleProperty> Flatten( IEnumerable<SimpleProperty> list )
		{
			foreach( var row in list )
			{
				yield return row;
				// Children are ordered by name only, depth-first under their parent.
				foreach( var child in Flatten( row.Children.OrderBy( r => r.Name, KeyComparer ) ) )
					yield return child;
			}
		}

		// A feature's properties without a category of their own are listed under the feature's description.
		private static string FeatureCategory( object feature )
		{
			var attributes = TypeDescriptor.GetAttributes( feature );
			// Order: description, then a non-default category, then the type name.
			var description = attributes[ typeof( DescriptionAttribute ) ] as DescriptionAttribute;
			if( !string.IsNullOrEmpty( description?.Description ) )
				return description.Description;
			var category = attributes[ typeof( CategoryAttribute ) ] as CategoryAttribute;
			return category != null && !category.IsDefaultAttribute() ? category.Category : feature.GetType().Name;
		}

		// Orders names by their prefix: more leading dots first, then the number before '~', then the text.
		private static int CompareKeys( string a, string b )
		{
			int dotsA, numberA, dotsB, numberB;
			ParseKey( a, out dotsA, out numberA );
			ParseKey( b, out dotsB, out numberB );
			if( dotsA != dotsB )
				return dotsB.CompareTo( dotsA );
			if( numberA != numberB )
				return numberA.CompareTo( numberB );
			return string.Compare( a.Trimmed(), b.Trimmed(), StringComparison.CurrentCulture );
		}

		private static void ParseKey( string key, out int dots, out int number )
		{
			key = key ?? string.Empty;
			dots = key.Length - key.TrimStart( '.' ).Length;
			int tilde = key.IndexOf( '~' );
			// No '~', or '~' right after the dots, gives int.MaxValue. For example "..3~Name"
			// gives dots 2 and number 3, while "~x" gives int.MaxValue.
			if( tilde <= dots || !int.TryParse( key.Substring( dots, tilde - dots ), out number ) )
				number = int.MaxValue;
		}

		private static bool IsValueOrEnum( Type type )
		{
			return type.IsGenericType && type.GetGenericTypeDefinition() == typeof( ValueOrEnum<> );
		}

		private static TypeConverter Converter( SimpleProperty row )
		{
			// The descriptor's converter takes precedence over the type's.
			return row.Property.Converter ?? TypeDescriptor.GetConverter( row.PropertyType );
		}

		#endregion

		#region Visibility

		/// <summary>
		/// Re-reads the values of the rows and shows or hides them (and their categories) by their conditions.
		/// </summary>
		private void RefreshRows()
		{
			// Refresh selects combo box items, and their SelectionChanged must not commit while
			// this is set.
			refreshing = true;
			try
			{
				foreach( var row in rows )
				{
					row.Refresh?.Invoke();
					row.Label.Visibility = row.Editor.Visibility = IsShown( row ) ? Visibility.Visible : Visibility.Collapsed;
				}

				foreach( var expander in expanders )
					expander.Value.Visibility = rows.Any( r => r.CategoryDisplayName == expander.Key && r.Label.Visibility == Visibility.Visible )
						? Visibility.Visible
						: Visibility.Collapsed;
			}
			finally
			{
				refreshing = false;
			}
		}

		/// <summary>
		/// A row is shown when its parent is, it is not [Hidden], one of its ShowWhen conditions (if any) is met,
		/// none of its HideWhen conditions is met, and its parent's HideField/HideFieldWhen/ShowFieldWhen allow it.
		/// </summary>
		private bool IsShown( SimpleProperty row )
		{
			// A hidden ancestor hides all of its descendants.
			if( row.Parent != null && !IsShown( row.Parent ) )
				return false;

			var attributes = ConditionsOf( row );
			var show = attributes.OfType<ShowWhenAttribute>().ToList();
			// Several ShowWhen conditions are alternatives. Any met HideWhen hides the row.
			if( attributes.OfType<HiddenAttribute>().Any()
				|| ( show.Count > 0 && !show.Any( c => IsMet( c, row ) ) )
				|| attributes.OfType<HideWhenAttribute>().Any( c => IsMet( c, row ) ) )
				return false;
			if( row.Parent == null )
				return true;

			string field = row.Property.Name;
			var parentAttributes = ConditionsOf( row.Parent );
			// Field conditions come from the parent and are tested against the parent's component.
			var showField = parentAttributes.OfType<ShowFieldWhenAttribute>().Where( c => c.Field == field ).ToList();
			return !parentAttributes.OfType<HideFieldAttribute>().Any( a => a.Field == field )
				&& !parentAttributes.OfType<HideFieldWhenAttribute>().Any( c => c.Field == field && IsMet( c, row.Parent ) )
				&& ( showField.Count == 0 || showField.Any( c => IsMet( c, row.Parent ) ) );
		}

		// The descriptor's attributes and, for a reflected property, all its declared ones (a descriptor keeps one per type).
		private static List<Attribute> ConditionsOf( SimpleProperty row )
		{
			if( row.ConditionAttributes == null )
			{
				// The list is built once per row and cached. A null ComponentType leaves only the
				// descriptor's attributes.
				row.ConditionAttributes = row.Property.Attributes.Cast<Attribute>().ToList();
				var info = row.ComponentType?.GetProperties( BindingFlags.Public | BindingFlags.Instance ).FirstOrDefault( p => p.Name == row.Property.Name );
				if( info != null )
					row.ConditionAttributes.AddRange( info.GetCustomAttributes( true ).OfType<Attribute>() );
			}

			return row.ConditionAttributes;
		}

		/// <summary>
		/// Whether the tested property (of the same component, else the row of that name, preferably in the
		/// condition's category) currently has the value named by the condition.
		/// </summary>
		private bool IsMet( ConditionalAttribute condition, SimpleProperty context )
		{
			object value;
			object component = context.Component;
			// The component's own property is tried first. Rows are searched only when the
			// component has no property of that name.
			var property = component == null ? null : TypeDescriptor.GetProperties( component )[ condition.PropertyName ];
			if( property != null )
			{
				try
				{
					value = property.GetValue( component );
				}
				catch( Exception )
				{
					// A getter that throws means the condition is not met.
					return false;
				}
			}
			else
			{
				string category = condition.Category.Trimmed();
				// If no row matches in the condition's category, the first row of that name in any
				// category is used.
				var tested = allRows.FirstOrDefault( r => r.Property.Name == condition.PropertyName && ( category == null || r.CategoryDisplayName == category ) )
					?? allRows.FirstOrDefault( r => r.Property.Name == condition.PropertyName );
				if( tested == null )
					return false;
				value = tested.Value;
			}

			string expected = condition.PropertyValue;
			// A null value matches only a null expected value.
			if( value == null )
				return expected == null;
			if( value is bool )
				return string.Equals( expected, ( bool )value ? "Yes" : "No", StringComparison.OrdinalIgnoreCase )
					|| string.Equals( expected, value.ToString(), StringComparison.OrdinalIgnoreCase );
			if( value is Enum )
			{
				try
				{
					// The enum name is parsed ignoring case. An unknown or null name is not met.
					return value.Equals( Enum.Parse( value.GetType(), expected, true ) );
				}
				catch( Exception )
				{
					return false;
				}
			}

			// Other values compare exactly as invariant text, so 0.5 matches only "0.5".
			return string.Equals( Convert.ToString( value, CultureInfo.InvariantCulture ), expected, StringComparison.Ordinal );
		}

		#endregion

		#region Controls

		private Expander CreateCategory( string name, List<SimpleProperty> items, CategoryStates states )
		{
			var grid = new Grid();
			grid.ColumnDefinitions.Add( new ColumnDefinition { Width = new GridLength( 2, GridUnitType.Star ) } );
			grid.ColumnDefinitions.Add( new ColumnDefinition { Width = new GridLength( 3, GridUnitType.Star ) } );
			foreach( var row in items )
			{
				grid.RowDefinitions.Add( new RowDefinition { Height = GridLength.Auto } );
				row.Label = CreateLabel( row );
				row.Editor = CreateEditor( row );
				Grid.SetRow( row.Label, grid.RowDefinitions.Count - 1 );
				Grid.SetRow( row.Editor, grid.RowDefinitions.Count - 1 );
				Grid.SetColumn( row.Editor, 1 );
				grid.Children.Add( row.Label );
				grid.Children.Add( row.Editor );
			}

			var expander = new Expander
			{
				Header = new TextBlock { Text = name, FontWeight = FontWeights.Bold },
				Content = grid,
				IsExpanded = states.IsExpanded( name )
			};
			expander.Expanded += ( s, e ) => OnExpandedChanged( expander, e, name );
			expander.Collapsed += ( s, e ) => OnExpandedChanged( expander, e, name );
			// The indexer replaces an earlier expander of the same name.
			expanders[ name ] = expander;
			return expander;
		}

		private Border CreateLabel( SimpleProperty row )
		{
			// The transparent background makes the whole label area respond to clicks.
			var label = new Border
			{
				Background = Brushes.Transparent,
				Padding = new Thickness( 4 + 12 * row.Level, 2, 4, 2 ),
				Child = new FormattedTextBlock
				{
					FormattedText = row.DisplayName,
					TextTrimming = TextTrimming.CharacterEllipsis,
					VerticalAlignment = VerticalAlignment.Center
				}
			};
			label.MouseLeftButtonDown += ( s, e ) => Select( row );
			return label;
		}

		/// <summary>
		/// Editors: ValueOrEnum - ValueOrEnumCombobox; read-only - text; bool - check box; enum - combo box;
		/// else a text box converting through the property's converter.
		/// </summary>
		private FrameworkElement CreateEditor( SimpleProperty row )
		{
			Type type = row.PropertyType;
			bool isBool = type == typeof( bool ) || type == typeof( bool? );
			FrameworkElement editor;
			if( IsValueOrEnum( type ) )
			{
				// The combo box edits the ValueOrEnum in place and finds its row through the presenter's content.
				var factory = new FrameworkElementFactory( typeof( ValueOrEnumCombobox ) );
				// The presenter's content is the row, so "Value" hands the combo box the
				// ValueOrEnum.
				factory.SetBinding( DataContextProperty, new Binding( "Value" ) );
				editor = new ContentPresenter { Content = row, ContentTemplate = new DataTemplate { VisualTree = factory } };
			}
			else if( row.IsReadOnly || !( isBool || type.IsEnum || type == typeof( string ) || Converter( row ).CanConvertFrom( typeof( string ) ) ) )
			{
				var text = new TextBlock { Padding = new Thickness( 3, 2, 3, 2 ), Foreground = SystemColors.GrayTextBrush, TextTrimming = TextTrimming.CharacterEllipsis };
				row.Refresh = () => text.Text = ToText( row );
				editor = text;
			}
			else if( isBool )
			{
				var check = new CheckBox { Margin = new Thickness( 3, 2, 3, 2 ) };
				// Click comes only from the user, so Refresh setting IsChecked never commits. An
				// indeterminate check counts as false.
				check.Click += ( s, e ) => Commit( row, check.IsChecked == true );
				row.Refresh = () => check.IsChecked = row.Value as bool?;
				editor = check;
			}
			else if( type.IsEnum )
			{
				var combo = new ComboBox { BorderThickness = new Thickness( 0 ) };
				// Distinct lists each enum value once.
				foreach( var value in HiddenAttribute.FilterEnum( type ).Distinct() )
					combo.Items.Add( new ComboBoxItem { Content = EnumText( type, value ), Tag = value } );
				combo.SelectionChanged += ( s, e ) =>
				{
					var item = combo.SelectedItem as ComboBoxItem;
					if( !refreshing && item != null )
						Commit( row, item.Tag );
				};
				// When no item matches the value, nothing is selected.
				row.Refresh = () => combo.SelectedItem = combo.Items.Cast<ComboBoxItem>().FirstOrDefault( i => i.Tag.Equals( row.Value ) );
				editor = combo;
			}
			else
			{
				var box = new TextBox { BorderThickness = new Thickness( 0 ), Padding = new Thickness( 1, 2, 1, 2 ) };
				// Tag keeps the text last shown, so CommitText can skip unchanged text.
				row.Refresh = () => box.Tag = box.Text = ToText( row );
				box.LostKeyboardFocus += ( s, e ) => CommitText( row, box );
				box.LostFocus += ( s, e ) => CommitText( row, box ); // raised by the window before a mouse action
				box.KeyDown += ( s, e ) =>
				{
					if( e.Key == Key.Enter )
					{
						CommitText( row, box );
						box.SelectAll();
					}
					else if( e.Key == Key.Escape )
						RefreshRow( row );
					// Only Enter and Escape are consumed.
					e.Handled = e.Key == Key.Enter || e.Key == Key.Escape;
				};
				editor = box;
			}

			// Focusing an editor selects its row and shows its description.
			editor.GotKeyboardFocus += ( s, e ) => Select( row );
			editor.VerticalAlignment = VerticalAlignment.Center;
			return editor;
		}

		private static string EnumText( Type type, object value )
		{
			var field = type.EnumField( value );
			var description = field.GetCustomAttribute<DescriptionAttribute>();
			return string.IsNullOrEmpty( description?.Description ) ? field.Name : description.Description.Trimmed();
		}

		private static string ToText( SimpleProperty row )
		{
			object value = row.Value;
			// Null and NaN, which CombinedShape sets for doubles that differ, show as empty text.
			if( value == null || ( value is double && double.IsNaN( ( double )value ) ) )
				return string.Empty;
			try
			{
				return Converter( row ).ConvertToString( null, CultureInfo.CurrentCulture, value );
			}
			catch( Exception )
			{
				// A converter failure falls back to ToString.
				return value.ToString();
			}
		}

		// Converts the text (current culture, else invariant); a text the converter refuses is not written.
		private void CommitText( SimpleProperty row, TextBox box )
		{
			// Unchanged text writes nothing on focus loss.
			if( box.Text == box.Tag as string )
				return;

			object value = box.Text;
			// String and object properties take the text as typed.
			bool parsed = row.PropertyType == typeof( string ) || row.PropertyType == typeof( object );
			// Blank text is never converted for other types, so it is refused. A failure under the
			// current culture retries with the invariant one.
			for( int i = 0; !parsed && i < 2 && !string.IsNullOrWhiteSpace( box.Text ); i++ )
			{
				try
				{
					value = Converter( row ).ConvertFrom( null, i == 0 ? CultureInfo.CurrentCulture : CultureInfo.InvariantCulture, box.Text.Trim() );
					// A null result counts as a failure.
					parsed = value != null;
				}
				catch( Exception )
				{
				}
			}

			if( !parsed || !Commit( row, value ) )
				RefreshRow( row );
		}

		/// <summary>
		/// Writes a value through the descriptor and reports it; returns false (the row shows the old value) when refused.
		/// </summary>
		private bool Commit( SimpleProperty row, object value )
		{
			object oldValue = row.Value;
			// An equal value is not written and raises no event. The editor is still refreshed to
			// show the value's own text.
			if( Equals( oldValue, value ) )
			{
				RefreshRow( row );
				return true;
			}

			try
			{
				row.Write( value );
			}
			catch( Exception )
			{
				// A refused write restores the old value in the editor.
				RefreshRow( row );
				return false;
			}

			row.NotifyComponentChanged( row.Property.Name, row.Property, oldValue, value );
			return true;
		}

		private void RefreshRow( SimpleProperty row )
		{
			refreshing = true;
			try
			{
				row.Refresh?.Invoke();
			}
			finally
			{
				refreshing = false;
			}
		}

		private void Select( SimpleProperty row )
		{
			// The old highlight is cleared first. Null clears the selection and the description.
			if( selectedRow?.Label != null )
				selectedRow.Label.Background = Brushes.Transparent;
			selectedRow = row;
			if( row?.Label != null )
				row.Label.Background = SystemColors.InactiveSelectionHighlightBrush;
			descriptionTitle.FormattedText = row?.DisplayName ?? string.Empty;
			descriptionText.Text = row?.Description ?? string.Empty;
		}

		#endregion
	}
}
