// Stand-in for Android's content, URI, provider and package members that 005 calls: Context's
// resolver, folders, package and resources; Intent; Uri; ContentResolver over this machine's files
// (file: URIs and the external-storage documents provider); the documents contract; the package
// manager reading the installed AndroidManifest.xml; resources with a fixed phone display.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content.PM;
using Android.Content.Res;
using Android.Database;
using Android.Util;

namespace Android.Content
{
	public abstract partial class Context
	{
		ContentResolver _contentResolver;
		Resources.Theme _theme;

		public virtual ContentResolver ContentResolver => _contentResolver ?? (_contentResolver = new ContentResolver());
		public virtual Java.IO.File CacheDir => new Java.IO.File(StandIn.Phone.CacheDir);
		public virtual string PackageName => StandIn.Phone.PackageName;
		public virtual PackageManager PackageManager => new PackageManager();
		public virtual Resources Resources => Resources.System;
		public virtual Resources.Theme Theme => _theme ?? (_theme = new Resources.Theme());

		public virtual void SetTheme(int resid) => Theme.ApplyStyle(resid, true);
	}

	public partial class Intent : Java.Lang.Object
	{
		public const string ActionGetContent = "android.intent.action.GET_CONTENT";

		public Intent() { }
		public Intent(string action) { Action = action; }

		public string Action { get; set; }
		public string Type { get; private set; }
		public Android.Net.Uri Data { get; set; }

		public Intent SetType(string type)
		{
			Type = type;
			return this;
		}

		public override string ToString() => "Intent { act=" + Action + (Type != null ? " typ=" + Type : "") + (Data != null ? " dat=" + Data : "") + " }";
	}

	public partial class ActivityNotFoundException : Java.Lang.RuntimeException
	{
		public ActivityNotFoundException(string message) : base(message) { }
	}

	public static partial class ContentUris
	{
		public static Android.Net.Uri WithAppendedId(Android.Net.Uri contentUri, long id) => Android.Net.Uri.Parse(contentUri.ToString().TrimEnd('/') + "/" + id);
	}

	/// <summary>The content resolver of this machine: file: URIs and the external-storage documents provider's URIs name files; other providers are not installed, so their queries give no cursor.</summary>
	public partial class ContentResolver : Java.Lang.Object
	{
		const string ExternalStorageDocuments = "com.android.externalstorage.documents";

		public System.IO.Stream OpenInputStream(Android.Net.Uri uri)
		{
			var path = FileOf(uri);
			if (path == null || !System.IO.File.Exists(path)) throw new Java.IO.FileNotFoundException("No content provider: " + uri);
			return System.IO.File.OpenRead(path);
		}

		/// <summary>The MIME type of a provider's file; null for file: URIs and unknown providers, as on Android.</summary>
		public string GetType(Android.Net.Uri uri)
		{
			var path = uri.Scheme == "content" ? FileOf(uri) : null;
			if (path == null || !System.IO.File.Exists(path)) return null;
			switch (System.IO.Path.GetExtension(path).ToLowerInvariant())
			{
				case ".pdf": return "application/pdf";
				case ".zip": return "application/zip";
				case ".txt": case ".csv": return "text/plain";
				case ".xlsx": return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
				default: return "application/octet-stream";
			}
		}

		/// <summary>One row for a provider's file with the columns asked for (display name, size, document id, MIME type; others null).</summary>
		public ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
		{
			var path = uri.Scheme == "content" ? FileOf(uri) : null;
			if (path == null || !System.IO.File.Exists(path)) return null;
			var columns = projection ?? new[] { Android.Provider.OpenableColumns.DisplayName, Android.Provider.OpenableColumns.Size };
			return new MatrixCursor(columns, columns.Select(c =>
				c == Android.Provider.OpenableColumns.DisplayName ? System.IO.Path.GetFileName(path)
				: c == Android.Provider.OpenableColumns.Size ? new System.IO.FileInfo(path).Length.ToString()
				: c == "document_id" ? Android.Provider.DocumentsContract.GetDocumentId(uri)
				: c == "mime_type" ? GetType(uri) : null).ToArray());
		}

		static string FileOf(Android.Net.Uri uri)
		{
			if (uri.Scheme == "file") return uri.Path;
			if (uri.Scheme == "content" && uri.Authority == ExternalStorageDocuments && Android.Provider.DocumentsContract.IsDocumentUri(null, uri))
			{
				var id = Android.Provider.DocumentsContract.GetDocumentId(uri);
				if (id.StartsWith("primary:")) return System.IO.Path.Combine(StandIn.Phone.ExternalStorage, id.Substring(8));
			}
			return null;
		}
	}

