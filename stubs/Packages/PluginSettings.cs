// Replacement for the Plugin.Settings package (Xam.Plugins.Settings), the members NeoBeat calls,
// written from the callers: a key/value store kept in a text file per file name, in the folder
// "Settings" under the app's data folder (StandIn.AppData.Folder).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings.Abstractions
{
	public interface ISettings
	{
		bool GetValueOrDefault(string key, bool defaultValue, string fileName = null);
		string GetValueOrDefault(string key, string defaultValue, string fileName = null);
		bool AddOrUpdateValue(string key, bool value, string fileName = null);
		bool AddOrUpdateValue(string key, string value, string fileName = null);
	}
}

namespace Plugin.Settings
{
	public static class CrossSettings
	{
		static readonly Lazy<ISettings> _current = new Lazy<ISettings>(() => new FileSettings());

		public static ISettings Current => _current.Value;
	}

	/// <summary>
	/// One line per key: the key and the value, tab-separated, with backslash, tab and line breaks
	/// escaped. The file is read on each get and rewritten on each change.
	/// </summary>
	class FileSettings : ISettings
	{
		readonly object _lock = new object();

		public bool GetValueOrDefault(string key, bool defaultValue, string fileName = null)
		{
			return bool.TryParse(GetValueOrDefault(key, (string)null, fileName), out var value) ? value : defaultValue;
		}

		public string GetValueOrDefault(string key, string defaultValue, string fileName = null)
		{
			lock (_lock)
				return Load(fileName).TryGetValue(key, out var value) ? value : defaultValue;
		}

		public bool AddOrUpdateValue(string key, bool value, string fileName = null) => AddOrUpdateValue(key, value.ToString(), fileName);

		/// <summary>A null value removes the key. Returns whether the stored value changed.</summary>
		public bool AddOrUpdateValue(string key, string value, string fileName = null)
		{
			if (key == null) throw new ArgumentNullException(nameof(key));
			lock (_lock)
			{
				var values = Load(fileName);
				values.TryGetValue(key, out var old);
				if (value == null ? !values.ContainsKey(key) : old == value) return false;
				if (value == null) values.Remove(key); else values[key] = value;
				var text = new StringBuilder();
				foreach (var pair in values) text.Append(Escape(pair.Key)).Append('\t').Append(Escape(pair.Value)).Append('\n');
				var file = FilePath(fileName);
				File.WriteAllText(file + ".tmp", text.ToString(), Encoding.UTF8);
				if (File.Exists(file)) File.Delete(file);
				File.Move(file + ".tmp", file);
				return true;
			}
		}

		static string FilePath(string fileName)
		{
			var folder = System.IO.Path.Combine(StandIn.AppData.Folder, "Settings");
			Directory.CreateDirectory(folder);
			return System.IO.Path.Combine(folder, (string.IsNullOrEmpty(fileName) ? "Settings" : fileName) + ".txt");
		}

		static Dictionary<string, string> Load(string fileName)
		{
			var values = new Dictionary<string, string>();
			var file = FilePath(fileName);
			if (!File.Exists(file)) return values;
			foreach (var line in File.ReadAllLines(file, Encoding.UTF8))
			{
				var tab = line.IndexOf('\t');
				if (tab > 0) values[Unescape(line.Substring(0, tab))] = Unescape(line.Substring(tab + 1));
			}
			return values;
		}

		static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");

		static string Unescape(string s)
		{
			var result = new StringBuilder(s.Length);
			for (int i = 0; i < s.Length; i++)
			{
				if (s[i] != '\\' || i + 1 == s.Length) { result.Append(s[i]); continue; }
				var c = s[++i];
				result.Append(c == 't' ? '\t' : c == 'r' ? '\r' : c == 'n' ? '\n' : c);
			}
			return result.ToString();
		}
	}
}
