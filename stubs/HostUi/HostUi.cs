// Stand-in plumbing (not the project's code): what the phone's system shows the user outside the
// app's pages (dialogs, permission requests, pickers, the sign-in page, the share sheet), held for
// the host to list and answer, and the phone's main thread, run by the host.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace StandIn
{
	/// <summary>A dialog or request shown by the system, answered at the host with one of its buttons and, where it has a text field, a text.</summary>
	public class Prompt
	{
		public string Kind { get; set; } = "alert";
		public string Title { get; set; }
		public string Message { get; set; }
		public List<string> Buttons { get; set; } = new List<string>();
		public bool HasText { get; set; }
		public string Text { get; set; }
		public bool IsSecure { get; set; }
		public Func<string, bool> IsButtonEnabled { get; set; }
		public Action<string, string> OnAnswer { get; set; }
	}

	public static class HostUi
	{
		static readonly List<Prompt> _prompts = new List<Prompt>();
		static readonly List<string> _shared = new List<string>();

		public static event Action Changed;

		public static IReadOnlyList<Prompt> Prompts { get { lock (_prompts) return _prompts.ToArray(); } }
		public static IReadOnlyList<string> SharedFiles { get { lock (_shared) return _shared.ToArray(); } }

		public static void Show(Prompt prompt)
		{
			lock (_prompts) _prompts.Add(prompt);
			Changed?.Invoke();
		}

		/// <summary>Answers the newest prompt; false when there is none or the button is not one of its enabled buttons.</summary>
		public static bool Answer(string button, string text)
		{
			Prompt prompt;
			lock (_prompts)
			{
				prompt = _prompts.FindLast(p => p.Buttons.Exists(b => string.Equals(b, button, StringComparison.OrdinalIgnoreCase)));
				if (prompt == null) return false;
				button = prompt.Buttons.Find(b => string.Equals(b, button, StringComparison.OrdinalIgnoreCase));
				if (prompt.IsButtonEnabled != null && !prompt.IsButtonEnabled(text ?? prompt.Text)) return false;
				_prompts.Remove(prompt);
			}
			MainLooper.Post(() => prompt.OnAnswer?.Invoke(button, text ?? prompt.Text));
			Changed?.Invoke();
			return true;
		}

		public static void Share(string title, IEnumerable<string> files)
		{
			lock (_shared) _shared.AddRange(files);
			Changed?.Invoke();
		}
	}

	/// <summary>The phone's main thread: one thread that runs posted work in order, with a synchronization context so awaits come back to it.</summary>
	public static class MainLooper
	{
		static readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
		static Thread _thread;

		public static bool IsMainThread => Thread.CurrentThread == _thread;

		public static Action<Exception> OnError { get; set; } = ex => Console.Error.WriteLine(ex);

		public static void Post(Action action) => _queue.Add(action);

		/// <summary>Starts the main thread once; later calls do nothing.</summary>
		public static void Start()
		{
			lock (_queue)
			{
				if (_thread != null) return;
				_thread = new Thread(Loop) { IsBackground = true, Name = "main" };
				_thread.Start();
			}
		}

		/// <summary>Runs the function on the main thread and waits for its result.</summary>
		public static T Invoke<T>(Func<T> func)
		{
			if (IsMainThread) return func();
			var done = new ManualResetEventSlim();
			T result = default(T);
			Exception error = null;
			Post(() => { try { result = func(); } catch (Exception ex) { error = ex; } finally { done.Set(); } });
			done.Wait();
			if (error != null) throw new AggregateException(error);
			return result;
		}

		public static void Invoke(Action action) => Invoke<object>(() => { action(); return null; });

		static void Loop()
		{
			SynchronizationContext.SetSynchronizationContext(new MainContext());
			foreach (var action in _queue.GetConsumingEnumerable())
			{
				try { action(); }
				catch (Exception ex) { OnError?.Invoke(ex); }
			}
		}

		class MainContext : SynchronizationContext
		{
			public override void Post(SendOrPostCallback d, object state) => MainLooper.Post(() => d(state));
			public override void Send(SendOrPostCallback d, object state) => MainLooper.Invoke(() => d(state));
			public override SynchronizationContext CreateCopy() => this;
		}
	}
}
