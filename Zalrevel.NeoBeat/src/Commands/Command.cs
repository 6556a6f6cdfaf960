/*
 * Pairs a command id with its response id and description, and turns a raw response into T using
 * the byte parser registered for T.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Zalrevel.NeoBeat.Files;

namespace Zalrevel.NeoBeat.Commands
{
	public class Command<T>
	{
		public Command(int commandId, int responseId, string description)
		{
			this.CommandId = commandId;
			this.ResponseId = responseId;
			this.Description = description;
		}

		public T ParseResult(byte[] bytes, Version firmwareVersion)
		{
			// The first two response bytes are dropped, so the parser only sees the payload.
			byte[] byteContent = bytes.Skip(2).ToArray();

			return (T)ByteParser.FromByteArrayParsers[typeof(T)](byteContent, firmwareVersion);
		}

		public int CommandId { get; }
		public int ResponseId { get; }
		public string Description { get; }
	}
}
