using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zalrevel.BLE;
using Zalrevel.NeoBeat.Commands;
using Zalrevel.NeoBeat.Files;
using FileInfo = Zalrevel.NeoBeat.Files.FileInfo;
using NeoBeatGatt = Zalrevel.NeoBeat.BLE;

namespace Zalrevel.NeoBeat.Forms.BLE
{
    /// <summary>
    /// A session with one NeoBeat: connects through the adapter that discovered it, sets up the
    /// command channel (writes to the command characteristic 0x2004, answers as notifications of
    /// the response characteristic 0x2005), lists and downloads episodes.
    ///
    /// Episode download. SetFileDataTransferParameters names the file (FileId = FileInfo.TimeStamp)
    /// and N packages per request. GetFirstPackageOfFileData, then GetNextPackageOfFileData, each
    /// make the device send up to N notifications [response id][u16 LE package number][16 bytes];
    /// the number is 0-based and runs over the whole stream (wrapping at 65536).
    /// GetCurrentPackageOfFileData re-sends the last batch. A request past the end is answered by
    /// one NoMorePackagesResponseCode (0x2072) notification without payload. The stream holds the
    /// four parts in FileType order (Acceleration, ECG, Parametrized, Event), each as
    /// [u32 LE length][the part's bytes][EndOfInternalFile 0x5AA5 as A5 5A]; the last package is
    /// zero-padded. FileInfo.FileSize is the sum of the four part lengths, so the stream is
    /// FileSize + 24 bytes.
    /// </summary>
    public class ChargingNeoBeat
    {
        const byte PackagesPerTransmission = 20;
        const int PackageBatchTimeoutMs = 5000;
        const int PackageBatchRetries = 3;
        const int ListTimeoutMs = 10000;
        static readonly FileType[] StreamParts = { FileType.Acceleration, FileType.ECG, FileType.Parametrized, FileType.Event };
        static readonly ConcurrentDictionary<Guid, SemaphoreSlim> RequestGates = new ConcurrentDictionary<Guid, SemaphoreSlim>();

        readonly object _lock = new object();
        IAdapter _adapter;
        IDevice _device;
        ICharacteristic _commandCharacteristic;
        bool _connected;
        PendingRequest _pending;
        TaskCompletionSource<bool> _disconnection;
        CancellationTokenSource _transferCancellation;
        bool _fileTransferCancelRequested;

        public ChargingNeoBeat(DiscoveredNeobeatViewModel discoveredNeobeat)
        {
            DiscoveredNeobeat = discoveredNeobeat;
        }

        /// <summary>Raised with the serial number when the link to the device goes down, whoever ended it.</summary>
        public event EventHandler<string> Disconnected;

        public DiscoveredNeobeatViewModel DiscoveredNeobeat { get; }

        public string SerialNumber => DiscoveredNeobeat.SerialNumber;

        /// <summary>The connected device, or the discovered one before the first connection.</summary>
        public IDevice Device => _device ?? DiscoveredNeobeat.Device;

        /// <summary>Setting it true stops a running TransferFilesAsync; the download page clears it after reconnecting.</summary>
        public bool FileTransferCancelRequested
        {
            get => _fileTransferCancelRequested;
            set
            {
                _fileTransferCancelRequested = value;
                if (value)
                {
                    _transferCancellation?.Cancel();
                }
            }
        }

        /// <summary>Requests at most one at a time per device, whichever session sends them.</summary>
        internal SemaphoreSlim RequestGate => RequestGates.GetOrAdd(DiscoveredNeobeat.Id, id => new SemaphoreSlim(1));

        public void HandleFileTransferCancelRequested()
        {
            Log.Info("neobeat.file_transfer.cancel_requested", new Dictionary<string, string> { { "serial_number", SerialNumber } }, nameof(ChargingNeoBeat));
            FileTransferCancelRequested = true;
        }

