/*
 * Turns the command line into the shared variables state and runs one export method, picked by the
 * first argument. Each later argument is one of the two bare flags, a --name value pair, or a
 * source path, and sources expand through Pick into selectedFiles. A failed check prints the usage
 * and returns 2, and a failed IMAP or Office365 login returns 1. Otherwise the export runs with
 * Ctrl+C turned into a stop request, and 0 is returned once it comes back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aspose.Email.Clients;
using Aspose.Email.Clients.Exchange;
using Aspose.Email.Clients.Imap;

namespace IxnoVel
{
	//The command-line start, in place of the macOS window
	public static class Program
	{
		private const string usage = "usage:\n"
			+ "  FORMAT SOURCE... --to DIR [--naming 0-9] [--separate-pst] [--embed-attachments]\n"
			+ "    FORMAT: EML OLM PST PDF TXT DOC HTML MHT MBOX Thunderbird CSV\n"
			+ "  IMAP SOURCE... --server HOST --port N --user U --password P [--root NAME]\n"
			+ "  Office365 SOURCE... --server MAILBOX --user U --password P [--root NAME]";

		/// <summary>
		/// Keys match in any case; MBOX and Thunderbird both run savetoMBOX.
		/// </summary>
		private static readonly Dictionary<string, Action> exports = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase)
		{
			{ "EML", Export.save }, { "OLM", Export.savetoOLM }, { "PST", Export.savetopst },
			{ "PDF", Export.savetoPDF }, { "TXT", Export.savetoTXT }, { "DOC", Export.savetoDOC },
			{ "HTML", Export.savetoHTML }, { "MHT", Export.savetoMHT }, { "MBOX", Export.savetoMBOX },
			{ "Thunderbird", Export.savetoMBOX }, { "CSV", Export.savetoCSV },
			{ "Office365", Export.savetoOffice365 }, { "IMAP", Export.savetoImap }
		};

		public static int Main(string[] args)
		{
			Dictionary<string, string> options = new Dictionary<string, string>();
			List<string> sources = new List<string>();
			// Starts at 1 because args[0] is the format. An option at the very end with no value
			// falls to the last branch and becomes a source, which then fails the existence check
			// unless a path of that name exists.
			for (int i = 1; i < args.Length; i++)
			{
				if (args[i] == "--separate-pst" || args[i] == "--embed-attachments")
				{
					options[args[i]] = "";
				}
				else if (args[i].StartsWith("--") && i + 1 < args.Length)
				{
					// The next argument is always taken as the value, even when it starts with --.
					// A repeated option keeps its last value.
					options[args[i]] = args[++i];
				}
				else
				{
					sources.Add(args[i]);
				}
			}
			// Swaps the user's spelling for the dictionary's own key, so "thunderbird" gives
			// "Thunderbird" and the later checks against "IMAP" and "Office365" can be exact. An
			// unknown format gives null.
			string format = args.Length > 0 ? exports.Keys.FirstOrDefault(k => k.Equals(args[0], StringComparison.OrdinalIgnoreCase)) : null;
			bool upload = format == "IMAP" || format == "Office365";
			string[] needed = format == "IMAP" ? new[] { "--server", "--port", "--user", "--password" } : format == "Office365" ? new[] { "--server", "--user", "--password" } : new[] { "--to" };
			int nameType = 0;
			int port = 0;
			// The || tests run left to right and stop at the first true one, so options["--port"]
			// is read only after the needed check has proved it is there. nameType and port stay 0
			// when their TryParse never runs.
			if (format == null || sources.Count == 0 || !sources.All(s => File.Exists(s) || Directory.Exists(s)) || !needed.All(options.ContainsKey)
				|| (options.ContainsKey("--naming") && !(int.TryParse(options["--naming"], out nameType) && nameType >= 0 && nameType <= 9))
				|| (format == "IMAP" && !int.TryParse(options["--port"], out port)))
			{
				Console.Error.WriteLine(usage);
				return 2;
			}

			// The export methods work from this shared state, so each run sets every counter and
			// list here first.
			variables.exportType = format;
			variables.nameType = nameType;
			variables.separatePST = options.ContainsKey("--separate-pst");
			variables.embedAttach = options.ContainsKey("--embed-attachments");
			variables.rootname = options.GetValueOrDefault("--root", "MBOXConverter");
			variables.stopExport = false;
			variables.fileCount = 0;
			variables.fileCountdisp = 0;
			variables.exportStatlist = new List<string>();
			variables.mboxfilesList = new List<string>();
			variables.totExportedCountlist = new List<int>();
			variables.totItemCountlist = new List<int>();
			// Sources keep the order given; a folder's files come in ordinal path order.
			variables.selectedFiles = sources.SelectMany(Pick).ToList();
			if (!upload)
			{
				// The trailing separator is trimmed, so "out/" becomes the full path ending in
				// out.
				variables.destination = Path.GetFullPath(options["--to"]).TrimEnd(Path.DirectorySeparatorChar);
				Directory.CreateDirectory(variables.destination);
			}
			try
			{
				if (format == "IMAP")
				{
					// A connection or login error thrown here ends the run with code 1 before any
					// export starts.
					variables.imapClient = new ImapClient(options["--server"], port, options["--user"], options["--password"], SecurityOptions.Auto);
				}
				else if (format == "Office365")
				{
					variables.ewsClient = EWSClient.GetEWSClient(options["--server"], options["--user"], options["--password"]);
				}
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("Login failed: " + e.Message);
				return 1;
			}

			//messsage.dat, the OLM template, is found beside the program
			Directory.SetCurrentDirectory(AppContext.BaseDirectory);
			// Setting e.Cancel keeps the process alive after Ctrl+C; only the flag is raised, for
			// the export to notice.
			ConsoleCancelEventHandler stop = (sender, e) =>
			{
				e.Cancel = true;
				variables.stopExport = true;
			};
			Console.CancelKeyPress += stop;
			try
			{
				exports[format]();
			}
			finally
			{
				// Removed in finally, so the handler goes away even when the export throws.
				Console.CancelKeyPress -= stop;
			}
			return 0;
		}

		//A picked file is one item; a picked folder gives each file under it, tagged with its folder path
		private static IEnumerable<MboxItem> Pick(string source)
		{
			// Trimming matters for folders: with "Mail/" left as is, GetDirectoryName would return
			// Mail itself rather than its parent.
			string full = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar);
			if (File.Exists(full))
			{
				return new[] { new MboxItem { FullPath = full, Tag = Path.GetFileNameWithoutExtension(full) } };
			}
			string parent = Path.GetDirectoryName(full);
			// Every file is picked, whatever its extension. Example: for source /d/Mail, the
			// parent is /d, and /d/Mail/Work/Inbox.mbox gets the tag Mail/Work/Inbox.
			return Directory.GetFiles(full, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
				.Select(f => new MboxItem { FullPath = f, Tag = Path.Combine(Path.GetRelativePath(parent, Path.GetDirectoryName(f)), Path.GetFileNameWithoutExtension(f)) });
		}
	}
}
