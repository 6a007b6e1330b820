/*
 * Component-model category, description and display-name attributes that get their text by passing
 * the key and prefix to Synevan.Shared.Localizer.String.
 */
using System;
using System.ComponentModel;
using System.Resources;

using Synevan.Shared;

namespace Synevan.Localize
{
	public class LocalizedCategoryAttribute : CategoryAttribute
	{
		/// <summary>
		/// The string is resolved once, when the attribute instance is constructed, and the base
		/// attribute keeps it.
		/// </summary>
		public LocalizedCategoryAttribute(string key, string prefix = "") 
		: base(
			  Synevan.Shared.Localizer.String(key, prefix)
		      ) { }
	}
	
	public class LocalizedDescriptionAttribute : DescriptionAttribute
	{
		public LocalizedDescriptionAttribute(string key, string prefix = "") 
		: base(
			  Synevan.Shared.Localizer.String(key, prefix)
		      ) {}
	}

	public class LocalizedDisplayNameAttribute : DisplayNameAttribute 
	{
		public LocalizedDisplayNameAttribute(string key, string prefix = "")
		:base(
              Synevan.Shared.Localizer.String(key, prefix)
		     )
		{ }
	}
}
