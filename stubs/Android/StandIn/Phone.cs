// Stand-in plumbing for the Android stand-in: the phone's storage folders, the installed app's
// manifest and raw resources, and the permissions the user granted, as one place on this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace StandIn
{
	public static partial class Phone
	{
		static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
		static string _root;
		static XDocument _manifest;
		static Dictionary<int, string> _raw;

		/// <summary>The folder that holds the phone's storage; NEOBEAT_PHONE_ROOT or a temp folder unless the host sets it.</summary>
		public static string Root
		{
			get => _root ?? (_root = Environment.GetEnvironmentVariable("NEOBEAT_PHONE_ROOT") ?? Path.Combine(Path.GetTempPath(), "neobeat-phone"));
			set { _root = value; _granted = null; }
		}

		/// <summary>Shared storage (/storage/emulated/0).</summary>
		public static string ExternalStorage => Dir(Root, "storage", "emulated", "0");

		/// <summary>The app's private folder (/data/data/package); the host points HOME at FilesDir so .NET's Personal folder is the app's files folder, as on Xamarin.Android.</summary>
		public static string DataDir => Dir(Root, "data", "data", PackageName);
		public static string FilesDir => Dir(DataDir, "files");
		public static string CacheDir => Dir(DataDir, "cache");

		static string Dir(params string[] parts)
		{
			var dir = Path.Combine(parts);
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>The installed app's AndroidManifest.xml, copied beside the app's assemblies by its build.</summary>
		public static XDocument Manifest => _manifest ?? (_manifest = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml")));

		public static string PackageName => (string)Manifest.Root.Attribute("package");
		public static string VersionName => (string)Manifest.Root.Attribute(AndroidNs + "versionName");
		public static int VersionCode => (int?)Manifest.Root.Attribute(AndroidNs + "versionCode") ?? 0;
		public static IEnumerable<string> DeclaredPermissions => Manifest.Root.Elements("uses-permission").Select(e => (string)e.Attribute(AndroidNs + "name"));

		/// <summary>The app's raw resources as files: each constant of the app's Resource.Raw names a file in Resources/raw beside the app.</summary>
		public static IReadOnlyDictionary<int, string> RawResources
		{
			get
			{
				var dir = Path.Combine(AppContext.BaseDirectory, "Resources", "raw");
				if (_raw != null) return _raw;
				var raw = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(Types)
					.Where(t => t.Name == "Raw" && t.DeclaringType?.Name == "Resource")
					.SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static)).Where(f => f.IsLiteral && f.FieldType == typeof(int))
					.Select(f => (Id: (int)f.GetRawConstantValue(), File: Directory.Exists(dir) ? Directory.GetFiles(dir, f.Name + ".*").FirstOrDefault() : null))
					.Where(r => r.File != null).GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First().File);
				return raw.Count > 0 ? _raw = raw : raw;
			}
		}

		public static string RawResourcePath(int id) =>
			RawResources.TryGetValue(id, out var file) ? file : throw new Android.Content.Res.Resources.NotFoundException("Resource ID #0x" + id.ToString("x"));

		static IEnumerable<Type> Types(Assembly assembly)
		{
			try { return assembly.GetTypes(); }
			catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); }
		}

		// Runtime permissions the user granted, kept across runs like the phone's package settings.
		static HashSet<string> _granted;
		static string GrantsFile => Path.Combine(Dir(Root, "data", "system"), "granted-permissions.txt");

		static HashSet<string> Granted => _granted ?? (_granted = new HashSet<string>(File.Exists(GrantsFile) ? File.ReadAllLines(GrantsFile) : new string[0]));

		public static bool IsGranted(string permission)
		{
			lock (typeof(Phone)) return Granted.Contains(permission);
		}

		public static void Grant(string permission)
		{
			lock (typeof(Phone))
				if (Granted.Add(permission)) File.WriteAllLines(GrantsFile, Granted);
		}
	}
}
