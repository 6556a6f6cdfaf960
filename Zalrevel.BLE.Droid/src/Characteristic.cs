/*
 * Wraps one Android GATT characteristic of a connected device and turns its callback-driven reads,
 * writes and notifications into plain calls and tasks. Each async operation hooks a local handler
 * onto the shared Adapter's CharacteristicRead, CharacteristicWritten or CharacteristicChanged
 * event. The handler ignores events whose device ID or UUID differ, unhooks itself on the first
 * match and completes a TaskCompletionSource. Requests go straight to the BluetoothGatt, with 125
 * ms StartDelay pauses between steps and up to three retries, 100 ms apart, when the stack refuses
 * a write or read request.
 */
namespace Zalrevel.BLE.Droid
{
	using System;
	using System.Threading.Tasks;
	using System.Linq;
	using System.Collections.Generic;

	public class Characteristic : CharacteristicBase
	{
		/// <summary>
		/// Last notify/indicate mode passed to StartUpdates or StartUpdatesAsync; the switch in
		/// StartUpdates reads it to pick the descriptor value.
		/// </summary>
		BleConstants.CharacteristicNotification _characteristicNotification;
		readonly Android.Bluetooth.BluetoothGattCharacteristic _nativeCharacteristic;
		readonly Android.Bluetooth.BluetoothGatt _gatt;
		readonly Adapter _adapter;
		/// <summary>
		/// Computed once in the constructor from the device's MAC address; every event handler
		/// below compares against it to tell this device's events from others on the same adapter.
		/// </summary>
		Guid _deviceId;

		public override string Uuid
		{
			get { return _nativeCharacteristic.Uuid.ToString(); }
		}

		public override Guid ID
		{
			// Guid.Parse throws a FormatException if the native UUID text is not in a GUID format.
			get { return Guid.Parse(_nativeCharacteristic.Uuid.ToString()); }
		}

		public override byte[] Value
		{
			get { return _nativeCharacteristic.GetValue(); }
		}

		public override CharacteristicPropertyType Properties
		{
			// Direct cast of Android's property bit flags, so the enum's members must use the same
			// bit values as the Android constants.
			get { return (CharacteristicPropertyType)_nativeCharacteristic.Properties; }
		}

		public override IList<IDescriptor> Descriptors
		{
			get
			{
				// Built once on first access by wrapping each native descriptor in a Descriptor;
				// later calls return the same list.
				if (this._descriptors is null)
				{
					this._descriptors = new List<IDescriptor>();

					foreach (var descriptor in _nativeCharacteristic.Descriptors)
					{
						this._descriptors.Add(new Descriptor(descriptor));
					}
				}

				return this._descriptors;
			}
		}
		
		public override object NativeCharacteristic => this._nativeCharacteristic;

		public Characteristic(Android.Bluetooth.BluetoothGattCharacteristic nativeCharacteristic, Android.Bluetooth.BluetoothGatt gatt, Adapter adapter)
		{
			this._nativeCharacteristic = nativeCharacteristic;
			this._gatt = gatt;
			this._adapter = adapter;
			// Reads gatt.Device, so the gatt passed in must not be null.
			this._deviceId = Device.GetGuidFromDevice(this._gatt.Device);
		}

		public override Guid DeviceId { get => _deviceId; }

		/// <summary>
		/// Not async, so the exception for a non-writable characteristic reaches the caller
		/// synchronously, but the trailing delay cannot be awaited.
		/// </summary>
		public override void Write(byte[] data)
		{
			if (!CanWrite)
			{
				throw new InvalidOperationException("Characteristic does not support WRITE");
			}

			// Forces a write with response and leaves that type set; unlike WriteAsync, the
			// previous write type is not restored.
			_nativeCharacteristic.WriteType = Android.Bluetooth.GattWriteType.Default;
			_nativeCharacteristic.SetValue(data);

			_gatt.WriteCharacteristic(_nativeCharacteristic);
			StartDelay();
		}

