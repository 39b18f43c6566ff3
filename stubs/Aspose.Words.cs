// Stands in for Aspose.Words, which is not served here (a paid licence): a Document that takes the HTML
// page it is loaded from and hands the conversion on to LibreOffice Writer (soffice, headless, with a
// private profile). A conversion that fails throws.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Aspose.Words
{
	public enum SaveFormat
	{
		Pdf,
		Text,
		Doc
	}

	public class LoadOptions
	{
		public Encoding Encoding { get; set; }
	}

	public class Document
	{
		private static readonly string profile = Path.Combine(Path.GetTempPath(), "IxnoVel-soffice-" + Environment.ProcessId);
		private readonly byte[] html;

		//Reads the page from the stream's start, wherever its position stands
		public Document(Stream stream, LoadOptions loadOptions)
		{
			MemoryStream page = new MemoryStream();
			stream.Position = 0;
			stream.CopyTo(page);
			html = page.ToArray();
		}

		public void Save(string fileName, SaveFormat saveFormat)
		{
			string work = Directory.CreateTempSubdirectory("IxnoVel-").FullName;
			try
			{
				string[] filter = saveFormat == SaveFormat.Pdf ? new[] { "pdf", "pdf" } : saveFormat == SaveFormat.Doc ? new[] { "doc:MS Word 97", "doc" } : new[] { "txt:Text (encoded):UTF8", "txt" };
				File.WriteAllBytes(Path.Combine(work, "page.html"), html);
				ProcessStartInfo start = new ProcessStartInfo("soffice") { WorkingDirectory = work, RedirectStandardOutput = true, RedirectStandardError = true };
				foreach (string arg in new[] { "-env:UserInstallation=" + new Uri(profile).AbsoluteUri, "--headless", "--infilter=HTML (StarWriter)", "--convert-to", filter[0], "--outdir", work, "page.html" })
				{
					start.ArgumentList.Add(arg);
				}
				using (Process soffice = Process.Start(start))
				{
					string output = soffice.StandardOutput.ReadToEnd() + soffice.StandardError.ReadToEnd();
					soffice.WaitForExit();
					string result = Path.Combine(work, "page." + filter[1]);
					if (!File.Exists(result))
					{
						throw new IOException("LibreOffice did not convert the page: " + output);
					}
					File.Move(result, fileName, true);
				}
			}
			finally
			{
				Directory.Delete(work, true);
			}
		}
	}
}
