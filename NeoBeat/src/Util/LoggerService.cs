/*
 * Implements ILogger on top of App Center: errors go to Crashes.TrackError with an error id and
 * text attached as properties, and info events go to Analytics.TrackEvent.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Zalrevel.BLE;

namespace NeoBeat.Util
{
    public class LoggerService : ILogger
    {
        /// <summary>
        /// Without caller properties, a new dictionary holding errorID and text is sent. With them,
        /// those two entries are added into the caller's own dictionary, which is then sent. An Add
        /// failure is swallowed: if the caller already has "text", errorID is added first and then
        /// "text" throws, so the caller's text value is kept.
        /// </summary>
        public void Error(string text, System.Exception ex, string errorId, IDictionary<string, string> properties = null)
        {
            var crashErrorDictionary = new Dictionary<string, string>
            {
                { "errorID", errorId },
                { "text", text }
            };
            if (properties != null) 
            {
                try
                {
                    foreach (var item in crashErrorDictionary)
                    {
                        properties.Add(item);
                    }
                }
                catch (System.Exception)
                { 
                }
            }
            Crashes.TrackError(ex, properties ?? crashErrorDictionary);
        }

        public void Info(string eventId, IDictionary<string, string> dict = null, string name = null)
        {
            Analytics.TrackEvent(eventId,dict);
        }

        public static void Debug(string msg, [CallerMemberName] string name = null)
        {
        }

        /// <summary>
        /// Gives e.g. "ThreadName: Main" when the current thread has a name, otherwise e.g.
        /// "ThreadId: 5".
        /// </summary>
        private static string ThreadNameOrId()
        {
            return string.IsNullOrEmpty(Thread.CurrentThread.Name)
                       ? "ThreadId: " + Thread.CurrentThread.ManagedThreadId
                       : "ThreadName: " + Thread.CurrentThread.Name;
        }
    }
}
