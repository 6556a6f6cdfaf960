// Replacement for the AsyncAwaitBestPractices package (its members that NeoBeat calls), written from
// the callers. SafeFireAndForget returns the observing task, so `_ = task.SafeFireAndForget();` compiles.
using System;
using System.Threading.Tasks;

namespace AsyncAwaitBestPractices
{
	public static class SafeFireAndForgetExtensions
	{
		static Action<Exception> _defaultExceptionHandler;

		/// <summary>Runs on without being awaited; an exception of the task goes to the default handler set below.</summary>
		public static Task SafeFireAndForget(this Task task) => Observe(task);

		/// <summary>The handler that every SafeFireAndForget task's exception is passed to.</summary>
		public static void SetDefaultExceptionHandling(Action<Exception> onException) => _defaultExceptionHandler = onException;

		static async Task Observe(Task task)
		{
			try
			{
				await task.ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				_defaultExceptionHandler?.Invoke(ex);
			}
		}
	}
}
