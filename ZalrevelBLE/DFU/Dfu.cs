/*
 * Declares the contract for a firmware update run: Start begins it in a given mode, and progress,
 * state and error events report back.
 */
using System;

namespace Zalrevel.BLE.DFU
{
	public interface INordicDfu : IDisposable
	{
		event EventHandler<DfuErrorEvent> DfuError;
		event EventHandler<DfuProgress> DfuProgress;
		event EventHandler<DfuState> DfuStateChange;
		void Start(DfuOperationMode mode);
	}

	public enum DfuState
	{
		Connecting,
		Starting,
		EnablingDfuMode,
		Uploading,
		Validating,
		Disconnecting,
		DfuStateCompleted,
		DfuStateAborted
	}

	public enum DfuOperationMode
	{
		/// <summary>
		/// NONE is the only mode, so every Start call and every DfuErrorEvent carries it.
		/// </summary>
		NONE
	}

	public class DfuProgress : EventArgs
	{
		public int ProgressPercent { get; set; }
	}

	public class DfuErrorEvent : EventArgs
	{
		public DfuErrorEvent(string error, Exception exception, DfuOperationMode mode)
		{
			Error = error;
			Exception = exception;
			Mode = mode;
		}

		public string Error { get; }
		public Exception Exception { get; }
		public DfuOperationMode Mode { get; }
	}
}
