using System.ComponentModel;
using Synevan.Shared.Extensions;

namespace ZalmeRel.PropertyGrid
{
	/// <summary>
	/// An item (row) of the <see cref="SynevanPropertyGrid"/>; the items are handed to
	/// <see cref="IPropertyGridFormatter.Filter"/> before the grid shows them.
	/// </summary>
	public abstract class PropertyGridItem : INotifyPropertyChanged
	{
		protected PropertyGridItem( string name, string category, string description, int level )
		{
			// Null arguments are stored as empty strings, so DisplayName, CategoryDisplayName and
			// comparisons never meet null.
			Name = name ?? string.Empty;
			Category = category ?? string.Empty;
			Description = description ?? string.Empty;
			Level = level;
		}

		/// <summary>Gets the name as declared (the display name with its ordering prefix such as "..", "5~").</summary>
		public string Name { get; private set; }

		/// <summary>Gets the name shown (without the ordering prefix).</summary>
		public string DisplayName
		{
			// The ordering prefix only sorts rows and is never shown.
			get { return Name.Trimmed(); }
		}

		/// <summary>Gets the category as declared (with its ordering prefix).</summary>
		public string Category { get; private set; }

		/// <summary>Gets the category shown (without the ordering prefix).</summary>
		public string CategoryDisplayName
		{
			get { return Category.Trimmed(); }
		}

		/// <summary>Gets the description shown when the item is selected.</summary>
		public string Description { get; private set; }

		/// <summary>Gets the nesting depth: 0 for a property of the selected object, 1 for a field of such a property ...</summary>
		public int Level { get; private set; }

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged( string propertyName )
		{
			// The event is raised only when something is listening.
			PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