	public partial class DialogClickEventArgs : EventArgs
	{
		public DialogClickEventArgs(int which) { Which = which; }

		public int Which { get; }
	}

	public enum DialogButtonType
	{
		Positive = -1,
		Negative = -2,
		Neutral = -3,
	}
}

namespace Android.Content.PM
{
	[Flags]
	public enum ConfigChanges
	{
		Orientation = 0x80,
		ScreenSize = 0x400,
	}

	public enum Permission
	{
		Granted = 0,
		Denied = -1,
	}

	[Flags]
	public enum PackageInfoFlags
	{
		Activities = 1,
	}

	public partial class PackageInfo : Java.Lang.Object
	{
		public string PackageName { get; set; }
		public string VersionName { get; set; }
		public int VersionCode { get; set; }
	}

	/// <summary>Knows the one installed app, from its AndroidManifest.xml.</summary>
	public partial class PackageManager : Java.Lang.Object
	{
		public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
		{
			if (packageName != StandIn.Phone.PackageName) throw new NameNotFoundException(packageName);
			return new PackageInfo { PackageName = packageName, VersionName = StandIn.Phone.VersionName, VersionCode = StandIn.Phone.VersionCode };
		}

		public partial class NameNotFoundException : Java.Lang.Exception
		{
			public NameNotFoundException(string name) : base(name) { }
		}
	}
}

namespace Android.Content.Res
{
	public partial class Resources : Java.Lang.Object
	{
		/// <summary>A 1080 x 2340 phone at 420 dpi (density 2.625).</summary>
		public static Resources System { get; } = new Resources();

		public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics { WidthPixels = 1080, HeightPixels = 2340, Density = 2.625f, ScaledDensity = 2.625f, DensityDpi = 420 };

		public global::System.IO.Stream OpenRawResource(int id) => global::System.IO.File.OpenRead(StandIn.Phone.RawResourcePath(id));

		public partial class Theme : Java.Lang.Object
		{
			// The framework theme's values of the attributes that 005 resolves (android:attr/selectableItemBackground -> android:drawable/item_background_material).
			static readonly Dictionary<int, int> Attributes = new Dictionary<int, int> { { Android.Resource.Attribute.SelectableItemBackground, 0x0108055a } };
			readonly List<int> _styles = new List<int>();

			/// <summary>
			/// Only records the style: ResolveAttribute never reads it, while on Android an applied
			/// style changes what the theme resolves.
			/// </summary>
			public void ApplyStyle(int resId, bool force) => _styles.Add(resId);

			/// <summary>
			/// resolveRefs is ignored and only ResourceId is set; Android also fills the value's
			/// type and data fields.
			/// </summary>
			public bool ResolveAttribute(int resid, TypedValue outValue, bool resolveRefs)
			{
				if (!Attributes.TryGetValue(resid, out var value)) return false;
				outValue.ResourceId = value;
				return true;
			}
		}

		public partial class NotFoundException : Java.Lang.RuntimeException
		{
			public NotFoundException(string name) : base(name) { }
		}
	}
}

namespace Android.Util
{
	public partial class DisplayMetrics : Java.Lang.Object
	{
		public int WidthPixels { get; set; }
		public int HeightPixels { get; set; }
		public float Density { get; set; }
		public float ScaledDensity { get; set; }
		public int DensityDpi { get; set; }
	}

	public partial class TypedValue : Java.Lang.Object
	{
		public int ResourceId { get; set; }
	}
}

namespace Android.Net
{
	/// <summary>android.net.Uri: the string as given, read with Android's rules (path and segments decoded, opaque URIs have no path).</summary>
	public partial class Uri : Java.Lang.Object
	{
		readonly string _uri;

		Uri(string uri) { _uri = uri; }

		/// <summary>
		/// Null throws ArgumentNullException here; Android's Uri.parse throws NullPointerException.
		/// </summary>
		public static Uri Parse(string uriString) => new Uri(uriString ?? throw new ArgumentNullException(nameof(uriString)));

		public static Uri FromFile(Java.IO.File file) => new Uri("file://" + string.Join("/", file.AbsolutePath.Split('/').Select(global::System.Uri.EscapeDataString)));

		public string Scheme
		{
			get
			{
				var colon = _uri.IndexOf(':');
				var other = _uri.IndexOfAny(new[] { '/', '?', '#' });
				return colon > 0 && (other < 0 || colon < other) ? _uri.Substring(0, colon) : null;
			}
		}

