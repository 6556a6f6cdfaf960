// Replacement for the Microsoft.AppCenter, Microsoft.AppCenter.Analytics and
// Microsoft.AppCenter.Crashes packages, the members NeoBeat calls, written from the callers: events
// and errors are written to the log file appcenter.log in the app's data folder (StandIn.AppData.Folder)
// instead of being sent to App Center.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.AppCenter
{
	public static class AppCenter
	{
		static readonly object _lock = new object();

		/// <summary>Logs the start; the secret is not written to the log.</summary>
		public static void Start(string appSecret, params Type[] services)
		{
			Write("start", string.Join(", ", (services ?? new Type[0]).Select(s => s.Name)), null);
		}

		internal static void Write(string kind, string text, IDictionary<string, string> properties)
		{
			var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + kind + " " + text;
			if (properties != null && properties.Count > 0)
				line += " {" + string.Join(", ", properties.Select(p => p.Key + "=" + p.Value)) + "}";
			lock (_lock)
				File.AppendAllText(Path.Combine(StandIn.AppData.Folder, "appcenter.log"), line.Replace("\n", "\n    ") + Environment.NewLine);
		}
	}
}

namespace Microsoft.AppCenter.Analytics
{
	public static class Analytics
	{
		public static void TrackEvent(string name, IDictionary<string, string> properties = null) => AppCenter.Write("event", name, properties);
	}
}

namespace Microsoft.AppCenter.Crashes
{
	public static class Crashes
	{
		public static void TrackError(Exception exception, IDictionary<string, string> properties = null) => AppCenter.Write("error", exception?.ToString(), properties);
	}
}
