// Stands in for Aspose.Email, which is not served here (a paid licence): a small replacement built on
// MimeKit and MailKit, with only the members that Export.cs and the start call.
// Two parts of it are plain stand-ins, not the real thing: the PST store (Aspose.Email.Storage.Pst)
// and the Office 365 mailbox (Aspose.Email.Clients.Exchange); each says so below.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Aspose.Email.Mapi;
using MimeKit;
using MimeKit.Text;
using MimeKit.Utils;

namespace Aspose.Email
{
	//One address: User is the part before '@'
	public class MailAddress
	{
		private readonly MailboxAddress mailbox;

		internal MailAddress(MailboxAddress mailbox)
		{
			this.mailbox = mailbox;
		}

		public string Address
		{
			get { return mailbox.Address; }
		}

		public string User
		{
			get { return mailbox.LocalPart; }
		}

		public override string ToString()
		{
			return mailbox.ToString();
		}
	}

	//The addresses of one header; ToString gives them as written
	public class MailAddressCollection : List<MailAddress>
	{
		internal MailAddressCollection(InternetAddressList list) : base(list.Mailboxes.Select(m => new MailAddress(m)))
		{
		}

		public override string ToString()
		{
			return string.Join(", ", this);
		}
	}

	[Flags]
	public enum HtmlFormatOptions
	{
		None = 0,
		WriteHeader = 1,
		RenderCalendarEvent = 2
	}

	[Flags]
	public enum MhtFormatOptions
	{
		None = 0,
		WriteHeader = 1,
		DisplayAsOutlook = 2
	}

	//How MailMessage.Save writes: DefaultEml the message itself, HtmlSaveOptions a page, MhtSaveOptions a web archive
	public class SaveOptions
	{
		public static SaveOptions DefaultEml
		{
			get { return new SaveOptions(); }
		}

		public bool CheckBodyContentEncoding { get; set; }
	}

	public class HtmlSaveOptions : SaveOptions
	{
		public HtmlFormatOptions HtmlFormatOptions { get; set; }
	}

	public class MhtSaveOptions : SaveOptions
	{
		public MhtFormatOptions MhtFormatOptions { get; set; }
	}

	//A part of the message saved as a file
	public class Attachment
	{
		private readonly MimeEntity entity;

		internal Attachment(MimeEntity entity)
		{
			this.entity = entity;
		}

		public string Name
		{
			get { return MailMessage.NameOf(entity); }
		}

		public System.Net.Mime.ContentType ContentType
		{
			get { return new System.Net.Mime.ContentType(entity.ContentType.MimeType); }
		}

		public void Save(string path)
		{
			MailMessage.SaveEntity(entity, path);
		}
	}

	//One parsed message
	public class MailMessage
	{
		internal readonly MimeMessage mime;

		internal MailMessage(MimeMessage mime)
		{
			this.mime = mime;
		}

		public string Subject
		{
			get { return mime.Subject; }
		}

		public MailAddressCollection From
		{
			get { return new MailAddressCollection(mime.From); }
		}

		public MailAddressCollection To
		{
			get { return new MailAddressCollection(mime.To); }
		}

		public MailAddressCollection CC
		{
			get { return new MailAddressCollection(mime.Cc); }
		}

		public DateTime Date
		{
			get { return mime.Date.DateTime; }
		}

		public Encoding BodyEncoding { get; set; }

		public List<Attachment> Attachments
		{
			get { return mime.Attachments.Select(a => new Attachment(a)).ToList(); }
		}

		public void Save(string path, SaveOptions options)
		{
			if (options is HtmlSaveOptions html)
			{
				File.WriteAllText(path, Page(html.HtmlFormatOptions.HasFlag(HtmlFormatOptions.WriteHeader)), Encoding.UTF8);
			}
			else if (options is MhtSaveOptions mht)
			{
				MimeMessage archive = new MimeMessage();
				archive.From.AddRange(mime.From);
				archive.To.AddRange(mime.To);
				archive.Cc.AddRange(mime.Cc);
				archive.Subject = mime.Subject ?? string.Empty;
				archive.Date = mime.Date;
				MultipartRelated related = new MultipartRelated();
				related.Root = new TextPart(TextFormat.Html) { Text = Page(mht.MhtFormatOptions.HasFlag(MhtFormatOptions.WriteHeader)) };
				foreach (MimePart part in mime.BodyParts.OfType<MimePart>().Where(p => p.ContentId != null))
				{
					related.Add(part);
				}
				archive.Body = related;
				archive.WriteTo(path);
			}
			else
			{
				mime.WriteTo(path);
			}
		}

