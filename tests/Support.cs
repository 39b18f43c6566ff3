using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

//The export methods share static state: tests run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxnoVel.Tests
{
	//Mbox files written by the tests, runs of the start, and the tools that read its output
	public static class Support
	{
		public static readonly byte[] attachment = Encoding.ASCII.GetBytes("%PDF-1.4 attached report");

		public static string Folder()
		{
			return Directory.CreateTempSubdirectory("ixnovel-test-").FullName;
		}

		//Message number i as an mbox entry, with a Cc, a PDF attachment or the given HTML body on request
		public static string Message(int i, bool cc = false, bool attach = false, string html = null, string subject = null)
		{
			StringBuilder m = new StringBuilder("From alice@example.com Tue Mar  3 09:01:05 2026\n");
			m.Append("From: Alice Example <alice@example.com>\nTo: Bob <bob@example.org>\n");
			m.Append(cc ? "Cc: Carol <carol@example.net>\n" : "");
			m.Append("Subject: " + (subject ?? "Hello " + i) + "\nDate: Tue, 03 Mar 2026 10:01:05 +0100\nMIME-Version: 1.0\n");
			string text = "Body text " + i + "\n>From the quoted line\n";
			if (attach)
			{
				m.Append("Content-Type: multipart/mixed; boundary=b\n\n--b\nContent-Type: text/plain\n\n" + text);
				m.Append("--b\nContent-Type: application/pdf\nContent-Disposition: attachment; filename=report.pdf\nContent-Transfer-Encoding: base64\n\n");
				m.Append(Convert.ToBase64String(attachment) + "\n--b--\n");
			}
			else if (html != null)
			{
				m.Append("Content-Type: text/html\n\n" + html + "\n");
			}
			else
			{
				m.Append("Content-Type: text/plain\n\n" + text);
			}
			return m.Append("\n").ToString();
		}

		public static string Mbox(string path, params string[] messages)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, string.Concat(messages));
			return path;
		}

		public static string[] Messages(int count)
		{
			return Enumerable.Range(1, count).Select(i => Message(i)).ToArray();
		}

		//Runs the start as the command line would, with what it printed
		public static (int code, string output) Run(params string[] args)
		{
			StringWriter output = new StringWriter();
			TextWriter console = Console.Out;
			Console.SetOut(output);
			try
			{
				return (Program.Main(args), output.ToString());
			}
			finally
			{
				Console.SetOut(console);
			}
		}

		//Runs a program of the machine's and gives its output; it must succeed
		public static string Tool(string name, params string[] args)
		{
			ProcessStartInfo start = new ProcessStartInfo(name, args) { RedirectStandardOutput = true };
			using (Process tool = Process.Start(start))
			{
				string output = tool.StandardOutput.ReadToEnd();
				tool.WaitForExit();
				Assert.True(tool.ExitCode == 0, name + " failed: " + output);
				return output;
			}
		}
	}
}
