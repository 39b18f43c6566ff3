/*
 * Writes each conversion message to the console and to ConversionLog.txt, and each error only to
 * ErrorLog.txt, in the IxnoVel temp folder; every line starts with a sortable local timestamp, and
 * one lock serializes appends between threads.
 */
using System;
using System.IO;

namespace IxnoVel
{
	//Conversion and error logs, kept in the temp folder's IxnoVel folder
	public static class Log
	{
		public static readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "IxnoVel")).FullName;
		private static readonly object gate = new object();

		public static void WriteLog(string text)
		{
			Console.WriteLine(text);
			Append("ConversionLog.txt", text);
		}

		public static void WriteErrorLog(string text)
		{
			Append("ErrorLog.txt", text);
		}

		private static void Append(string name, string text)
		{
			lock (gate)
			{
				File.AppendAllText(Path.Combine(folder, name), DateTime.Now.ToString("s") + " " + text + Environment.NewLine);
			}
		}
	}
}