		//The message as an HTML page: the header block, then the HTML body, or the text body escaped
		private string Page(bool header)
		{
			StringBuilder page = new StringBuilder("<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"></head><body>");
			// WriteHeader is the only flag this stub reads. DisplayAsOutlook and
			// RenderCalendarEvent change nothing in the page built here. In Aspose.Email, they
			// change how the header block is laid out and whether calendar items are rendered.
			if (header)
			{
				page.Append("<table>");
				string[,] rows = { { "From", From.ToString() }, { "Sent", DateUtils.FormatDate(mime.Date) }, { "To", To.ToString() }, { "Cc", CC.ToString() }, { "Subject", Subject } };
				for (int i = 0; i < rows.GetLength(0); i++)
				{
					page.Append("<tr><th align=\"left\">" + rows[i, 0] + ":</th><td>" + WebUtility.HtmlEncode(rows[i, 1]) + "</td></tr>");
				}
				page.Append("</table><hr>");
			}
			if (mime.HtmlBody != null)
			{
				Match body = Regex.Match(mime.HtmlBody, "<body[^>]*>(.*)</body>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
				page.Append(body.Success ? body.Groups[1].Value : mime.HtmlBody);
			}
			else
			{
				page.Append(TextAsHtml(mime.TextBody));
			}
			return page.Append("</body></html>").ToString();
		}

		internal static string TextAsHtml(string text)
		{
			return "<pre>" + WebUtility.HtmlEncode(text ?? string.Empty) + "</pre>";
		}

		private static readonly HtmlTagId[] hiddenTags = { HtmlTagId.Head, HtmlTagId.Title, HtmlTagId.Style, HtmlTagId.Script };
		private static readonly HtmlTagId[] blockTags = { HtmlTagId.P, HtmlTagId.Div, HtmlTagId.H1, HtmlTagId.H2, HtmlTagId.H3, HtmlTagId.H4, HtmlTagId.H5, HtmlTagId.H6, HtmlTagId.LI, HtmlTagId.TR };

		//The text of an HTML body: its data outside head, title, style and script, a line break for each <br> and block end
		internal static string HtmlAsText(string html)
		{
			StringBuilder text = new StringBuilder();
			HtmlTokenizer tokenizer = new HtmlTokenizer(new StringReader(html));
			int hidden = 0;
			while (tokenizer.ReadNextToken(out HtmlToken token))
			{
				if (token.Kind == HtmlTokenKind.Data && hidden == 0)
				{
					text.Append(((HtmlDataToken)token).Data);
				}
				else if (token is HtmlTagToken tag && hiddenTags.Contains(tag.Id) && !tag.IsEmptyElement)
				{
					hidden = Math.Max(0, hidden + (tag.IsEndTag ? -1 : 1));
				}
				else if (token is HtmlTagToken block && (block.Id == HtmlTagId.Br || (block.IsEndTag && blockTags.Contains(block.Id))))
				{
					text.Append('\n');
				}
			}
			return text.ToString();
		}

		internal static string NameOf(MimeEntity entity)
		{
			return entity.ContentDisposition?.FileName ?? entity.ContentType.Name;
		}

		//Writes a part's decoded content, or an attached message as it is
		internal static void SaveEntity(MimeEntity entity, string path)
		{
			using (FileStream file = File.Create(path))
			{
				if (entity is MessagePart attached)
				{
					attached.Message.WriteTo(file);
				}
				else
				{
					((MimePart)entity).Content?.DecodeTo(file);
				}
			}
		}
	}
}

namespace Aspose.Email.Mime
{
}

namespace Aspose.Email.Mapi
{
	public enum BodyContentType
	{
		PlainText,
		Html
	}

	public class MapiConversionOptions
	{
		public static MapiConversionOptions UnicodeFormat
		{
			get { return new MapiConversionOptions(); }
		}
	}

	//Property tags of MAPI (MS-OXPROPS): the attachment's Content-Id, as 8-bit and as Unicode string
	public static class MapiPropertyTag
	{
		public const long PR_ATTACH_CONTENT_ID = 0x3712001E;
		public const long PR_ATTACH_CONTENT_ID_W = 0x3712001F;
	}

