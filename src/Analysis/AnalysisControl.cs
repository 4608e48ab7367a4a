/*
 * Buffers bytes from AddData in a shared list that a background thread, launched by Start, scans
 * with AJPG.SearchData. The thread removes the consumed bytes and hands each complete frame to FPS
 * as a bitmap. m_DataLock guards the list between writer and thread, and Stop clears the loop flag
 * and aborts the thread.
 */
namespace NORBEFEN.Analysis
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;

	public static class AnalysisControl
	{
		private static object m_DataLock = new object();
		private static List<byte> m_ImageData = new List<byte>();

		private static Thread m_AnalysisThread = null;
		private static bool m_StartThread = false;

		public static void AddData(byte[] data)
		{
			FPS.UpRx(data.Length);
			lock (m_DataLock)
			{
				m_ImageData.AddRange(data);
			}
		}
		public static void Start()
		{
			m_StartThread = true;

			m_AnalysisThread = new Thread(AnalysisThread);
			m_AnalysisThread.IsBackground = true;
			m_AnalysisThread.Start();
		}
		public static void Stop()
		{
			try
			{
				m_StartThread = false;
				if (m_AnalysisThread != null)
				{
					m_AnalysisThread.Abort();
					m_AnalysisThread = null;
				}
			}
			catch { }
		}

		private static void AnalysisThread()
		{
			while (m_StartThread)
			{
				int indexEnd;
				byte[] refData;
				lock (m_DataLock)
				{
					// The whole buffer is copied and rescanned every pass, even when no new bytes
					// arrived.
					indexEnd = AJPG.SearchData(m_ImageData.ToArray(), out refData);
				}
				if (indexEnd > 0)
				{
					lock (m_DataLock)
					{
						// All bytes up to the last end pair go, so when several frames arrive
						// together only the last is shown.
						m_ImageData.RemoveRange(0, indexEnd);
					}
					// An end marker with no start before it, as when the stream is joined
					// mid-frame, yields no frame to show.
					if (refData.Length > 0)
					{
						FPS.UpImage(Util.ByteToBitmap(refData), refData.Length);
						FPS.UpAdd();
					}
				}
			}
		}

	}
}
