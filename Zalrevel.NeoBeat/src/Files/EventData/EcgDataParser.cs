using System;
using System.Collections.Generic;

namespace Zalrevel.NeoBeat.Files.EventData
{
	public static class EcgDataParser
	{
		public static List<EcgData> Parse(byte[] byteContent)
		{
			List<EcgData> ret = new List<EcgData>();
			int length = 2;
			if (byteContent.Length % length == 0)
			{
				int tests = byteContent.Length / length;
				int lastQRSIndex = 0;
				for (int packageCounter = 0; packageCounter < tests; packageCounter++)
				{
					int offset = packageCounter * length;
					EcgData tmp = new EcgData();
					short firstTwoBits = BitConverter.ToInt16(byteContent, offset);
					// Bits 11-14 carry a signal-quality code, and the remaining bits carry the
					// sample.
					int sigQual = firstTwoBits & 0b0111100000000000;
					sigQual = sigQual >> 11;

					tmp.SigQual = (short)sigQual;
					// Codes 6, 7 and 8 mark QRS events and inherit the previous sample's quality.
					// Code 7 moves the mark from the last QRS to this one, and code 8 adds a mark
					// midway between them.
					if (tmp.SigQual == 6)
					{
						tmp.QRS = true;
						lastQRSIndex = packageCounter;
						if (packageCounter > 0)
						{
							tmp.SigQual = ret[packageCounter - 1].SigQual;
						}
					}
					else if (tmp.SigQual == 7)
					{
						tmp.QRS = true;
						if (packageCounter > 0)
						{
							ret[lastQRSIndex].QRS = false;
						}
						lastQRSIndex = packageCounter;
						if (packageCounter > 0)
						{
							tmp.SigQual = ret[packageCounter - 1].SigQual;
						}
					}
					else if (tmp.SigQual == 8)
					{
						tmp.QRS = true;
						if (packageCounter > 0)
						{
							ret[(packageCounter + lastQRSIndex) / 2].QRS = true;
						}
						lastQRSIndex = packageCounter;
						if (packageCounter > 0)
						{
							tmp.SigQual = ret[packageCounter - 1].SigQual;
						}
					}
					else
					{
						tmp.QRS = false;
						// Plain quality codes map as 2 minus code, for example 0 to 2 and 4 to -2.
						tmp.SigQual = (short)(2 - tmp.SigQual);
					}
					// Refilling the quality bits sign-extends the 11-bit sample. Negatives set
					// bits 11-14 and positives clear them.
					if (Math.Sign(firstTwoBits) == -1)
					{
						firstTwoBits = (short)(firstTwoBits | 0b0111100000000000);
					}
					else
					{
						firstTwoBits = (short)(firstTwoBits & 0b1000011111111111);
					}

					// A mapped quality of -2 comes from code 4.
					if (tmp.SigQual == -2) 
					{
						tmp.Differential = -32768; // replacement in case of railing / pacemaker spikes
					}
					else
					{
						tmp.Differential = firstTwoBits;
					}


					ret.Add(tmp);
				}
			}
			return ret;
		}
	}
}