	public class MapiProperty
	{
		private readonly string value;

		internal MapiProperty(string value)
		{
			this.value = value;
		}

		public string GetString()
		{
			return value;
		}
	}

	public class MapiPropertyCollection : Dictionary<long, MapiProperty>
	{
	}

	//An attached or inline part of a MapiMessage
	public class MapiAttachment
	{
		private readonly MimeEntity entity;

		internal MapiAttachment(MimeEntity entity)
		{
			this.entity = entity;
			LongFileName = FileName = MailMessage.NameOf(entity);
			DisplayName = FileName ?? entity.ContentId ?? string.Empty;
			Extension = Path.GetExtension(FileName);
			MimeTag = entity.ContentType.MimeType;
			if (entity.ContentId != null)
			{
				Properties[MapiPropertyTag.PR_ATTACH_CONTENT_ID_W] = new MapiProperty(entity.ContentId);
			}
		}

		public string LongFileName { get; }
		public string DisplayName { get; }
		public string FileName { get; }
		public string Extension { get; }
		public string MimeTag { get; }
		public MapiPropertyCollection Properties { get; } = new MapiPropertyCollection();

		public void Save(string path)
		{
			MailMessage.SaveEntity(entity, path);
		}
	}

	public class MapiAttachmentCollection : List<MapiAttachment>
	{
		internal MapiAttachmentCollection(IEnumerable<MapiAttachment> attachments) : base(attachments)
		{
		}
	}

	//The message as Outlook's MAPI properties: bodies, sender, recipients shown, attachments inline ones included
	public class MapiMessage
	{
		internal readonly MimeMessage mime;

		private MapiMessage(MimeMessage mime)
		{
			this.mime = mime;
		}

		public static MapiMessage FromMailMessage(MailMessage message)
		{
			return new MapiMessage(message.mime);
		}

		/// <summary>
		/// The conversion options are ignored in this stub, so UnicodeFormat changes nothing here.
		/// In Aspose.Email, they choose the format of the MAPI message that the conversion builds.
		/// </summary>
		public static MapiMessage FromMailMessage(MailMessage message, MapiConversionOptions options)
		{
			return FromMailMessage(message);
		}

		public string Subject
		{
			get { return mime.Subject; }
		}

		public string Body
		{
			get { return mime.TextBody ?? MailMessage.HtmlAsText(mime.HtmlBody ?? string.Empty); }
		}

		public string BodyHtml
		{
			get { return mime.HtmlBody ?? MailMessage.TextAsHtml(mime.TextBody); }
		}

		public BodyContentType BodyType
		{
			get { return mime.HtmlBody != null ? BodyContentType.Html : BodyContentType.PlainText; }
		}

		public DateTime DeliveryTime
		{
			get { return mime.Date.DateTime; }
		}

		public string SenderEmailAddress
		{
			get { return mime.From.Mailboxes.FirstOrDefault()?.Address; }
		}

		public string SenderSmtpAddress
		{
			get { return SenderEmailAddress; }
		}

		public string DisplayTo
		{
			get { return Display(mime.To); }
		}

		public string DisplayCc
		{
			get { return Display(mime.Cc); }
		}

		public MapiAttachmentCollection Attachments
		{
			get { return new MapiAttachmentCollection(mime.BodyParts.Where(p => p.IsAttachment || (p is MimePart && !(p is TextPart))).Select(p => new MapiAttachment(p))); }
		}

		private static string Display(InternetAddressList list)
		{
			return string.Join("; ", list.Mailboxes.Select(m => string.IsNullOrEmpty(m.Name) ? m.Address : m.Name));
		}
	}
}

namespace Aspose.Email.Storage.Mbox
{
	//Reads an mbox file message by message: a "From " line at the start or after an empty line begins one,
	//and a quoted ">From " line in it loses one '>'
	public class MboxrdStorageReader
	{
		private readonly Stream stream;
		private byte[] pending;
		private bool afterEmpty = true;
		private int lastLength;
		private readonly MemoryStream lineBuffer = new MemoryStream();

		/// <summary>
		/// leaveOpen is ignored in this stub, and this reader has no Dispose, so it never closes
		/// the stream it wraps. The Aspose.Email reader is disposable, and leaveOpen decides
		/// whether disposing it also closes the stream.
		/// </summary>
		public MboxrdStorageReader(Stream stream, bool leaveOpen)
		{
			this.stream = new BufferedStream(stream);
		}

