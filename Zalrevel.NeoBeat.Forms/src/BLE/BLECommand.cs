using System;
using System.Threading.Tasks;
using Zalrevel.NeoBeat.Commands;

namespace Zalrevel.NeoBeat.Forms.BLE
{
    /// <summary>
    /// Sends one command to a connected NeoBeat and parses its answer. A request is the u16 LE
    /// CommandId followed by the value bytes of ByteParser.ToByteArrayParsers; the answer is the
    /// notification whose u16 LE header is the command's ResponseId, parsed by
    /// Command&lt;T&gt;.ParseResult. A device has one request outstanding at a time (a Set answers
    /// with its Get's ResponseId, so the id alone cannot tell two requests apart).
    /// </summary>
    public static class BLECommand
    {
        public const int DefaultTimeoutMs = 5000;

        /// <exception cref="TimeoutException">No answer within timeoutMs.</exception>
        public static Task<T> SendCommandAsync<T>(Command<T> command, ChargingNeoBeat chargingNeoBeat, Version firmwareVersion = null, int timeoutMs = DefaultTimeoutMs)
        {
            return SendAsync(command, chargingNeoBeat, null, firmwareVersion, timeoutMs);
        }

        /// <exception cref="TimeoutException">No answer within timeoutMs.</exception>
        public static Task<T> SendCommandWithValueAsync<T, TValue>(Command<T> command, ChargingNeoBeat chargingNeoBeat, TValue value, Version firmwareVersion = null, int timeoutMs = DefaultTimeoutMs)
        {
            // The declared type picks the serialiser; a caller holding the value as a base type
            // falls back to its runtime type.
            var type = ByteParser.ToByteArrayParsers.ContainsKey(typeof(TValue)) ? typeof(TValue) : value.GetType();
            return SendAsync(command, chargingNeoBeat, ByteParser.ToByteArrayParsers[type](value), firmwareVersion, timeoutMs);
        }

        static async Task<T> SendAsync<T>(Command<T> command, ChargingNeoBeat chargingNeoBeat, byte[] value, Version firmwareVersion, int timeoutMs)
        {
            var gate = chargingNeoBeat.RequestGate;
            if (!await gate.WaitAsync(timeoutMs).ConfigureAwait(false))
            {
                throw new TimeoutException($"{command.Description}: NeoBeat {chargingNeoBeat.SerialNumber} is busy with another request");
            }
            try
            {
                return await ExchangeAsync(command, chargingNeoBeat, value, firmwareVersion, timeoutMs).ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
            }
        }

        /// <summary>One request and its answer; the caller holds the device's RequestGate.</summary>
        internal static async Task<T> ExchangeAsync<T>(Command<T> command, ChargingNeoBeat chargingNeoBeat, byte[] value, Version firmwareVersion, int timeoutMs)
        {
            byte[] answer = null;
            await chargingNeoBeat.RequestAsync(command.CommandId, value, frame =>
            {
                if (ChargingNeoBeat.ResponseIdOf(frame) != command.ResponseId)
                {
                    return false;
                }
                answer = frame;
                return true;
            }, timeoutMs, command.Description).ConfigureAwait(false);
            return command.ParseResult(answer, firmwareVersion);
        }
    }
}