        /// <summary>Connects without setting up the command channel; faults when the connection fails.</summary>
        public async Task Connect()
        {
            if (_connected)
            {
                return;
            }
            var adapter = DiscoveredNeobeat.Device.Adapter;
            adapter.DeviceDisconnected -= OnDeviceDisconnected;
            adapter.DeviceDisconnected += OnDeviceDisconnected;
            _adapter = adapter;
            var device = await adapter.ConnectToDeviceAsync(DiscoveredNeobeat.Device).ConfigureAwait(false);
            if (device == null)
            {
                adapter.DeviceDisconnected -= OnDeviceDisconnected;
                throw new IOException($"Connecting to NeoBeat {SerialNumber} failed");
            }
            lock (_lock)
            {
                _device = device;
                _commandCharacteristic = null;
                _connected = true;
                _disconnection = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            DiscoveredNeobeat.Connected = true;
        }

        /// <summary>
        /// Connects, finds the NeoBeat service and subscribes to its answers; faults (and drops the
        /// link) when any of it fails.
        /// </summary>
        public async Task ConnectAndSetupCommandCharacteristicsAsync()
        {
            await Connect().ConfigureAwait(false);
            try
            {
                await SetupCommandCharacteristicsAsync().ConfigureAwait(false);
            }
            catch
            {
                Disconnect();
                throw;
            }
        }

        async Task SetupCommandCharacteristicsAsync()
        {
            if (_commandCharacteristic != null)
            {
                return;
            }
            var service = _device.Services?.FirstOrDefault(s => s.ID == NeoBeatGatt.NeoBeatService)
                ?? throw new IOException($"NeoBeat {SerialNumber} has no NeoBeat service");
            var command = service.Characteristics.FirstOrDefault(c => c.ID == NeoBeatGatt.NeoBeatCommandCharacteristic);
            var response = service.Characteristics.FirstOrDefault(c => c.ID == NeoBeatGatt.NeoBeatResponseCharacteristic);
            if (command == null || response == null)
            {
                throw new IOException($"NeoBeat {SerialNumber} lacks the command or response characteristic");
            }
            _device.CharacteristicChanged -= OnCharacteristicChanged;
            _device.CharacteristicChanged += OnCharacteristicChanged;
            // StartUpdates returns at once and writes the notification descriptor about 250 ms
            // later, so the first request waits until notifications are on.
            response.StartUpdates(BleConstants.CharacteristicNotification.Notify, _adapter);
            await Task.Delay(400).ConfigureAwait(false);
            _commandCharacteristic = command;
        }

        public void Disconnect()
        {
            var device = _device;
            if (device != null && _connected)
            {
                _adapter.DisconnectDevice(device);
            }
        }

        /// <summary>Stops the notifications, then disconnects and waits for the link to go down; faults after 5 s.</summary>
        public async Task DisconnectAsync()
        {
            var disconnection = _disconnection;
            if (!_connected || disconnection == null)
            {
                return;
            }
            var response = _device.Services?.FirstOrDefault(s => s.ID == NeoBeatGatt.NeoBeatService)?.Characteristics
                .FirstOrDefault(c => c.ID == NeoBeatGatt.NeoBeatResponseCharacteristic);
            if (response != null && _commandCharacteristic != null)
            {
                await response.StopUpdates().ConfigureAwait(false);
            }
            _adapter.DisconnectDevice(_device);
            if (await Task.WhenAny(disconnection.Task, Task.Delay(5000)).ConfigureAwait(false) != disconnection.Task)
            {
                throw new TimeoutException($"NeoBeat {SerialNumber} did not disconnect");
            }
        }

        /// <summary>Asks the device for its firmware (ConfigCommands.GetFirmware), setting up the command channel if needed.</summary>
        public async Task<Version> ReadFirmwareAsync()
        {
            await SetupCommandCharacteristicsAsync().ConfigureAwait(false);
            return await BLECommand.SendCommandAsync(ConfigCommands.GetFirmware, this).ConfigureAwait(false);
        }

        /// <summary>
        /// Sets the device clock to the phone's, then walks the episode list (first, next, ... until
        /// a FileInfo with status NoMoreFiles), handing each FileInfo to onEachFile as it arrives.
        /// </summary>
        /// <param name="deviceId">The phone's id; only logged.</param>
        public async Task<IEnumerable<FileInfo>> SyncTimeAndListFilesAsync(Action<FileInfo> onEachFile, string deviceId)
        {
            Log.Info("neobeat.list_files", new Dictionary<string, string> { { "serial_number", SerialNumber }, { "device_id", deviceId } }, nameof(ChargingNeoBeat));
            await BLECommand.SendCommandWithValueAsync(ConfigCommands.SetRTCDateTime, this, DateTime.Now, null, ListTimeoutMs).ConfigureAwait(false);
            var files = new List<FileInfo>();
            var fileInfo = await BLECommand.SendCommandAsync(DataTransferCommands.GetInfoForFirstEpisode, this, null, ListTimeoutMs).ConfigureAwait(false);
            while (fileInfo.FileStatus != FileStatus.NoMoreFiles)
            {
                files.Add(fileInfo);
                onEachFile?.Invoke(fileInfo);
                fileInfo = await BLECommand.SendCommandAsync(DataTransferCommands.GetInfoForNextEpisode, this, null, ListTimeoutMs).ConfigureAwait(false);
            }
            return files;
        }

        /// <summary>
        /// Downloads the files one by one, feeding the estimator, and hands each episode to
        /// onEpisodeDownloaded. A cancel (FileTransferCancelRequested) ends it normally with the
        /// episodes downloaded so far; any other failure faults it.
        /// </summary>
        public async Task<List<BLENeoBeatEpisode>> TransferFilesAsync(List<FileInfo> files, RemainingTimeEstimator remainingTimeEstimator, Action<BLENeoBeatEpisode> onEpisodeDownloaded)
        {
            var cancellation = new CancellationTokenSource();
            _transferCancellation = cancellation;
            var episodes = new List<BLENeoBeatEpisode>();
            try
            {
                for (var i = 0; i < files.Count && !cancellation.IsCancellationRequested; i++)
                {
                    var part = i;
                    var episode = await TransferFileAsync(files[i], progress => remainingTimeEstimator?.UpdateRealProgress((part + progress) / files.Count), cancellation.Token).ConfigureAwait(false);
                    episodes.Add(episode);
                    remainingTimeEstimator?.PartsCompleted(i + 1);
                    onEpisodeDownloaded?.Invoke(episode);
                }
            }
            catch (Exception e) when (cancellation.IsCancellationRequested)
            {
                Log.Debug($"File transfer from NeoBeat {SerialNumber} cancelled", e, nameof(ChargingNeoBeat));
            }
            finally
            {
                _transferCancellation = null;
            }
            return episodes;
        }

        async Task<BLENeoBeatEpisode> TransferFileAsync(FileInfo file, Action<double> onProgress, CancellationToken cancellation)
        {
            var gate = RequestGate;
            await gate.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                await BLECommand.ExchangeAsync(DataTransferCommands.SetFileDataTransferParameters, this, ByteParser.ToByteArrayParsers[typeof(TransferParameters)](new TransferParameters
                {
                    FileId = file.TimeStamp,
                    NumberOfPackagesPerTransmission = PackagesPerTransmission,
                    Filter = file.FileStatus
                }), null, BLECommand.DefaultTimeoutMs).ConfigureAwait(false);

                var total = (int)((file.FileSize + 24 + 15) / 16);
                var stream = new byte[total * 16];
                var seen = new bool[total];
                var next = 0;
                var retries = 0;
                var ended = false;
                var command = DataTransferCommands.GetFirstPackageOfFileData;
                while (next < total && !ended)
                {
                    var batchStart = next;
                    var batchEnd = Math.Min(next + PackagesPerTransmission, total);
                    var missing = Enumerable.Range(batchStart, batchEnd - batchStart).Count(n => !seen[n]);
                    try
                    {
                        await RequestAsync(command.CommandId, null, frame =>
                        {
                            var id = ResponseIdOf(frame);
                            if (id == DataTransferCommands.NoMorePackagesResponseCode)
                            {
                                ended = true;
                                return true;
                            }
                            var package = id == command.ResponseId ? command.ParseResult(frame, null) : null;
                            if (package == null)
                            {
                                return false;
                            }
                            var number = batchStart + ((package.Number - batchStart) & 0xFFFF);
                            if (number < batchEnd && !seen[number])
                            {
                                seen[number] = true;
                                Buffer.BlockCopy(package.Content, 0, stream, number * 16, 16);
                                missing--;
                            }
                            return missing == 0;
                        }, PackageBatchTimeoutMs, command.Description, cancellation).ConfigureAwait(false);
                        next = batchEnd;
                        retries = 0;
                        command = DataTransferCommands.GetNextPackageOfFileData;
                        onProgress((double)next / total);
                    }
                    catch (TimeoutException) when (retries < PackageBatchRetries)
                    {
                        retries++;
                        command = DataTransferCommands.GetCurrentPackageOfFileData;
                    }
                }
                return new BLENeoBeatEpisode(file, SplitStream(stream));
            }
            finally
            {
                gate.Release();
            }
        }

