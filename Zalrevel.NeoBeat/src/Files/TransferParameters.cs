/*
 * Holds a file id, packages per transmission and a status filter.
 */
namespace Zalrevel.NeoBeat.Files
{
	public class TransferParameters
	{
		public uint FileId { get; set; }
		public byte NumberOfPackagesPerTransmission { get; set; }
		public FileStatus Filter { get; set; }
	}
}