		public MailMessage ReadNextMessage()
		{
			MemoryStream raw = NextMessage();
			return raw == null ? null : new MailMessage(MimeMessage.Load(raw));
		}

		public int GetTotalItemsCount()
		{
			int count = 0;
			while (NextMessage() != null)
			{
				count++;
			}
			return count;
		}

		private MemoryStream NextMessage()
		{
			MemoryStream raw = null;
			byte[] line;
			while ((line = pending ?? ReadLine()) != null)
			{
				pending = null;
				int quotes = MboxStorageWriter.FromQuotes(line, 0, line.Length);
				bool separator = afterEmpty && quotes == 0;
				if (separator && raw != null)
				{
					pending = line;
					break;
				}
				afterEmpty = line.Length == 1 || (line.Length == 2 && line[0] == '\r');
				if (separator)
				{
					raw = new MemoryStream();
				}
				else if (raw != null)
				{
					int skip = quotes > 0 ? 1 : 0;
					raw.Write(line, skip, line.Length - skip);
					lastLength = line.Length;
				}
			}
			if (raw != null)
			{
				//the empty line before the next "From " line parts the messages
				raw.SetLength(afterEmpty ? raw.Length - lastLength : raw.Length);
				raw.Position = 0;
			}
			return raw;
		}

		private byte[] ReadLine()
		{
			lineBuffer.SetLength(0);
			int b;
			while ((b = stream.ReadByte()) != -1)
			{
				lineBuffer.WriteByte((byte)b);
				if (b == '\n')
				{
					break;
				}
			}
			return lineBuffer.Length == 0 ? null : lineBuffer.ToArray();
		}
	}

	//Appends messages in mboxrd form: a "From " line, then the message with every ">*From " line quoted once more
	public class MboxStorageWriter : IDisposable
	{
		private readonly Stream stream;
		private readonly bool leaveOpen;

		protected MboxStorageWriter(Stream stream, bool leaveOpen)
		{
			this.stream = stream;
			this.leaveOpen = leaveOpen;
		}

		public void WriteMessage(MailMessage message)
		{
			DateTime date = (message.mime.Date == DateTimeOffset.MinValue ? DateTimeOffset.Now : message.mime.Date).UtcDateTime;
			string from = "From " + (message.mime.From.Mailboxes.FirstOrDefault()?.Address ?? "MAILER-DAEMON") + " "
				+ date.ToString("ddd MMM ", CultureInfo.InvariantCulture) + date.Day.ToString().PadLeft(2) + date.ToString(" HH:mm:ss yyyy", CultureInfo.InvariantCulture) + "\n";
			MemoryStream raw = new MemoryStream();
			FormatOptions format = FormatOptions.Default.Clone();
			format.NewLineFormat = NewLineFormat.Unix;
			message.mime.WriteTo(format, raw);
			byte[] bytes = raw.ToArray();
			stream.Write(Encoding.ASCII.GetBytes(from));
			int start = 0;
			while (start < bytes.Length)
			{
				int end = Array.IndexOf(bytes, (byte)'\n', start);
				end = end < 0 ? bytes.Length : end + 1;
				if (FromQuotes(bytes, start, end) >= 0)
				{
					stream.WriteByte((byte)'>');
				}
				stream.Write(bytes, start, end - start);
				start = end;
			}
			if (bytes.Length > 0 && bytes[bytes.Length - 1] != '\n')
			{
				stream.WriteByte((byte)'\n');
			}
			stream.WriteByte((byte)'\n');
		}

		//How many '>' stand before "From " at the start of the line, or -1 when it is no such line
		internal static int FromQuotes(byte[] line, int start, int end)
		{
			int at = start;
			while (at < end && line[at] == '>')
			{
				at++;
			}
			return end - at >= 5 && Encoding.ASCII.GetString(line, at, 5) == "From " ? at - start : -1;
		}

		public void Dispose()
		{
			stream.Flush();
			if (!leaveOpen)
			{
				stream.Dispose();
			}
		}
	}

	public class MboxrdStorageWriter : MboxStorageWriter
	{
		public MboxrdStorageWriter(Stream stream, bool leaveOpen) : base(stream, leaveOpen)
		{
		}
	}
}
