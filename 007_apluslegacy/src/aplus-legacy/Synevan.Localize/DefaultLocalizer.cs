/*
 * Translates strings through a map that is built on first use from the invariant and
 * current-culture resource sets of three resource managers. String runs the one-time load, looks
 * the key up, falls back to the key itself and prepends the prefix. Tr calls String with no
 * prefix.
 */
using System;
using System.Resources;
using System.Globalization;
using System.Collections.Generic;

using Synevan.Shared;

namespace Synevan.Localize
{
	public class DefaultLocalizer : ILocalizer
	{
		Dictionary<string, string> _stringMap = new Dictionary<string, string>();

		/// <summary>
		/// Set before loading, so later calls never reload.
		/// </summary>
		bool _init = false;

		void Init()
		{
			if (_init) 
				return;
			_init = true;
			// An empty name gives the invariant culture, whose entries supply the keys and the
			// fallback texts.
			CultureInfo en = new System.Globalization.CultureInfo("");	
			Action<ResourceManager> load = delegate (ResourceManager rm) 
			{
				ResourceSet r1 = rm.GetResourceSet(en, true, true);
				ResourceSet r2 = rm.GetResourceSet(CultureInfo.CurrentCulture, true, true);
				foreach (var kv in r1)
				{
					string key = (string)((System.Collections.DictionaryEntry)kv).Key;
					string val = (string)((System.Collections.DictionaryEntry)kv).Value;
					// Also maps the invariant text to its translation, so text that is already in
					// the invariant language still translates.
					if (!_stringMap.ContainsKey(val))
					{
						string val2 = r2.GetString(key);
						if (val2 != null)
							_stringMap[val] = val2;
					}
					// If the current culture has no entry for the key, the key maps back to its
					// invariant text.
					if (!_stringMap.ContainsKey(key))
					{
						string val2 = r2.GetString(key);
						if (val2 != null)
							_stringMap[key] = val2;
						else
							_stringMap[key] = val;
					}
				}
			};

		    // Order matters: an earlier manager wins on a duplicate key or text.
		    load(Resources.Apl.ResourceManager);
		    load(Resources.Dat.ResourceManager);
		    load(Resources.Anl.ResourceManager);

        }

		public string String(string key, string prefix = "") 
		{
			Init();
			if (_stringMap.ContainsKey(key))
				return prefix + _stringMap[key];
			return prefix + key;
		}

		public string Tr(string text)
		{
			return String(text, "");
		}

	}
}
