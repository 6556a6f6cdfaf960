/*
 * Splits parameter data into HeartRateParametrized records whose size depends on the firmware
 * version; if the length is not an exact multiple of that size, an empty list is returned.
 */
using System.Collections.Generic;

namespace Zalrevel.NeoBeat.Files.EventData
{
	public static class ParameterizedDataParser
	{
		public static List<HeartRateParametrized> Parse(byte[] byteContent, System.Version firmwareVersion)
		{
			List<HeartRateParametrized> ret = new List<HeartRateParametrized>();
			int length = HeartRateParametrized.GetLength(firmwareVersion);
			if (byteContent.Length % length == 0)
			{
				int recordCount = byteContent.Length / length;
				for (int recordIndex = 0; recordIndex < recordCount; recordIndex++)
				{
					int offset = recordIndex * length;
					ret.Add(new HeartRateParametrized(byteContent, firmwareVersion, offset));
				}
			}
			return ret;
		}
	}
}
