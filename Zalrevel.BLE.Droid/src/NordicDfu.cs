namespace Zalrevel.BLE.DFU.Droid
{
	using System;
	using Android.App;
	using Android.Bluetooth;
	using NO.Nordicsemi.Android.Dfu;

	/// <summary>
	/// Runs Nordic's DFU library on one device with the firmware file of a raw resource, and
	/// passes its progress, state changes and errors on.
	/// </summary>
	public class NordicDfu : INordicDfu
	{
		readonly int _firmwareResourceId;
		readonly IDevice _device;
		readonly ProgressListener _listener;

		public event EventHandler<DfuErrorEvent> DfuError;
		public event EventHandler<DfuProgress> DfuProgress;
		public event EventHandler<DfuState> DfuStateChange;

		public NordicDfu(int firmwareResourceId, IDevice device)
		{
			_firmwareResourceId = firmwareResourceId;
			_device = device;
			_listener = new ProgressListener(this);
		}

		/// <summary>
		/// The library is given the device's own address: a NeoBeat running its application is
		/// switched to DFU mode by the library, one found in DFU mode is updated as it is.
		/// </summary>
		public void Start(DfuOperationMode mode)
		{
			DfuServiceListenerHelper.RegisterProgressListener(Application.Context, _listener);
			new DfuServiceInitiator(((BluetoothDevice)_device.NativeDevice).Address)
				.SetZip(_firmwareResourceId)
				.Start(Application.Context, typeof(DfuService));
		}

		public void Dispose()
		{
			DfuServiceListenerHelper.UnregisterProgressListener(Application.Context, _listener);
		}

		class DfuService : DfuBaseService
		{
		}

		class ProgressListener : DfuProgressListenerAdapter
		{
			readonly NordicDfu _dfu;

			public ProgressListener(NordicDfu dfu)
			{
				_dfu = dfu;
			}

			void State(DfuState state) => _dfu.DfuStateChange?.Invoke(_dfu, state);

			public override void OnDeviceConnecting(string deviceAddress) => State(DfuState.Connecting);
			public override void OnDfuProcessStarting(string deviceAddress) => State(DfuState.Starting);
			public override void OnEnablingDfuMode(string deviceAddress) => State(DfuState.EnablingDfuMode);
			public override void OnDfuProcessStarted(string deviceAddress) => State(DfuState.Uploading);
			public override void OnFirmwareValidating(string deviceAddress) => State(DfuState.Validating);
			public override void OnDeviceDisconnecting(string deviceAddress) => State(DfuState.Disconnecting);
			// A run ends with completion, abort or error; its listener goes then, since the library's
			// listeners hear every run and a finished upgrade must not act on a later one.
			public override void OnDfuCompleted(string deviceAddress) { _dfu.Dispose(); State(DfuState.DfuStateCompleted); }
			public override void OnDfuAborted(string deviceAddress) { _dfu.Dispose(); State(DfuState.DfuStateAborted); }

			public override void OnProgressChanged(string deviceAddress, int percent, float speed, float avgSpeed, int currentPart, int partsTotal)
			{
				_dfu.DfuProgress?.Invoke(_dfu, new DfuProgress { ProgressPercent = percent });
			}

			public override void OnError(string deviceAddress, int error, int errorType, string message)
			{
				_dfu.Dispose();
				_dfu.DfuError?.Invoke(_dfu, new DfuErrorEvent(message, null, DfuOperationMode.NONE));
			}
		}
	}
}
