/*
 * Splits acceleration data into 8-byte AccelerationDataParametrized records; input whose length is
 * not a multiple of 8 yields an empty list rather than partial records.
 */
using System.Collections.Generic;

namespace Zalrevel.NeoBeat.Files.EventData
{
	public static class AccelerationDataParser
	{
		public static List<AccelerationDataParametrized> Parse(byte[] byteContent)
		{
			var ret = new List<AccelerationDataParametrized>();
			var length = 8;
			if (byteContent.Length % length == 0)
			{
				var recordCount = byteContent.Length / length;
				for (var recordIndex = 0; recordIndex < recordCount; recordIndex++)
				{
					var offset = recordIndex * length;
					ret.Add(new AccelerationDataParametrized(byteContent, offset));
				}
			}
			return ret;
		}
	}
}
