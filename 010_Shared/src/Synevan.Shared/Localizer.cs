namespace Synevan.Shared
{
	/// <summary>
	/// Class Localizer.
	/// </summary>
	public static class Localizer
	{
		#region Public Properties

		/// <summary>
		/// Gets or sets the default.
		/// </summary>
		/// <value>The default.</value>
		public static ILocalizer Default { internal get; set; }

		#endregion

		#region Public Methods and Operators

		/// <summary>
		/// Gets the string.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="prefix"></param>
		/// <returns>System.String.</returns>
		public static string String(string key, string prefix = "")
		{
			return Default.String(key, prefix);
		}

		/// <summary>
		/// Translates the specified me.
		/// </summary>
		/// <param name="me">The me.</param>
		/// <param name="args">The args.</param>
		/// <returns>System.String.</returns>
		public static string Tr(this string me, params object[] args)
		{
			// Without a Default localizer, the key itself is returned untranslated.
			var value = Default == null ? me : Default.Tr(me);
			
			if (args == null || args.Length == 0)
				return value;

			// Formatting runs on the translated text, so translations must keep the placeholders.
			// Untranslated, "Saved {0} files".Tr(3) gives "Saved 3 files".
			return string.Format(value, args);
		}
		#endregion
	}
}
