/*
 * Each test writes mbox files into its folder, runs the program through Support.Run with a format
 * and options, expects exit code 0, and checks the output with ZipArchive, MimeKit,
 * TextFieldParser or the unzip, pdftotext and pdfdetach tools. The constructor builds the shared
 * Inbox.mbox of three messages: message 1 has a Cc, message 2 carries report.pdf, and message 3
 * has an HTML body. The assertions rely on message n having the subject Hello n and the body Body
 * text n.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.VisualBasic.FileIO;
using MimeKit;
using Xunit;

namespace IxnoVel.Tests
{
	//One test a file format, each run from the start on an mbox the test writes
	public class FormatTests
	{
		private const string newsletter = "<html><head><title>Newsletter</title><style>p { color: red; }</style></head><body><div>First line</div><div>Second &amp; more</div><ul><li>one</li><li>two</li></ul></body></html>";
		private readonly string dir = Support.Folder();
		private readonly string mbox;

		public FormatTests()
		{
			mbox = Support.Mbox(Path.Combine(dir, "Inbox.mbox"), Support.Message(1, cc: true), Support.Message(2, attach: true), Support.Message(3, html: "<html><body><p>Html body <b>3</b></p></body></html>"));
		}

		private string Export(string format, params string[] options)
		{
			// The output folder joins the format to the option count, so PDF with
			// --embed-attachments gives PDF1 and PDF alone gives PDF0, and two exports of one
			// format in a test don't collide.
			string output = Path.Combine(dir, format + options.Length);
			Assert.Equal(0, Support.Run(new[] { format, mbox, "--to", output }.Concat(options).ToArray()).code);
			return output;
		}

		[Fact]
		public void Olm_FillsTheTemplateForEachMessage_AsWellFormedXml_AndPacksAZipWithRightCrcs()
		{
			// Message 5's attachment name is rewritten to climb five folders up, and the body
			// mentions that path. The asserts at the end expect the file inside the archive as
			// plain escaped.pdf and nothing written in dir.
			string escaping = Support.Message(5, attach: true).Replace("filename=report.pdf", "filename=\"../../../../../escaped.pdf\"").Replace("Body text 5", "See ../../../../../escaped.pdf");
			// A folder name with a non-ASCII letter, plus a subject and HTML body holding
			// ampersands, test the escaping of the filled template.
			string other = Support.Mbox(Path.Combine(dir, "Entwürfe.mbox"), Support.Message(4, subject: "Fish & chips", html: newsletter), escaping);
			string output = Path.Combine(dir, "olm");
			Assert.Equal(0, Support.Run("OLM", mbox, other, "--to", output).code);

			// One .olm holds all the sources.
			string olm = Directory.GetFiles(output, "*.olm").Single();
			// unzip -tq tests every entry against its stored CRC.
			Support.Tool("unzip", "-tq", olm);
			using (ZipArchive zip = ZipFile.OpenRead(olm))
			{
				// Messages sit under their tag, Inbox, as message_0, message_1 and so on, in mbox
				// order.
				string messages = "Local/com.microsoft.__Messages/Inbox/";
				string first = new StreamReader(zip.GetEntry(messages + "message_0.xml").Open()).ReadToEnd();
				Assert.Contains("<OPFMessageCopySubject xml:space=\"preserve\">Hello 1</OPFMessageCopySubject>", first);
				Assert.Contains("<OPFMessageCopyFromAddresses xml:space=\"preserve\"><emailAddress xml:space=\"preserve\" OPFContactEmailAddressAddress=\"alice@example.com\"", first);
				Assert.Contains("<OPFMessageCopyCCAddresses xml:space=\"preserve\"><emailAddress xml:space=\"preserve\" OPFContactEmailAddressAddress=\"carol@example.net\"", first);
				// The expected sent time has unpadded parts: month 3, minute 1 and second 5 stay
				// single digits.
				Assert.Contains("<OPFMessageCopySentTime xml:space=\"preserve\">2026-3-3T10:1:5</OPFMessageCopySentTime>", first);
				Assert.Contains("Body text 1", first);
				string second = new StreamReader(zip.GetEntry(messages + "message_1.xml").Open()).ReadToEnd();
				Assert.Contains("OPFAttachmentName=\"report.pdf\" OPFAttachmentURL=\"" + messages + "com.microsoft.__Attachments/report.pdf\"", second);
				Assert.NotNull(zip.GetEntry(messages + "com.microsoft.__Attachments/report.pdf"));
				string third = new StreamReader(zip.GetEntry(messages + "message_2.xml").Open()).ReadToEnd();
				Assert.Contains("<OPFMessageGetHasHTML xml:space=\"preserve\">1</OPFMessageGetHasHTML>", third);
				// Every message entry in every folder must load as XML, so no unescaped & may be
				// left anywhere.
				foreach (ZipArchiveEntry entry in zip.Entries.Where(e => e.Name.StartsWith("message_")))
				{
					XDocument.Load(entry.Open());
				}
				XDocument fish = XDocument.Load(zip.GetEntry("Local/com.microsoft.__Messages/Entwürfe/message_0.xml").Open());
				// Value decodes entities once, so "Fish & chips" shows the subject was stored as
				// &amp;. The body still reads &amp; after that decode, which shows the HTML's own
				// entity was escaped a second time.
				Assert.Equal("Fish & chips", fish.Descendants("OPFMessageCopySubject").Single().Value);
				Assert.Contains("Second &amp; more", fish.Descendants("OPFMessageCopyHTMLBody").Single().Value);
				Assert.NotNull(zip.GetEntry("Local/com.microsoft.__Messages/Entwürfe/com.microsoft.__Attachments/escaped.pdf"));
				Assert.False(File.Exists(Path.Combine(dir, "escaped.pdf")));
			}
		}

		[Fact]
		public void Pst_HoldsAFolderForEachTagPath_InOneStoreOrOneAFile()
		{
			Support.Mbox(Path.Combine(dir, "Mail", "Work", "Inbox.mbox"), Support.Messages(2));
			Support.Mbox(Path.Combine(dir, "Mail", "Work", "Sent.mbox"), Support.Messages(1));
			Support.Mbox(Path.Combine(dir, "Mail", "Old.mbox"), Support.Messages(30));
			string one = Path.Combine(dir, "one");
			string separate = Path.Combine(dir, "separate");

			Assert.Equal(0, Support.Run("PST", Path.Combine(dir, "Mail"), "--to", one).code);
			Assert.Equal(0, Support.Run("PST", Path.Combine(dir, "Mail"), "--to", separate, "--separate-pst").code);

			using (ZipArchive store = ZipFile.OpenRead(Directory.GetFiles(one, "*.pst").Single()))
			{
				string[] names = store.Entries.Select(e => e.FullName).ToArray();
				// Exactly these five folder entries, one for each part of each tag path.
				Assert.Equal(new[] { "Mail/", "Mail/Old/", "Mail/Work/", "Mail/Work/Inbox/", "Mail/Work/Sent/" }, names.Where(n => n.EndsWith("/")).OrderBy(n => n));
				// Old has 30 messages, but only 25 are stored because of the demo cap.
				Assert.Equal(25, names.Count(n => n.StartsWith("Mail/Old/") && n.EndsWith(".eml")));
				Assert.Equal(2, names.Count(n => n.StartsWith("Mail/Work/Inbox/") && n.EndsWith(".eml")));
				// A folder numbers its messages from 1.eml, so Sent's only message is 1.eml.
				Assert.Equal("Hello 1", MimeMessage.Load(store.GetEntry("Mail/Work/Sent/1.eml").Open()).Subject);
			}
			// With --separate-pst, each tag gets its own store at output/tag/name.pst, and its
			// root folder is just the mbox's name.
			using (ZipArchive store = ZipFile.OpenRead(Path.Combine(separate, "Mail", "Work", "Inbox", "Inbox.pst")))
			{
				Assert.Equal(new[] { "Inbox/", "Inbox/1.eml", "Inbox/2.eml" }, store.Entries.Select(e => e.FullName));
			}
		}

		[Fact]
		public void Pdf_ShowsTheMessageUnderTheDemoWatermark_WithItsAttachmentEmbeddedOnRequest()
		{
			string embedded = Export("PDF", "--embed-attachments");
			string beside = Export("PDF");

			// Files are named subject, underscore, date as d-M-yyyy, so Hello 2 becomes Hello
			// 2_3-3-2026.pdf.
			string pdf = Path.Combine(embedded, "Inbox", "Hello 2_3-3-2026.pdf");
			string text = Support.Tool("pdftotext", pdf, "-");
			Assert.Contains("Hello 2", text);
			Assert.Contains("Body text 2", text);
			Assert.Contains("Demo Version", text);
			Assert.Contains("report.pdf", Support.Tool("pdfdetach", "-list", pdf));
			// Once the attachment is embedded, no Attachments folder is made.
			Assert.False(Directory.Exists(Path.Combine(embedded, "Inbox", "Attachments")));
			Assert.DoesNotContain("report.pdf", Support.Tool("pdfdetach", "-list", Path.Combine(beside, "Inbox", "Hello 2_3-3-2026.pdf")));
			// Without embedding, the attachment is saved byte for byte in Inbox/Attachments.
			Assert.Equal(Support.attachment, File.ReadAllBytes(Path.Combine(beside, "Inbox", "Attachments", "report.pdf")));
			Assert.Contains("Demo Version", Support.Tool("pdftotext", Path.Combine(beside, "Inbox", "Hello 3_3-3-2026.pdf"), "-"));
		}

		[Fact]
		public void Txt_HoldsTheHeaderAndBodyText()
		{
			string text = File.ReadAllText(Path.Combine(Export("TXT"), "Inbox", "Hello 1_3-3-2026.txt"));

			Assert.Contains("Subject:", text);
			Assert.Contains("Hello 1", text);
			// Carol comes only from message 1's Cc.
			Assert.Contains("Carol", text);
			Assert.Contains("Body text 1", text);
		}

		[Fact]
		public void Doc_IsAWord97FileWithTheHeaderAndBody()
		{
			byte[] doc = File.ReadAllBytes(Path.Combine(Export("DOC"), "Inbox", "Hello 3_3-3-2026.doc"));

			// These four bytes are the compound file signature that Word 97 .doc files start with.
			Assert.Equal(new byte[] { 0xD0, 0xCF, 0x11, 0xE0 }, doc.Take(4));
			// Latin1 maps each byte to one char, so ASCII text inside the binary can be searched.
			string text = Encoding.Latin1.GetString(doc);
			Assert.Contains("Hello 3", text);
			// The text must read without the <b> tags, so the HTML body was rendered rather than
			// copied.
			Assert.Contains("Html body 3", text);
		}

		[Fact]
		public void Html_WritesAPageAMessage_WithAttachmentsBeside()
		{
			string output = Export("HTML");

			string page = File.ReadAllText(Path.Combine(output, "Inbox", "Hello 2_3-3-2026.html"));
			// Headers form a table, with the address HTML-escaped.
			Assert.Contains("<th align=\"left\">From:</th><td>&quot;Alice Example&quot; &lt;alice@example.com&gt;</td>", page);
			Assert.Contains("<th align=\"left\">Subject:</th><td>Hello 2</td>", page);
			// A plain body goes inside pre with its line breaks kept, while message 3's HTML body
			// below is copied as is.
			Assert.Contains("<pre>Body text 2\nFrom the quoted line</pre>", page);
			Assert.Contains("<p>Html body <b>3</b></p>", File.ReadAllText(Path.Combine(output, "Inbox", "Hello 3_3-3-2026.html")));
			Assert.Equal(Support.attachment, File.ReadAllBytes(Path.Combine(output, "Inbox", "Attachments", "report.pdf")));
		}

		[Fact]
		public void Mht_WritesAWebArchiveAMessage_WithAttachmentsBeside()
		{
			string output = Export("MHT");

			MimeMessage archive = MimeMessage.Load(Path.Combine(output, "Inbox", "Hello 1_3-3-2026.mht"));
			// The archive's body must be multipart/related, with the text/html page as its root.
			MultipartRelated related = Assert.IsType<MultipartRelated>(archive.Body);
			string page = ((TextPart)related.Root).Text;
			Assert.Equal("text/html", related.Root.ContentType.MimeType);
			Assert.Contains("<th align=\"left\">Cc:</th><td>&quot;Carol&quot; &lt;carol@example.net&gt;</td>", page);
			Assert.Contains("Body text 1", page);
			Assert.Equal(Support.attachment, File.ReadAllBytes(Path.Combine(output, "Inbox", "Attachments", "report.pdf")));
		}

		[Fact]
		public void Mbox_KeepsTheMessagesInMboxrdForm_AndThunderbirdNestsThemInSbdFolders()
		{
			Support.Mbox(Path.Combine(dir, "Mail", "Work", "Inbox.mbox"), Support.Messages(2));
			Support.Mbox(Path.Combine(dir, "Mail", "Work", "Work.mbox"), Support.Messages(1));
			// Goes to MBOX0 from the shared Inbox; the run on Mail below writes into that same
			// folder.
			string output = Export("MBOX");
			string thunderbird = Path.Combine(dir, "bird");

			Assert.Equal(0, Support.Run("Thunderbird", Path.Combine(dir, "Mail"), "--to", thunderbird).code);
			Assert.Equal(0, Support.Run("MBOX", Path.Combine(dir, "Mail"), "--to", output).code);

			string written = File.ReadAllText(Path.Combine(output, "Inbox.mbox"));
			// Three From_ lines for three messages.
			Assert.Equal(3, written.Split('\n').Count(l => l.StartsWith("From ")));
			// Messages 1 and 2 each hold a body line starting with "From", and each becomes
			// ">From".
			Assert.Equal(2, written.Split('\n').Count(l => l == ">From the quoted line"));
			// The separator line holds the sender and an asctime date, with a single-digit day
			// padded by a space.
			Assert.StartsWith("From alice@example.com Tue Mar  3 09:01:05 2026\n", written);
			MimeMessage[] again = ReadMbox(Path.Combine(output, "Inbox.mbox"));
			Assert.Equal(new[] { "Hello 1", "Hello 2", "Hello 3" }, again.Select(m => m.Subject));
			// Thunderbird nests every tag part as a .sbd folder below MBOXConverter_bird.sbd: the
			// default --root, then the output folder's name.
			Assert.Equal(2, ReadMbox(Path.Combine(thunderbird, "MBOXConverter_bird.sbd", "Mail.sbd", "Work.sbd", "Inbox.mbox")).Length);
			Assert.Single(ReadMbox(Path.Combine(thunderbird, "MBOXConverter_bird.sbd", "Mail.sbd", "Work.sbd", "Work.mbox")));
			// Plain MBOX keeps the tag path as ordinary folders.
			Assert.Single(ReadMbox(Path.Combine(output, "Mail", "Work", "Work.mbox")));
		}

		[Fact]
		public void Csv_WritesTheHeaderThenARowAMessage_WithAttachmentsBeside()
		{
			string other = Support.Mbox(Path.Combine(dir, "Other.mbox"), Support.Message(4, subject: "Re: \"Budget\" review", html: newsletter));
			Support.Mbox(Path.Combine(dir, "Mail", "Work", "Work.mbox"), Support.Messages(1));
			string output = Path.Combine(dir, "csv");
			Assert.Equal(0, Support.Run("CSV", mbox, other, "--to", output).code);
			Assert.Equal(0, Support.Run("CSV", Path.Combine(dir, "Mail"), "--to", output).code);
			// Splitting on CRLF gives 2 parts, the header and one row, so no line break follows
			// the last row.
			Assert.Equal(2, File.ReadAllText(Path.Combine(output, "Mail", "Work", "Work.csv")).Split("\r\n").Length);

			string[] rows = File.ReadAllText(Path.Combine(output, "Inbox.csv")).Split("\r\n");
			Assert.Equal("\"Date\",\"Subject\",\"Body\",\"From:\",\"To:\",\"CC:\",\"Attachments:\",\"Attachments Path:\"", rows[0]);
			// The header and three rows, again with no final CRLF.
			Assert.Equal(4, rows.Length);
			// Rows end with a comma, and a body keeps its bare \n inside quotes; the To and Cc
			// columns read Bob and Carol.
			Assert.EndsWith("\"Hello 1\",\"Body text 1\nFrom the quoted line\n\",\"alice@example.com\",\"Bob\",\"Carol\",\"\",", rows[1]);
			// The attachment column lists "report.pdf; ", and its path is the Attachments folder
			// at the output root.
			Assert.EndsWith("\"alice@example.com\",\"Bob\",\"\",\"report.pdf; \",\"" + Path.Combine(output, "Attachments") + "\",", rows[2]);
			Assert.Equal(Support.attachment, File.ReadAllBytes(Path.Combine(output, "Attachments", "report.pdf")));
			using (TextFieldParser csv = new TextFieldParser(Path.Combine(output, "Other.csv")) { Delimiters = new[] { "," } })
			{
				// TextFieldParser honours quoted fields, so multi-line bodies still give 8 fields.
				Assert.Equal(8, csv.ReadFields().Length);
				string[] row = csv.ReadFields();
				Assert.Equal(8, row.Length);
				// The double quotes in the subject are removed rather than doubled, so the field
				// parses whole.
				Assert.Equal("Re: Budget review", row[1]);
				// The HTML body becomes text: each div and list item is a line, &amp; is decoded,
				// and the title and style are dropped.
				Assert.Equal("First line\nSecond & more\none\ntwo", row[2].TrimEnd());
			}
		}

		private static MimeMessage[] ReadMbox(string path)
		{
			MimeParser parser = new MimeParser(File.OpenRead(path), MimeFormat.Mbox);
			// Parses messages until the stream ends; the 100 only bounds the loop.
			return Enumerable.Range(0, 100).TakeWhile(_ => !parser.IsEndOfStream).Select(_ => parser.ParseMessage()).ToArray();
		}
	}
}