        static Dictionary<FileType, byte[]> SplitStream(byte[] stream)
        {
            var parts = new Dictionary<FileType, byte[]>();
            var position = 0;
            foreach (var part in StreamParts)
            {
                if (position + 4 > stream.Length)
                {
                    throw new InvalidDataException($"Episode stream ends before the {part} part");
                }
                var length = (int)BitConverter.ToUInt32(stream, position);
                position += 4;
                if (length < 0 || position + length + 2 > stream.Length || BitConverter.ToUInt16(stream, position + length) != DataTransferCommands.EndOfInternalFile)
                {
                    throw new InvalidDataException($"Episode stream: the {part} part is not closed by the end-of-file marker");
                }
                parts[part] = stream.Skip(position).Take(length).ToArray();
                position += length + 2;
            }
            return parts;
        }

        /// <summary>Sends ExitTestMode and reconnects when the device dropped the link on the way.</summary>
        public async Task ExitTestModeAndReconnectIfNeeded()
        {
            try
            {
                await BLECommand.SendCommandAsync(TestCommands.ExitTestMode, this, null, 35000).ConfigureAwait(false);
            }
            catch (Exception e) when (!_connected)
            {
                Log.Debug($"NeoBeat {SerialNumber} dropped the link leaving test mode", e, nameof(ChargingNeoBeat));
            }
            if (!_connected)
            {
                await ConnectAndSetupCommandCharacteristicsAsync().ConfigureAwait(false);
            }
        }

