/*
 * Holds one received file package. A null buffer only marks the last package; otherwise a two-byte
 * package number at the offset is followed by up to 16 content bytes, zero-padded when the buffer
 * ends early.
 */
using System;

namespace Zalrevel.NeoBeat.Files
{
	public class FilePackage
	{
		public int Number;
		public int ResponseId;
		public byte[] Content;
		public bool LastPackage;

		public FilePackage(byte[] bytes, int packageOffset)
		{
			if (bytes == null)
			{
				this.LastPackage = true;
				return;
			}
			this.Content = new byte[16];

			this.Number = BitConverter.ToUInt16(bytes, packageOffset);
			var end = Math.Min(packageOffset + 18, bytes.Length);

			var counter = 0;
			for (var i = packageOffset + 2; i < end; i++)
			{
				this.Content[counter] = bytes[i];
				counter++;
			}
		}

		public override string ToString()
		{
			return $"Package number: {Number}, Last package: {LastPackage}, Content: {BitConverter.ToString(Content)}";
		}
	}
}
