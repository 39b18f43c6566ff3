/*
 * Runs the IMAP and Office365 uploads twice each through Support.Run, then reads the target back
 * to check its folder layout and message order. The IMAP test needs a server named by environment
 * variables and reads it with MailKit. The Office365 run is given a local directory as its server
 * and is checked through the file system. Exit code 1 marks a failed upload, as against 2 for a
 * refused start.
 */
using System;
using System.IO;
using System.Linq;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using Xunit;

namespace IxnoVel.Tests
{
	//Uploads: IMAP into the dovecot that tests/run.sh starts, Office 365 into the stand-in's mailbox folder
	public class UploadTests
	{
		private readonly string dir = Support.Folder();

		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own folder with three
		/// messages in two mbox files.
		/// </summary>
		public UploadTests()
		{
			Support.Mbox(Path.Combine(dir, "Mail", "Work", "Inbox.mbox"), Support.Messages(2));
			Support.Mbox(Path.Combine(dir, "Mail", "Home.mbox"), Support.Messages(1));
		}

		private static string Setting(string name)
		{
			string value = Environment.GetEnvironmentVariable(name);
			// An unset variable fails the test with this message instead of passing null into the
			// run.
			Assert.False(string.IsNullOrEmpty(value), name + " is unset: tests/run.sh starts dovecot and sets it");
			return value;
		}

		[Fact]
		public void Imap_AppendsEachFileToItsFolderUnderTheRoot_ReusingThemOnASecondRun()
		{
			string host = Setting("IXNOVEL_IMAP_HOST");
			string port = Setting("IXNOVEL_IMAP_PORT");
			string user = Setting("IXNOVEL_IMAP_USER");
			string password = Setting("IXNOVEL_IMAP_PASSWORD");
			// A random root keeps repeated runs on the same server apart.
			string root = "Run" + Guid.NewGuid().ToString("N").Substring(0, 8);
			string[] upload = { "IMAP", Path.Combine(dir, "Mail"), "--server", host, "--port", port, "--user", user, "--password", password, "--root", root };

			Assert.Equal(0, Support.Run(upload).code);
			Assert.Equal(0, Support.Run(upload).code);
			// Index 9 holds the password value, and a wrong one must give exit code 1.
			upload[9] = password + "wrong";
			Assert.Equal(1, Support.Run(upload).code);

			using (ImapClient client = new ImapClient())
			{
				// SecureSocketOptions.None connects without TLS.
				client.Connect(host, int.Parse(port), SecureSocketOptions.None);
				client.Authenticate(user, password);
				// Only one top folder and two subfolders exist, so the second run reused the
				// folders. Inbox holds both runs' messages in append order.
				Assert.Equal(new[] { "Mail" }, client.GetFolder(root).GetSubfolders().Select(f => f.Name));
				Assert.Equal(new[] { "Home", "Work" }, client.GetFolder(root + "/Mail").GetSubfolders().Select(f => f.Name).OrderBy(n => n));
				IMailFolder inbox = client.GetFolder(root + "/Mail/Work/Inbox");
				inbox.Open(FolderAccess.ReadOnly);
				Assert.Equal(new[] { "Hello 1", "Hello 2", "Hello 1", "Hello 2" }, Enumerable.Range(0, inbox.Count).Select(i => inbox.GetMessage(i).Subject));
			}
		}

		[Fact]
		public void Office365_AppendsEachFileToItsFolderInTheMailbox_AndNothingWithoutOne()
		{
			string mailbox = Directory.CreateDirectory(Path.Combine(dir, "mailbox")).FullName;
			string missing = Path.Combine(dir, "missing");

			Assert.Equal(0, Support.Run("Office365", Path.Combine(dir, "Mail"), "--server", mailbox, "--user", "u", "--password", "p", "--root", "Imported").code);
			Assert.Equal(0, Support.Run("Office365", Path.Combine(dir, "Mail"), "--server", mailbox, "--user", "u", "--password", "p", "--root", "Imported").code);
			// A server directory that doesn't exist fails the run with code 1 and must not be
			// created.
			Assert.Equal(1, Support.Run("Office365", Path.Combine(dir, "Mail"), "--server", missing, "--user", "u", "--password", "p").code);

			Assert.Equal(new[] { Path.Combine(mailbox, "Imported") }, Directory.GetDirectories(mailbox));
			// Sorting by file name gives the append order for the subject check. Two runs leave
			// four files in Inbox and two in Home.
			string[] inbox = Directory.GetFiles(Path.Combine(mailbox, "Imported", "Mail", "Work", "Inbox"), "*.eml").OrderBy(f => f).ToArray();
			Assert.Equal(new[] { "Hello 1", "Hello 2", "Hello 1", "Hello 2" }, inbox.Select(f => MimeMessage.Load(f).Subject));
			Assert.Equal(2, Directory.GetFiles(Path.Combine(mailbox, "Imported", "Mail", "Home")).Length);
			Assert.False(Directory.Exists(missing));
		}
	}
}
