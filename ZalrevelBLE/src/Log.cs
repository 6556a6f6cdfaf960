using System;
using System.Collections.Generic;

namespace Zalrevel.BLE
{
	/// <summary>
	/// Info and Error go to the logger set with SetLogger (none before that); Debug is written
	/// locally, since ILogger has no Debug.
	/// </summary>
	public static class Log
	{
		static ILogger _logger;

		public static void SetLogger(ILogger logger)
		{
			_logger = logger;
		}

		public static void Info(string messageTemplate, IDictionary<string, string> propertyValues = null, string tag = null)
		{
			_logger?.Info(messageTemplate, propertyValues, tag);
		}

		public static void Error(string messageTemplate, Exception exception, string errorCode, IDictionary<string, string> propertyValues = null)
		{
			_logger?.Error(messageTemplate, exception, errorCode, propertyValues);
		}

		public static void Debug(string message, string tag = null)
		{
			System.Diagnostics.Debug.WriteLine($"{tag}: {message}");
		}

		public static void Debug(string message, Exception exception, string tag = null)
		{
			System.Diagnostics.Debug.WriteLine($"{tag}: {message} {exception}");
		}
	}
}
