namespace IxnoVel
{
	//The CRC-32 of ZIP entries, as CreateOLMFile writes them
	public static class Crc32
	{
		public static uint CountCrc(byte[] data)
		{
			return System.IO.Hashing.Crc32.HashToUInt32(data);
		}
	}
}
