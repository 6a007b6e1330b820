/*
 * Settings tab whose button resets the current project's parameters to the defaults and refreshes
 * the property grid to show them.
 */
using Synevan.Data;
using System.Windows;

namespace ZalmeRel
{
	public partial class SettingsPropertyTab : SynevanToolTab
	{
		public SettingsPropertyTab()
		{
			InitializeComponent();
		}

		private void ResetProjectParameters_Click( object sender, RoutedEventArgs e )
		{
			if( SynevanProject.Current != null )
			{
				SynevanProject.Current.ProjectParameters.LoadParametersFromTypeDescriptor( SynevanProject.DefaultProjectParameters, true );
				// Clearing and then reassigning the selected object makes the grid re-read the
				// reset values.
				SettingsPropertyGrid.SelectedObject = null;
				SettingsPropertyGrid.SelectedObject = SynevanProject.Current;
			}
		}
	}
}
