namespace Synevan.Shared
{
	using System.Globalization;
	using System.Threading;

	#region class CultureHelper

	/// <summary>
	/// Class CultureHelper.
	/// </summary>
	public class CultureHelper
	{
		#region Constructors and Destructors

		/// <summary>
		/// Enforces the culture.
		/// </summary>
		/// <param name="name">The name.</param>
		public static void EnforceCulture(string name = null)
		{
			// A null name selects the invariant culture. An unknown name makes the CultureInfo
			// constructor throw before any culture is changed.
			var cultureInfo = name == null ? CultureInfo.InvariantCulture : new CultureInfo(name);
			Thread.CurrentThread.CurrentUICulture = cultureInfo;
			Thread.CurrentThread.CurrentCulture = cultureInfo;

			//// Run in WPF (.NET 4.0, 4.5) also:
			ReflectionEx.SetStaticPropertyValue(
				typeof(CultureInfo), "DefaultThreadCurrentCulture", cultureInfo);
			// Besides the calling thread, this also sets the defaults that threads created later
			// start with. The properties are looked up by name.
			ReflectionEx.SetStaticPropertyValue(
				typeof(CultureInfo), "DefaultThreadCurrentUICulture", cultureInfo);
		}

		/// <summary>
		/// Gets the current culture.
		/// </summary>
		/// <value>The current culture.</value>
		public static string CurrentCulture
		{
			get
			{
				return Thread.CurrentThread.CurrentCulture.Name;
			}

		}
		#endregion
	}

	#endregion
}
