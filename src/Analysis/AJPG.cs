/*
 * Finds the latest span from a 255,216 byte pair through a 255,217 pair, copies it into refData,
 * and returns the index just past the last end pair, or -1.
 */
namespace NORBEFEN.Analysis
{
	using System;

	public static class AJPG
	{

		public static int SearchData(byte[] Data, out byte[] refData)
		{
			int indexStart = -1;
			int indexEnd = -1;
			refData = new byte[0];
			for (int i = 0; i < Data.Length; i++)
			{
				if (Data[i] == 255 && Data.Length > i + 1)
				{
					if (Data[i + 1] == 216)
					{
						indexStart = i;
					}
					else if (Data[i + 1] == 217)
					{
						// A start at 0 and end pair at 10 give indexEnd 12, so 12 bytes are
						// copied.
						indexEnd = i + 2;
					}
					if (indexStart != -1 && indexEnd != -1 && indexStart < indexEnd)
					{
						int count = indexEnd - indexStart;
						refData = new byte[count];
						System.Buffer.BlockCopy(Data, indexStart, refData, 0, count);
					}
				}
			}
			return indexEnd;
		}
	}
}