		public override void Write(int message, BleConstants.GattFormat gattFormat, int offset)
		{
			if (!CanWrite)
			{
				throw new InvalidOperationException("Characteristic does not support WRITE");
			}

			// Translates the library format to Android's; unmapped formats are handled inside
			// GetGattFormat.
			var androidFormat = GetGattFormat(gattFormat);
			_nativeCharacteristic.WriteType = Android.Bluetooth.GattWriteType.Default;

			// Android stores the integer at the byte offset in the chosen width, little-endian;
			// for example Uint16 at offset 0 stores 0x1234 as bytes 0x34 0x12.
			_nativeCharacteristic.SetValue(message, androidFormat, offset);
			_gatt.WriteCharacteristic(_nativeCharacteristic);
			StartDelay();
		}


		/// <summary>
		/// Completes with the matching CharacteristicWritten event args, or with null if every
		/// write attempt is refused. Once a request is accepted, completion depends only on that
		/// event arriving.
		/// </summary>
		public override Task<WriteEventArgs> WriteAsync(byte[] data)
		{
			if (!CanWrite)
			{
				throw new InvalidOperationException("Characteristic does not support WRITE");
			}

			var taskCompletionSource = new TaskCompletionSource<WriteEventArgs>();

			// A local function so it can unhook itself; events for other characteristics or
			// devices pass through untouched.
			void handler(object sender, WriteEventArgs e)
			{
				if (e.Characteristic.DeviceId != this._deviceId ||
					e.Characteristic.Uuid != Uuid)
				{
					return;
				}

				// Unhooked before completing, so a later write to the same characteristic cannot
				// reach this finished task.
				_adapter.CharacteristicWritten -= handler;

				taskCompletionSource.TrySetResult(e);
			};

			_adapter.CharacteristicWritten += handler;


			// The previous write type is restored at the end of the background task, after the
			// retries and a 150 ms pause.
			var writeType = _nativeCharacteristic.WriteType;
			_nativeCharacteristic.WriteType = Android.Bluetooth.GattWriteType.Default;
			_nativeCharacteristic.SetValue(data);

			// Not awaited: the retries run on the thread pool while the caller waits on
			// taskCompletionSource.Task.
			Task.Run(async () =>
			{
				var writtenOnce = await WriteWithRetries();
				if (!writtenOnce)
				{
					_adapter.CharacteristicWritten -= handler;
					// A null result is how callers learn that the stack never accepted the write.
					taskCompletionSource.SetResult(null);
				}	
				else
				{
					// A timeout equal to three times the expected maximum rate seems reasonable.
					await Task.Delay(150);
				}

				_nativeCharacteristic.WriteType = writeType;
			});

			return taskCompletionSource.Task;
		}

		/// <summary>
		/// Makes up to four WriteCharacteristic calls, 100 ms apart, and stops at the first true.
		/// For example, two refusals followed by an acceptance return true after about 200 ms. Only
		/// the retry path logs the final status.
		/// </summary>
		async Task<bool> WriteWithRetries()
		{
			bool writtenOnce = this._gatt.WriteCharacteristic(_nativeCharacteristic);

			if (!writtenOnce)
			{
				await Task.Delay(100);
				writtenOnce = this._gatt.WriteCharacteristic(_nativeCharacteristic);

				if (!writtenOnce)
				{
					await Task.Delay(100);
					writtenOnce = this._gatt.WriteCharacteristic(_nativeCharacteristic);

					if (!writtenOnce)
					{
						await Task.Delay(100);
						writtenOnce = this._gatt.WriteCharacteristic(_nativeCharacteristic);
					}
				}
				Console.WriteLine("**** Status after re-WRITE: " + writtenOnce + "****");
			}
			return (writtenOnce);
		}

		/// <summary>
		/// async void, so nothing is returned and the exception is not thrown back to the caller.
		/// The read value has to be picked up elsewhere, as StartReadAsync does through the
		/// Adapter's CharacteristicRead event.
		/// </summary>
		public override async void StartRead()
		{
			if (!CanRead)
			{
				throw new InvalidOperationException("Characteristic does not support READ");
			}

			await StartDelay();
			var readStarted = _gatt.ReadCharacteristic(_nativeCharacteristic);

			// A refused read is not retried here; the extra pause only delays the end of the
			// method.
			if (!readStarted)
			{
				await StartDelay();
			}
		}