        internal static int ResponseIdOf(byte[] frame) => frame[0] | frame[1] << 8;

        /// <summary>
        /// Writes [u16 LE commandId][value] and hands every answer notification to onFrame until it
        /// returns true. Throws TimeoutException when that takes longer than timeoutMs, IOException
        /// when the write is refused or the link goes down.
        /// </summary>
        internal async Task RequestAsync(int commandId, byte[] value, Func<byte[], bool> onFrame, int timeoutMs, string description, CancellationToken cancellation = default)
        {
            var characteristic = _commandCharacteristic;
            if (!_connected || characteristic == null)
            {
                throw new IOException($"{description}: NeoBeat {SerialNumber} is not connected");
            }
            cancellation.ThrowIfCancellationRequested();
            var pending = new PendingRequest(onFrame);
            _pending = pending;
            try
            {
                using (cancellation.Register(() => pending.Answered.TrySetCanceled()))
                {
                    var frame = new[] { (byte)commandId, (byte)(commandId >> 8) }.Concat(value ?? new byte[0]).ToArray();
                    _ = characteristic.WriteAsync(frame).ContinueWith(write =>
                    {
                        if (write.IsFaulted || write.Result == null)
                        {
                            pending.Answered.TrySetException(new IOException($"{description}: writing to NeoBeat {SerialNumber} failed", write.Exception));
                        }
                    });
                    if (await Task.WhenAny(pending.Answered.Task, Task.Delay(timeoutMs)).ConfigureAwait(false) != pending.Answered.Task)
                    {
                        throw new TimeoutException($"{description}: no answer from NeoBeat {SerialNumber} within {timeoutMs} ms");
                    }
                    await pending.Answered.Task.ConfigureAwait(false);
                }
            }
            finally
            {
                Interlocked.CompareExchange(ref _pending, null, pending);
            }
        }

        void OnCharacteristicChanged(object sender, CharacteristicReadEventArgs e)
        {
            var value = e.Characteristic?.Value;
            if (e.Characteristic?.ID != NeoBeatGatt.NeoBeatResponseCharacteristic || value == null || value.Length < 2)
            {
                return;
            }
            var pending = _pending;
            if (pending == null)
            {
                return;
            }
            lock (pending)
            {
                if (!pending.Answered.Task.IsCompleted && pending.OnFrame(value.ToArray()))
                {
                    pending.Answered.TrySetResult(true);
                }
            }
        }

        void OnDeviceDisconnected(object sender, DeviceConnectionEventArgs e)
        {
            TaskCompletionSource<bool> disconnection;
            lock (_lock)
            {
                if (!_connected || e.Device?.ID != _device.ID)
                {
                    return;
                }
                _connected = false;
                _commandCharacteristic = null;
                _device.CharacteristicChanged -= OnCharacteristicChanged;
                disconnection = _disconnection;
            }
            _adapter.DeviceDisconnected -= OnDeviceDisconnected;
            DiscoveredNeobeat.Connected = false;
            _pending?.Answered.TrySetException(new IOException($"NeoBeat {SerialNumber} disconnected"));
            disconnection?.TrySetResult(true);
            Disconnected?.Invoke(this, SerialNumber);
        }

        sealed class PendingRequest
        {
            public PendingRequest(Func<byte[], bool> onFrame)
            {
                OnFrame = onFrame;
            }

            public Func<byte[], bool> OnFrame { get; }
            public TaskCompletionSource<bool> Answered { get; } = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }
}
