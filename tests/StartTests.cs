/*
 * Runs the command-line start in process through Support.Run and checks its exit codes, printed
 * totals and written files. The Ctrl+C test instead starts the built program as a child process so
 * that a real interrupt can reach it. The naming test calls the export's naming methods directly
 * after setting static fields of variables, and those fields stay set for later tests. Every test
 * builds its mbox input under a fresh temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Aspose.Email;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Mbox;
using MimeKit;
using Xunit;

namespace IxnoVel.Tests
{
	//The start, the naming of output files, the demo limit and stopping
	public class StartTests
	{
		[Fact]
		public void Eml_WritesEachMessageUnderItsTagFolders_UpToTheDemoLimit()
		{
			string dir = Support.Folder();
			Support.Mbox(Path.Combine(dir, "Mail", "Work", "Inbox.mbox"), Support.Message(1, cc: true), Support.Message(2, attach: true));
			// Big holds 30 messages, over the demo limit, so only 25 are written. Zero.mbox is
			// empty, and the run must still end with code 0.
			Support.Mbox(Path.Combine(dir, "Mail", "Big.mbox"), Support.Messages(30));
			Support.Mbox(Path.Combine(dir, "Mail", "Zero.mbox"));
			// Message 1 twice gives two equal names. The third message, with a 300-character
			// subject, must leave no file in the Twice folder.
			string twice = Support.Mbox(Path.Combine(dir, "Twice.mbox"), Support.Message(1), Support.Message(1), Support.Message(3, subject: new string('x', 300)));

			// Naming pattern 9 names each file by its message number, so the second Inbox message
			// becomes 2.eml.
			var (code, output) = Support.Run("EML", Path.Combine(dir, "Mail"), "--to", Path.Combine(dir, "out"), "--naming", "9");

			Assert.Equal(0, code);
			Assert.Contains("Total Messages Converted : 25/30", output);
			Assert.Contains("Total Messages Converted : 2/2", output);
			Assert.Equal(25, Directory.GetFiles(Path.Combine(dir, "out", "Mail", "Big"), "*.eml").Length);
			Assert.Equal(0, Support.Run("EML", twice, "--to", Path.Combine(dir, "twice")).code);
			// With no --naming, the name is the subject, an underscore and the Date header's day
			// as 3-3-2026. The clash gets _0, and the ordinal sort fixes the order.
			Assert.Equal(new[] { "Hello 1_3-3-2026.eml", "Hello 1_3-3-2026_0.eml" }, Directory.GetFiles(Path.Combine(dir, "twice", "Twice")).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
			MimeMessage second = MimeMessage.Load(Path.Combine(dir, "out", "Mail", "Work", "Inbox", "2.eml"));
			Assert.Equal("Hello 2", second.Subject);
			Assert.Equal("alice@example.com", second.From.Mailboxes.Single().Address);
			// The mboxrd reader turns the escaped >From line back into From.
			Assert.Contains("\nFrom the quoted line", second.TextBody);
			Assert.Equal(Support.attachment, Decode(second.Attachments.Single()));
		}

		[Fact]
		public void Naming_FollowsTheTenPatterns_AndCutsALongSubjectToThePathLimit()
		{
			MailMessage Read(string subject) => new MboxrdStorageReader(new MemoryStream(System.Text.Encoding.ASCII.GetBytes(Support.Message(1, subject: subject))), false).ReadNextMessage();
			MailMessage message = Read("Re: plan");
			MapiMessage mapi = MapiMessage.FromMailMessage(message);
			string from = "_Alice Example_ _alice@example.com_";
			string[] expected =
			{
				"Re_ plan_3-3-2026", from + "Re_ plan2026-3-3", from + "Re_ plan3-3-2026", "3-3-2026" + from + "Re_ plan",
				"2026-3-3 10_1_5" + from + "Re_ plan", "2026-3-3-101", from + "_2026-3-3-101", "3-3-2026Re_ plan" + from,
				"2026-3-3" + from + "Re_ plan", "7"
			};
			// Pattern 9 returns only the index argument, here 7.
			for (int nameType = 0; nameType <= 9; nameType++)
			{
				// variables.nameType is static and isn't reset, so code that runs later in this
				// process sees the last value set here.
				variables.nameType = nameType;
				Assert.Equal(expected[nameType], Export.GetSavingName(mapi, message, 7, "/tmp"));
			}

			variables.nameType = 2;
			variables.ext = ".eml";
			// The 300-character subject is cut so that the whole path comes to 259 characters.
			// This method writes the address, the subject, a zero-padded date and the index in
			// brackets, unlike pattern 2 of GetSavingName.
			string path = Export.get_email_file_path_using_message(MapiMessage.FromMailMessage(Read(new string('x', 300))), 1, "/tmp/out");
			Assert.Equal(259, path.Length);
			Assert.StartsWith("/tmp/out/alice@example.com-xxx", path);
			Assert.EndsWith("x-03-03-2026[1].eml", path);
		}

		[Fact]
		public void Start_RefusesAnUnknownFormat_AMissingSetting_OrAMissingSource()
		{
			string dir = Support.Folder();
			string mbox = Support.Mbox(Path.Combine(dir, "a.mbox"), Support.Message(1));

			// Code 2 marks a refused start: an unknown format, EML without --to, a missing source,
			// IMAP without --port and --root, and a naming pattern outside 0 to 9.
			Assert.Equal(2, Support.Run("XLS", mbox, "--to", dir).code);
			Assert.Equal(2, Support.Run("EML", mbox).code);
			Assert.Equal(2, Support.Run("EML", Path.Combine(dir, "missing.mbox"), "--to", dir).code);
			Assert.Equal(2, Support.Run("IMAP", mbox, "--server", "localhost", "--user", "u", "--password", "p").code);
			Assert.Equal(2, Support.Run("EML", mbox, "--to", dir, "--naming", "10").code);
		}

		[Fact]
		public async Task CtrlC_StopsARunningExportAfterTheCurrentMessage()
		{
			string dir = Support.Folder();
			string mbox = Support.Mbox(Path.Combine(dir, "Inbox.mbox"), Support.Messages(25));
			string output = Path.Combine(dir, "out");
			// env --default-signal=INT resets SIGINT to its default handling in the child, so the
			// interrupt still reaches it if the test host was started with the signal ignored.
			ProcessStartInfo start = new ProcessStartInfo("env", new[] { "--default-signal=INT", "dotnet", Path.Combine(AppContext.BaseDirectory, "IxnoVel.dll"), "TXT", mbox, "--to", output }) { RedirectStandardOutput = true };
			using (Process export = Process.Start(start))
			{
				// Reading stdout asynchronously from the start keeps the pipe drained, so the
				// child never blocks on a full buffer.
				Task<string> printed = export.StandardOutput.ReadToEndAsync();
				Stopwatch watch = Stopwatch.StartNew();
				// Waiting for the first text file makes the interrupt land mid-export. The
				// two-minute cap keeps a hung child from stalling the test.
				while (!(Directory.Exists(output) && Directory.GetFiles(output, "*.txt", SearchOption.AllDirectories).Length > 0) && watch.Elapsed.TotalMinutes < 2)
				{
					Thread.Sleep(50);
				}
				Process.Start("kill", new[] { "-INT", export.Id.ToString() }).WaitForExit();

				Assert.True(export.WaitForExit(60000));
				Assert.Equal(0, export.ExitCode);
				// At least one file and fewer than all 25 shows the export stopped early, and no
				// totals line may be printed.
				Assert.InRange(Directory.GetFiles(output, "*.txt", SearchOption.AllDirectories).Length, 1, 24);
				Assert.DoesNotContain("Total Messages Converted", await printed);
			}
		}

		/// <summary>
		/// Decodes the part's transfer encoding, base64 here, back to raw bytes. An entity that
		/// isn't a MimePart throws InvalidCastException at the cast.
		/// </summary>
		internal static byte[] Decode(MimeEntity entity)
		{
			MemoryStream content = new MemoryStream();
			((MimePart)entity).Content.DecodeTo(content);
			return content.ToArray();
		}
	}
}
