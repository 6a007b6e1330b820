/*
 * Writes a browser emulation value under the current user's feature-control registry key for each
 * given application name, and leaves untouched any name that already has a value.
 */
namespace Synevan.Shared
{
	using System;
	using Microsoft.Win32;

	/// <summary>
	/// https://msdn.microsoft.com/en-us/library/ee330730(v=vs.85).aspx#browser_emulation
	/// </summary>
	public class IEEmulator
	{
		public static void Install(params string[] apps)
		{
			const string key = @"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";

			Action<string> install = (name) =>
			{
				var value = Registry.GetValue(key, name, null);
				// GetValue returns null when the key or the named value is absent.
				if (value == null)
				{
					Registry.SetValue(key, name, 10001, RegistryValueKind.DWord);
				}
			};

			foreach (var app in apps)
			{
				install(app);
			}
		}
	}
}
