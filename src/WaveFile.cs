/*
 * Writes recordings as WAV files. GetFileHeader builds the 44-byte RIFF header for a given sample
 * count, and SaveToFile writes that header followed by the raw sample bytes.
 */
using System;
using System.IO;

namespace SKeeperMama
{
	/// <summary>
	/// Recordings as WAV: 8000 Hz, mono, 16-bit little-endian PCM.
	/// </summary>
	public static class WaveFile
	{
		public const int SAMPLE_RATE = 8000;

		public static byte[] GetFileHeader(int nSamples)
		{
			// Each sample is two bytes, so 8000 samples (one second) give 16000 data bytes and a
			// RIFF size of 36 + 16000 = 16036.
			int nDataLen = nSamples * 2;
			using (var ms = new MemoryStream(44))
			using (var bw = new BinaryWriter(ms))
			{
				bw.Write(new[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' });
				bw.Write(36 + nDataLen);
				bw.Write(new[] { (byte)'W', (byte)'A', (byte)'V', (byte)'E', (byte)'f', (byte)'m', (byte)'t', (byte)' ' });
				bw.Write(16);			// fmt chunk size
				bw.Write((short)1);		// PCM
				bw.Write((short)1);		// mono
				bw.Write(SAMPLE_RATE);
				bw.Write(SAMPLE_RATE * 2);	// byte rate
				bw.Write((short)2);		// block align
				bw.Write((short)16);		// bits per sample
				bw.Write(new[] { (byte)'d', (byte)'a', (byte)'t', (byte)'a' });
				bw.Write(nDataLen);
				bw.Flush();
				return ms.ToArray();
			}
		}

		public static void SaveToFile(short[] sBuf, int nLen, string sPath)
		{
			using (var fs = new FileStream(sPath, FileMode.Create))
			{
				fs.Write(GetFileHeader(nLen), 0, 44);
				var bData = new byte[nLen * 2];
				// Copies the in-memory bytes of the first nLen shorts; BlockCopy throws if sBuf
				// holds fewer than nLen samples.
				Buffer.BlockCopy(sBuf, 0, bData, 0, bData.Length);
				fs.Write(bData, 0, bData.Length);
			}
		}
	}
}
