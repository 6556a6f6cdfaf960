/*
 * Decodes ECG samples, two bytes each, into EcgData with a signal quality, a QRS flag and a
 * differential value. Bits 11 to 14 of each sample carry a code: codes 6, 7 and 8 mark or move QRS
 * beats, and any other code sets the signal quality. Those bits are then overwritten by the sign
 * so the rest reads as a signed value.
 */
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
			// Odd-length input yields an empty list.
			if (byteContent.Length % length == 0)
			{
				int sampleCount = byteContent.Length / length;
				int lastQRSIndex = 0;
				for (int sampleIndex = 0; sampleIndex < sampleCount; sampleIndex++)
				{
					int offset = sampleIndex * length;
					EcgData ecgData = new EcgData();
					short sample = BitConverter.ToInt16(byteContent, offset);
					int sigQual = sample & 0b0111100000000000;
					sigQual = sigQual >> 11;

					ecgData.SigQual = (short)sigQual;
					if (ecgData.SigQual == 6)
					{
						// Beat codes take the previous sample's quality; the first sample keeps
						// the raw code.
						ecgData.QRS = true;
						lastQRSIndex = sampleIndex;
						if (sampleIndex > 0)
						{
							ecgData.SigQual = ret[sampleIndex - 1].SigQual;
						}
					}
					else if (ecgData.SigQual == 7)
					{
						// Code 7 moves the beat: the last marked sample is cleared and this one
						// marked instead.
						ecgData.QRS = true;
						if (sampleIndex > 0)
						{
							ret[lastQRSIndex].QRS = false;
						}
						lastQRSIndex = sampleIndex;
						if (sampleIndex > 0)
						{
							ecgData.SigQual = ret[sampleIndex - 1].SigQual;
						}
					}
					else if (ecgData.SigQual == 8)
					{
						ecgData.QRS = true;
						if (sampleIndex > 0)
						{
							// Code 8 also marks the midpoint, so a previous beat at 100 and this
							// one at 140 marks 120.
							ret[(sampleIndex + lastQRSIndex) / 2].QRS = true;
						}
						lastQRSIndex = sampleIndex;
						if (sampleIndex > 0)
						{
							ecgData.SigQual = ret[sampleIndex - 1].SigQual;
						}
					}
					else
					{
						ecgData.QRS = false;
						// Code 0 gives 2, code 1 gives 1 and code 4 gives -2.
						ecgData.SigQual = (short)(2 - ecgData.SigQual);
					}
					if (Math.Sign(sample) == -1)
					{
						// Copies the sign into bits 11 to 14, so 0x0805 (code 1) becomes 5.
						sample = (short)(sample | 0b0111100000000000);
					}
					else
					{
						sample = (short)(sample & 0b1000011111111111);
					}

					// Beat samples have already inherited a quality, so they can also be replaced
					// here.
					if (ecgData.SigQual == -2) 
					{
						ecgData.Differential = short.MinValue; // replacement in case of railing / pacemaker spikes
					}
					else
					{
						ecgData.Differential = sample;
					}


					ret.Add(ecgData);
				}
			}
			return ret;
		}
	}
}