		/// <summary>
		/// Issues a read, then subscribes, and completes with the first CharacteristicChanged event
		/// for this characteristic. A null characteristicNotification throws
		/// InvalidOperationException from .Value before the capability check runs.
		/// </summary>
		public override async Task<CharacteristicReadEventArgs> StartUpdatesAsync(BleConstants.CharacteristicNotification? characteristicNotification)
		{
			this._characteristicNotification = characteristicNotification.Value;
			if (!CanNotify && !CanIndicate)
			{
				throw new InvalidOperationException("Characteristic does not support NOTIFY or INDICATE");
			}

			var taskCompletionSource = new TaskCompletionSource<CharacteristicReadEventArgs>();

			void handler(object sender, CharacteristicReadEventArgs e)
			{
				if (e.Characteristic.DeviceId != this._deviceId ||
					e.Characteristic.Uuid != Uuid)
				{
					return;
				}

				_adapter.CharacteristicChanged -= handler;
				taskCompletionSource.TrySetResult(e);
			}

			await StartDelay();
			var readStarted = _gatt.ReadCharacteristic(_nativeCharacteristic);
			
			if (!readStarted)
			{
				await StartDelay();
			}

			// Attached only after the read request, so only change events raised from this point
			// on can complete the task.
			_adapter.CharacteristicChanged += handler;

			await StartDelay();
			//Subscribe to notifications on this characteristic (must be subscribed to update characteristic)
			StartNotificationUpdates();

			// There is no timeout: if no change event arrives for this device and UUID, the task
			// never completes.
			return await taskCompletionSource.Task;
		}

		/// <summary>
		/// Turns on local delivery, then writes the enable value into the first descriptor,
		/// preferring indication when both modes are supported. Uses Descriptors[0] directly, so a
		/// characteristic with no descriptors makes the index access throw.
		/// </summary>
		public override void StartNotificationUpdates()
		{
			if (CanNotify || CanIndicate)
			{
				this._gatt.SetCharacteristicNotification(_nativeCharacteristic, true);
				var descriptor = _nativeCharacteristic.Descriptors[0];
				var value = (CanIndicate ? Android.Bluetooth.BluetoothGattDescriptor.EnableIndicationValue : Android.Bluetooth.BluetoothGattDescriptor.EnableNotificationValue).ToArray();
				descriptor.SetValue(value);

				_gatt.WriteDescriptor(descriptor);
			}
		}

		/// <summary>
		/// Only turns off local delivery; no descriptor is written, unlike in
		/// StartNotificationUpdates.
		/// </summary>
		public override void StopNotificationUpdates()
		{
			if (CanNotify || CanIndicate)
			{
				this._gatt.SetCharacteristicNotification(_nativeCharacteristic, false);
			}
		}

		/// <summary>
		/// Returns silently when the mode is null or there are no descriptors. Any mode other than
		/// Notify falls to the default branch and writes the indication value.
		/// </summary>
		public override async void StartUpdates(BleConstants.CharacteristicNotification? characteristicNotification, IAdapter adapter)
		{
			if (!characteristicNotification.HasValue)
			{
				return;
			}

			this._characteristicNotification = characteristicNotification.Value;

			if (CanNotify || CanIndicate)
			{
				if (_nativeCharacteristic.Descriptors.Count > 0)
				{
					//   process the notification you set in the call, registering to receive the notifications
					this._gatt.SetCharacteristicNotification(_nativeCharacteristic, true);
					await StartDelay();

					var descriptor = this._nativeCharacteristic.Descriptors[0];

					switch (this._characteristicNotification)
					{
						case BleConstants.CharacteristicNotification.Notify:
							descriptor.SetValue(Android.Bluetooth.BluetoothGattDescriptor.EnableNotificationValue.ToArray());
							break;
						case BleConstants.CharacteristicNotification.Indicate:
						default:
							descriptor.SetValue(Android.Bluetooth.BluetoothGattDescriptor.EnableIndicationValue.ToArray());
							await StartDelay();
							break;
					}
					_gatt.WriteDescriptor(descriptor);

					await StartDelay();
				}
			}
		}
		/// <summary>
		/// Fixed 125 ms pause used between GATT operations throughout the class; changing it
		/// changes the pacing of every read, write and subscription step.
		/// </summary>
		static async Task StartDelay()
		{
			await Task.Delay(125);
		}