		// The scheme-specific part before any query or fragment.
		string Hierarchical
		{
			get
			{
				var rest = Scheme == null ? _uri : _uri.Substring(Scheme.Length + 1);
				var end = rest.IndexOfAny(new[] { '?', '#' });
				return end < 0 ? rest : rest.Substring(0, end);
			}
		}

		string EncodedAuthority => Hierarchical.StartsWith("//") ? new string(Hierarchical.Substring(2).TakeWhile(c => c != '/').ToArray()) : null;

		string EncodedPath => EncodedAuthority != null ? Hierarchical.Substring(2 + EncodedAuthority.Length)
			: Scheme != null && !Hierarchical.StartsWith("/") ? null : Hierarchical;

		public string Authority => EncodedAuthority == null ? null : global::System.Uri.UnescapeDataString(EncodedAuthority);
		public string Path => EncodedPath == null ? null : global::System.Uri.UnescapeDataString(EncodedPath);
		public IList<string> PathSegments => (EncodedPath ?? "").Split('/').Where(s => s.Length > 0).Select(global::System.Uri.UnescapeDataString).ToList();
		public string LastPathSegment => PathSegments.LastOrDefault();

		public override string ToString() => _uri;
	}
}

namespace Android.Database
{
	public partial interface ICursor
	{
		bool MoveToFirst();
		int GetColumnIndex(string columnName);
		int GetColumnIndexOrThrow(string columnName);
		string GetString(int columnIndex);
		void Close();
	}

	/// <summary>A cursor over one row held in memory.</summary>
	public partial class MatrixCursor : Java.Lang.Object, ICursor
	{
		readonly string[] _columns;
		readonly string[] _row;
		bool _onRow;

		public MatrixCursor(string[] columns, string[] row)
		{
			_columns = columns;
			_row = row;
		}

		public bool MoveToFirst() => _onRow = true;
		public int GetColumnIndex(string columnName) => Array.IndexOf(_columns, columnName);

		public int GetColumnIndexOrThrow(string columnName)
		{
			var index = GetColumnIndex(columnName);
			return index >= 0 ? index : throw new Java.Lang.IllegalArgumentException("column '" + columnName + "' does not exist");
		}

		/// <summary>
		/// Before MoveToFirst this throws IllegalArgumentException; Android's MatrixCursor throws
		/// CursorIndexOutOfBoundsException when no row is current.
		/// </summary>
		public string GetString(int columnIndex) => _onRow ? _row[columnIndex] : throw new Java.Lang.IllegalArgumentException("Index -1 requested");
		public void Close() { }
	}
}

namespace Android.Provider
{
	public static partial class OpenableColumns
	{
		public const string DisplayName = "_display_name";
		public const string Size = "_size";
	}

	public static partial class DocumentsContract
	{
		/// <summary>The document id of content://authority/document/ID or .../tree/T/document/ID; else IllegalArgumentException.</summary>
		public static string GetDocumentId(Android.Net.Uri documentUri)
		{
			var paths = documentUri.PathSegments;
			if (paths.Count >= 2 && paths[0] == "document") return paths[1];
			if (paths.Count >= 4 && paths[0] == "tree" && paths[2] == "document") return paths[3];
			throw new Java.Lang.IllegalArgumentException("Invalid URI: " + documentUri);
		}

		/// <summary>True for a document URI of a documents provider (the phone's providers are named *.documents).</summary>
		public static bool IsDocumentUri(Android.Content.Context context, Android.Net.Uri uri)
		{
			var paths = uri?.PathSegments;
			return uri?.Scheme == "content" && uri.Authority != null && uri.Authority.EndsWith(".documents")
				&& (paths.Count == 2 && paths[0] == "document" || paths.Count == 4 && paths[0] == "tree" && paths[2] == "document");
		}
	}

	public static partial class MediaStore
	{
		public static partial class Images
		{
			public static partial class Media
			{
				public static Android.Net.Uri ExternalContentUri { get; } = Android.Net.Uri.Parse("content://media/external/images/media");
			}
		}

		public static partial class Video
		{
			public static partial class Media
			{
				public static Android.Net.Uri ExternalContentUri { get; } = Android.Net.Uri.Parse("content://media/external/video/media");
			}
		}

		public static partial class Audio
		{
			public static partial class Media
			{
				public static Android.Net.Uri ExternalContentUri { get; } = Android.Net.Uri.Parse("content://media/external/audio/media");
			}
		}
	}
}