		/// <summary>
		/// Awaitable counterpart of StopNotificationUpdates, with a trailing 125 ms pause.
		/// </summary>
		public override async Task StopUpdates()
		{
			if (CanNotify || CanIndicate)
			{
				_gatt.SetCharacteristicNotification(_nativeCharacteristic, false);
				await StartDelay();
			}
		}

		/// <summary>
		/// Determine the Actual format to use.
		/// </summary>
		Android.Bluetooth.GattFormat GetGattFormat(BleConstants.GattFormat gattFormat)
		{

			// Only the three unsigned widths are mapped; any other format returns
			// default(Android.Bluetooth.GattFormat), the Android enum's zero value.
			switch (gattFormat)
			{
				case BleConstants.GattFormat.Uint8:
					return Android.Bluetooth.GattFormat.Uint8;
				case BleConstants.GattFormat.Uint16:
					return Android.Bluetooth.GattFormat.Uint16;
				case BleConstants.GattFormat.Uint32:
					return Android.Bluetooth.GattFormat.Uint32;
			}

			return default(Android.Bluetooth.GattFormat);
		}

		/// <summary>
		/// Completes with the first CharacteristicRead event for this device and UUID, or null if
		/// the first request and all retries are refused.
		/// </summary>
		public override async Task<CharacteristicReadEventArgs> StartReadAsync()
		{
			if (!CanRead)
			{
				throw new InvalidOperationException("Characteristic does not support READ");
			}

			var taskCompletionSource = new TaskCompletionSource<CharacteristicReadEventArgs>();

			//handle the response, based on the response from the request
			void handler(object sender, CharacteristicReadEventArgs e)
			{
				if (e.Characteristic.DeviceId != this._deviceId ||
					e.Characteristic.Uuid != Uuid)
				{
					return;
				}

				//remove this event after the first event, where success is detected
				_adapter.CharacteristicRead -= handler;
				taskCompletionSource.TrySetResult(e);
			};

			_adapter.CharacteristicRead += handler;

			await StartDelay(); //delay before sending the request so the handler above can process the response
			var readStarted = _gatt.ReadCharacteristic(_nativeCharacteristic);

			if (!readStarted)
			{
				await StartDelay();

				// The retries run unawaited on the thread pool while this method keeps waiting on
				// the task. The worst case before null is about 125 + 125 ms of StartDelay plus
				// 300 ms of retry spacing, roughly 550 ms.
				Task.Run(async () =>
				{
					readStarted = await ReadWithRetries();
					if (!readStarted)
					{
						//remove this event & handler at this point if we've failed to request the read, otherwise the response should trigger the handler in the task above
						_adapter.CharacteristicRead -= handler;
						taskCompletionSource.SetResult(null);
					}	
					else
					{
						// A timeout equal to three times the expected maximum rate seems reasonable.
						await Task.Delay(150);
					}
				});
			}

			return await taskCompletionSource.Task;
		}

		/// <summary>
		/// The read counterpart of WriteWithRetries: up to four ReadCharacteristic calls, 100 ms
		/// apart, stopping at the first true.
		/// </summary>
		async Task<bool> ReadWithRetries()
		{
			bool readOnce = this._gatt.ReadCharacteristic(_nativeCharacteristic);

			if (!readOnce)
			{
				await Task.Delay(100);
				readOnce = this._gatt.ReadCharacteristic(_nativeCharacteristic);

				if (!readOnce)
				{
					await Task.Delay(100);
					readOnce = this._gatt.ReadCharacteristic(_nativeCharacteristic);

					if (!readOnce)
					{
						await Task.Delay(100);
						readOnce = this._gatt.ReadCharacteristic(_nativeCharacteristic);
					}
				}
				Console.WriteLine("**** Status after re-READ: " + readOnce + "****");
			}
			return (readOnce);
		}
	}
}
