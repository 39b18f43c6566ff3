/*
 * Converts the mbox files listed in variables.selectedFiles into other formats or mail accounts:
 * one file per message (EML, HTML, MHT, PDF, TXT, DOC), PST, mbox, CSV, an XML folder tree packed
 * into an .olm archive, or uploads through the Exchange and IMAP clients held in variables. Each
 * save method walks the selected files in turn. For each file it mirrors the file's Tag folder
 * path under the destination, reads messages one by one with MboxrdStorageReader and writes each
 * one out, while countingmbox runs on a second thread to find the file's total message count.
 * Progress goes through four shared lists in variables, all indexed by fileCount, which is
 * advanced after each finished file; stopExport is polled between steps and ends the whole run.
 * Naming goes through GetSavingName, the archive path through CreateXMLFile and then
 * CreateOLMFile, CSV rows through GetCSVStringFromEmail, and the PDF watermark through
 * WaterMarkPdf.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using AppKit;
using Foundation;
using System.Threading;

using Aspose.Email;
using Aspose.Email.Mapi;
using Aspose.Email.Clients.Exchange;
using Aspose.Email.Clients.Imap;
using Aspose.Email.Storage.Pst;
using Aspose.Email.Mime;
using Aspose.Email.Storage.Mbox;
using Aspose.Email.Clients;

using System.Text;
using Microsoft.Identity.Client;

using iText.Layout.Element;
using iText.Layout;
using iText.Layout.Properties;
using iText.Kernel.Pdf.Canvas;
using iText.Kernel.Font;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Filespec;
using iText.IO.Font;
using iText.IO.Font.Constants;
using iText.Kernel.Pdf.Extgstate;

namespace IxnoVel
{
	/// <summary>
	/// Has only static members. The export methods keep their working state in the static fields
	/// below and in the shared variables class, so a second export started while one is running
	/// would read and overwrite the same fields.
	/// </summary>
	internal class Export
	{

		/// <summary>
		/// rootfolder and parentfolder carry the PST folder walk in savetopst. rootfolder is the
		/// top-level folder for the first Tag segment, and parentfolder is the deepest folder
		/// reached so far; that deepest folder becomes the target for the file's messages.
		/// </summary>
		public static FolderInfo rootfolder = new FolderInfo();
		public static FolderInfo roottemp = new FolderInfo();
		public static FolderInfo parentfolder = new FolderInfo();

		/// <summary>
		/// These three URIs carry the folder walk in savetoOffice365. rootUri is the mailbox root,
		/// exInfoUri is the folder named variables.rootname under it, and parentUri is the deepest
		/// folder reached for the current file, which is where messages are appended. They are
		/// static, so parentUri keeps its last value between files.
		/// </summary>
		public static string rootUri = null;
		public static string exInfoUri = null;
		public static string parentUri = null;
		/// <summary>
		/// Set only when savetoOffice365 has to create a folder; only their Uri is read afterwards.
		/// </summary>
		public static ExchangeFolderInfo root = null;
		public static ExchangeFolderInfo parent = null;
		public static ExchangeMailboxInfo mailboxInfo;

		/// <summary>
		/// The full IMAP folder name that the current file's messages are appended to. savetoImap
		/// rebuilds it from variables.rootname at the start of each file and extends it by one
		/// level per Tag segment.
		/// </summary>
		public static string imapParent = null;

		//Mbox export
		public static void save()
		{
			// ext is shared state: GetSavingName reads it in its name-collision check, so it must
			// be set before the first message is named. Example: exportType EML gives .eml. Only
			// the extension follows exportType; the content is always written with the EML save
			// options below.
			variables.ext = "." + variables.exportType.ToLower();
			// Each selected entry gives FullPath, the mbox file to read, and Tag, a relative
			// folder path that is mirrored under variables.destination.
			foreach (var h in variables.selectedFiles)
			{
				// A stop request ends the whole run, not just this file; the remaining files are
				// never opened.
				if (variables.stopExport == true)
				{
					break;
				}
				Log.WriteLog("\n");
				Log.WriteLog("Path : " + h.FullPath);
				string destpath = null;
				destpath = variables.destination;
				// emailCount restarts at 0 for each file. It numbers the messages for
				// GetSavingName and is checked against the 25-message limit.
				variables.exportStatus = "In Progress";
				variables.emailCount = 0;

				variables.mboxfile = h.FullPath;
				// The Tag is split on the platform separator, and each segment is appended and
				// created in turn. Example: destination /out and Tag Mail/Inbox create /out/Mail
				// and then /out/Mail/Inbox, and the messages land in the last one.
				string[] track = h.Tag.Split(Path.DirectorySeparatorChar);
				foreach (var folder in track)
				{
					destpath = Path.Combine(destpath, folder);
					if (!Directory.Exists(destpath))
					{
						Directory.CreateDirectory(destpath);
					}
				}

				Aspose.Email.MailMessage message = null;

				if (variables.stopExport == true)
				{
					break;
				}
				// Opens this file's slot at index fileCount in all four progress lists.
				// List.Insert shifts rather than replaces, so each later Insert at the same index
				// pushes older values one place to the right, and element fileCount holds the
				// newest value.
				variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);
				variables.totExportedCountlist.Insert(variables.fileCount, 0);
				// mboxfilesList must get this path before the counting thread starts, because
				// countingmbox reads mboxfilesList[fileCount] to learn which file to count.
				variables.mboxfilesList.Insert(variables.fileCount, h.FullPath);
				variables.totItemCountlist.Insert(variables.fileCount, 0);

				variables.fileCountdisp += 1;

				Aspose.Email.Storage.Mbox.MboxrdStorageReader reader;
				// The reader gets its own read-only FileStream. The counting thread opens a second
				// stream on the same file, so the file is read by two readers in parallel.
				reader = new Aspose.Email.Storage.Mbox.MboxrdStorageReader(new FileStream(h.FullPath, FileMode.Open, FileAccess.Read), false);

				Thread th;
				// countingmbox fills totItemCountlist[fileCount] with the file's total while this
				// thread exports. The thread is joined before that total is logged.
				th = new Thread(countingmbox);
				th.Start();

				string savingname;
				savingname = null;
				try
				{
					// If the first read fails, the file is skipped once the counting thread has
					// finished. An empty mbox also lands here, because a null message makes the
					// BodyEncoding assignment throw. fileCount is not advanced on this path, so
					// the next file's progress entries go in at the same index.
					message = reader.ReadNextMessage();
					message.BodyEncoding = Encoding.UTF8;
				}
				catch
				{
					th.Join();
					continue;
				}

				while (message != null)
				{
					// When productType is "1", each file stops at 25 messages. Here emailCount is
					// incremented before the conversion attempt, so the 25 also include messages
					// whose save failed.
					if ((variables.stopExport == true) || (variables.productType == "1" && variables.emailCount >= 25))
					{
						break;
					}
					try
					{
						// Incremented before naming, so the first message is number 1. With
						// nameType 9 the first file is named 1 plus ext.
						variables.emailCount += 1;
						MapiMessage mapimsg;

						// The MAPI form is built only so that GetSavingName can read the
						// DeliveryTime; the file itself is written from the MailMessage.
						mapimsg = MapiMessage.FromMailMessage(message);
						savingname = GetSavingName(mapimsg, message, variables.emailCount, destpath);
						string folderpath = destpath + Path.DirectorySeparatorChar + savingname + variables.ext;
						message.Save(folderpath, SaveOptions.DefaultEml);
					}
					catch
					{
						// On a failed conversion the next message is read before continuing. If
						// that read yields null, the null-conditional assignment is skipped and
						// the while test ends the file.
						message = reader.ReadNextMessage();
						message?.BodyEncoding = Encoding.UTF8;
						continue;
					}
					try
					{
						// At the end of the mbox the reader yields null, the BodyEncoding
						// assignment throws, and continue returns to the while test, which sees
						// null and ends the loop.
						message = reader.ReadNextMessage();
						message.BodyEncoding = Encoding.UTF8;
					}
					catch
					{
						continue;
					}

					if (variables.stopExport == true)
					{
						break;
					}
					// Pushes the running count and status into this file's slot after each
					// exported message.
					variables.totExportedCountlist.Insert(variables.fileCount, variables.emailCount);
					variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);
				}
				if (variables.stopExport == true)
				{
					break;
				}
				// Reached only when the loop ended without a stop request; a stop leaves this file
				// marked In Progress with fileCount unchanged.
				variables.exportStatus = "Completed";
				variables.totExportedCountlist.Insert(variables.fileCount, variables.emailCount);
				variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);

				// Join before reading totItemCountlist[fileCount], which the counting thread
				// writes; without the join the log could still show the 0 placeholder.
				th.Join();
				Log.WriteLog("Total Messages Converted : " + variables.emailCount.ToString() + "/" + variables.totItemCountlist[variables.fileCount].ToString());
				// Advancing fileCount sends later Inserts to the next slot, which gives each
				// processed file its own index in the progress lists.
				variables.fileCount += 1;

			}
			Log.WriteLog("\n");
			Log.WriteLog("Destination Path : " + variables.destination);
			// Cleared once the loop over files ends, whether it finished or was stopped.
			variables.exportStatus = "";
		}

		//Get Saving Name
		public static string GetSavingName(MapiMessage mapiMessage, MailMessage mailMessages, int iFileNo, string destPath)
		{
			// Builds a name without extension from the subject, sender and delivery date, laid out
			// as variables.nameType selects. It then appends _0, _1, and so on until no file with
			// that name plus variables.ext exists in destPath. Each part is gathered in its own
			// try, so a missing subject or sender leaves that part empty instead of failing the
			// whole name.
			string sFileName = string.Empty;
			string subject = string.Empty;
			string sFrom = string.Empty;
			string sDay = string.Empty;
			string sMonth = string.Empty;
			string sYear = string.Empty;
			string sT_Hour = string.Empty;
			string sT_Min = string.Empty;
			string sT_Sec = string.Empty;
			try
			{
				if (mailMessages.Subject.ToString().Length > 0)
				{
					subject = mailMessages.Subject.ToString();

					subject.Trim();
					// Each of these characters, plus tab and newline, becomes an underscore.
					// Example: the subject A:B/C? gives A_B_C_.
					subject = subject.Replace(':', '_');
					subject = subject.Replace('*', '_');
					subject = subject.Replace('?', '_');
					subject = subject.Replace('>', '_');
					subject = subject.Replace('<', '_');
					subject = subject.Replace('|', '_');
					subject = subject.Replace('"', '_');
					subject = subject.Replace('\\', '_');
					subject = subject.Replace('/', '_');
					subject = subject.Replace('\t', '_');
					subject = subject.Replace('\n', '_');
				}
			}
			catch (Exception e)
			{
				string errstr = string.Format("{0} exception caught", e);
				Log.WriteErrorLog(" " + errstr + " in GetSavingName01 func");
			}
			try
			{
				// The sender is the text form of the From address and gets the same replacements.
				// Any quotes, colons or angle brackets in it become underscores.
				if (mailMessages.From.ToString().Length > 0)
				{
					sFrom = mailMessages.From.ToString();
					sFrom.Trim();

					sFrom = sFrom.Replace(':', '_');
					sFrom = sFrom.Replace('*', '_');
					sFrom = sFrom.Replace('?', '_');
					sFrom = sFrom.Replace('>', '_');
					sFrom = sFrom.Replace('<', '_');
					sFrom = sFrom.Replace('|', '_');
					sFrom = sFrom.Replace('"', '_');
					sFrom = sFrom.Replace('\\', '_');
					sFrom = sFrom.Replace('/', '_');
					sFrom = sFrom.Replace('\t', '_');
					sFrom = sFrom.Replace('\n', '_');
				}
			}
			catch (Exception e)
			{
				string errstr = string.Format("{0} exception caught", e);
				Log.WriteErrorLog(" " + errstr + " in GetSavingName02 func");
			}
			try
			{
				// The date parts come from the MAPI DeliveryTime, and the MailMessage Date is used
				// if reading that throws. The parts are plain integers with no zero padding, so a
				// single-digit day or month is one character.
				sDay = mapiMessage.DeliveryTime.Day.ToString();
				sMonth = mapiMessage.DeliveryTime.Month.ToString();
				sYear = mapiMessage.DeliveryTime.Year.ToString();
				sT_Hour = mapiMessage.DeliveryTime.Hour.ToString();
				sT_Min = mapiMessage.DeliveryTime.Minute.ToString();
				sT_Sec = mapiMessage.DeliveryTime.Second.ToString();
			}
			catch (Exception e)
			{
				string errstr = string.Format("{0} exception caught", e);
				sDay = mailMessages.Date.Day.ToString();
				sMonth = mailMessages.Date.Month.ToString();
				sYear = mailMessages.Date.Year.ToString();
				sT_Hour = mailMessages.Date.Hour.ToString();
				sT_Min = mailMessages.Date.Minute.ToString();
				sT_Sec = mailMessages.Date.Second.ToString();
				Log.WriteErrorLog(" " + errstr + " in GetSavingName03 func");
			}

			// nameType picks the layout, and the comment in each branch gives the order. Sender,
			// subject and date are joined with no separator in most layouts. A nameType outside 0
			// to 9 leaves the name empty, so only the collision suffix and the extension remain.
			if (variables.nameType == 0)
			{
				//subject-date-month-year
				sFileName = subject + "_" + sDay + "-" + sMonth + "-" + sYear;
			}
			else if (variables.nameType == 1)
			{
				//from-subject-year-month-date
				sFileName = sFrom + subject + sYear + "-" + sMonth + "-" + sDay;
			}
			else if (variables.nameType == 2)
			{
				//from-subject-date-month-year
				sFileName = sFrom + subject + sDay + "-" + sMonth + "-" + sYear;
			}
			else if (variables.nameType == 3)
			{
				//date-month-year-from-subject
				sFileName = sDay + "-" + sMonth + "-" + sYear + sFrom + subject;
			}
			else if (variables.nameType == 4)
			{
				//year-month-date-time-from-subject
				sFileName = sYear + "-" + sMonth + "-" + sDay + " " + sT_Hour + "_" + sT_Min + "_" + sT_Sec + sFrom + subject;
			}
			else if (variables.nameType == 5)
			{
				//year-month-date-time
				sFileName = sYear + "-" + sMonth + "-" + sDay + "-" + sT_Hour + sT_Min;
			}
			else if (variables.nameType == 6)
			{
				//from-year-month-date-time
				sFileName = sFrom + "_" + sYear + "-" + sMonth + "-" + sDay + "-" + sT_Hour + sT_Min;
			}
			else if (variables.nameType == 7)
			{
				//month-date-year-subject-from
				sFileName = sMonth + "-" + sDay + "-" + sYear + subject + sFrom;
			}
			else if (variables.nameType == 8)
			{
				//year-month-date-from-subject
				sFileName = sYear + "-" + sMonth + "-" + sDay + sFrom + subject;
			}
			else if (variables.nameType == 9)

			{
				//index number
				sFileName = iFileNo.ToString();
			}
			//a name already taken in the folder gets a number, as the PDF, TXT and attachment names do
			string sTakenName = sFileName;
			// Collision counter. Example: with ext .eml and 7.eml already present, nameType 9 for
			// message 7 yields 7_0; if 7_0.eml also exists, the result is 7_1.
			int iTaken = 0;
			// The test uses variables.ext. For the exports that write HTML first, that extension
			// is .html, so the check runs against the HTML file name rather than the final format.
			while (File.Exists(destPath + Path.DirectorySeparatorChar + sFileName + variables.ext))
			{
				sFileName = sTakenName + "_" + iTaken.ToString();
				iTaken++;
			}
			// Returns the bare name; the caller adds the separator, the folder and the extension.
			return sFileName;

		}
		/// <summary>
		/// Writes each message as an XML file through CreateXMLFile, under
		/// destination/Local/com.microsoft.__Messages followed by the Tag folders. Once all files
		/// are done, it packs the whole destination folder into a single .olm file with
		/// CreateOLMFile.
		/// </summary>
		public static void savetoOLM()
		{
			// ext is set for consistency with the other exports. Here the message files are named
			// message_N.xml directly and GetSavingName is not called.
			variables.ext = "." + variables.exportType.ToLower();
			foreach (var h in variables.selectedFiles)
			{
				if (variables.stopExport == true)
				{
					break;
				}
				Log.WriteLog("\n");
				Log.WriteLog("Path : " + h.FullPath);
				variables.exportStatus = "In Progress";
				variables.emailCount = 0;
				variables.mboxfile = h.FullPath;

				string destpath = null;

				string archfolder = "";
				// All message XML of every file shares this base folder. CreateOLMFile stores
				// entry names relative to destination, so every entry name starts with Local/.
				archfolder = variables.destination + "/Local/com.microsoft.__Messages";
				if (!Directory.Exists(archfolder))
				{
					Directory.CreateDirectory(archfolder);
				}
				destpath = archfolder;
				

				string[] track = h.Tag.Split(Path.DirectorySeparatorChar);
				foreach (var folder in track)
				{
					// Spaces are removed from each folder segment. Example: the Tag My Mail/Inbox
					// becomes MyMail/Inbox on disk, so attachment URLs built from these paths
					// contain no spaces from the Tag.
					destpath = Path.Combine(destpath, folder.Replace(" ", ""));
					if (!Directory.Exists(destpath))
					{
						Directory.CreateDirectory(destpath);
					}
				}
				MailMessage message = null;

				if (variables.stopExport == true)
				{
					break;
				}
				// Same progress-slot setup as in save(): the mbox path must be in mboxfilesList
				// before the counting thread starts.
				variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);
				variables.totExportedCountlist.Insert(variables.fileCount, 0);
				variables.mboxfilesList.Insert(variables.fileCount, h.FullPath);
				variables.totItemCountlist.Insert(variables.fileCount, 0);
				variables.fileCountdisp += 1;
				Aspose.Email.Storage.Mbox.MboxrdStorageReader reader;
				reader = new Aspose.Email.Storage.Mbox.MboxrdStorageReader(new FileStream(h.FullPath, FileMode.Open, FileAccess.Read), false);

				Thread th;
				th = new Thread(countingmbox);
				th.Start();

				try
				{
					message = reader.ReadNextMessage();
					message.BodyEncoding = Encoding.UTF8;
				}
				catch
				{
					th.Join();
					continue;
				}

				while (message != null)
				{
					// Here emailCount rises only after a successful XML write, so the 25-message
					// limit counts written messages.
					if ((variables.stopExport == true) || (variables.productType == "1" && variables.emailCount >= 25))
					{
						break;
					}
					try
					{
						MapiMessage mapimsg;
						
						mapimsg = MapiMessage.FromMailMessage(message);

						// The number is emailCount before the increment, so files are named
						// message_0.xml, message_1.xml and so on, and a message that throws before
						// the increment does not use up a number.
						string savePath = Path.Combine(destpath, "message_" + variables.emailCount.ToString() + ".xml");
						// destpath is passed so that attachments go into a
						// com.microsoft.__Attachments folder beside the XML files of this mbox
						// folder.
						CreateXMLFile(message, mapimsg, savePath, destpath);

						// CreateXMLFile catches its own errors, so a message whose XML could not
						// be built is still counted here.
						variables.emailCount += 1;
					}
					catch
					{
						// Same end-of-file handling as in save(): a null read skips the assignment
						// and ends the loop at the while test.
						message = reader.ReadNextMessage();
						message?.BodyEncoding = Encoding.UTF8;
						continue;
					}
					try
					{
						message = reader.ReadNextMessage();
						message.BodyEncoding = Encoding.UTF8;
					}
					catch
					{
						continue;
					}
					if (variables.stopExport == true)
					{
						break;
					}
					variables.totExportedCountlist.Insert(variables.fileCount, variables.emailCount);
					variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);
				}

				if (variables.stopExport == true)
				{
					break;
				}
				
				// A stopped run breaks before this point and never reaches the archive step with
				// this file marked Completed.
				variables.exportStatus = "Completed";
				variables.totExportedCountlist.Insert(variables.fileCount, variables.emailCount);
				variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);
				th.Join();
				Log.WriteLog("Total Messages Converted : " + variables.emailCount.ToString() + "/" + variables.totItemCountlist[variables.fileCount].ToString());
				variables.fileCount += 1;
				
			}
			Log.WriteLog("\n");
			Log.WriteLog("Destination Path : " + variables.destination);
			variables.exportStatus = "";

			//Create OLM file
			try
			{
				// hh is the 12-hour hour with no am/pm marker, and the minutes end the stamp.
				string dateTime = System.DateTime.Now.ToString("dd-MM-yyyy hh-mm");
				string olmfilename = "Outlook for Mac Archive_" + dateTime + ".olm";
				string olmPath = variables.destination + "/" + olmfilename;
				// The archive is written inside the folder it packs. CreateOLMFile lists the
				// folder before it creates the archive file, so the archive is not among its own
				// entries. Any failure is swallowed, leaving the exported folders without an
				// archive.
				CreateOLMFile(variables.destination, olmPath);
			}
			catch
			{

			}
		}

		/// <summary>
		/// Packs every file and folder under strFolderPath into one file at strOLMPath in three
		/// parts. The first part holds a record plus the raw data for each entry, the second holds
		/// one record per entry that points back to its first-part record, and a closing block
		/// holds counts, sizes and offsets. Multi-byte numbers are written low byte first. A
		/// failure on one entry skips that entry's remaining writes without logging; a failure
		/// outside the loops is logged and leaves a partial file.
		/// </summary>
		public static void CreateOLMFile(string strFolderPath, string strOLMPath)
		{
			// Holds the stream position where each entry's first-part record starts. The second
			// part writes these positions back in the same order, so index n must belong to the
			// nth entry.
			List<long> olmOffsetList = new List<long>();

			try
			{
				// Listed before the archive file is created, which keeps the archive out of its
				// own entry list. AllDirectories returns folders as well as files, each as a full
				// path, in one list used by both passes.
				string[] entries = Directory.GetFileSystemEntries(strFolderPath, "*", SearchOption.AllDirectories);

				// File.Create replaces any existing file at strOLMPath.
				FileStream fs = File.Create(strOLMPath);

				// A fixed 10-byte lead written at the start of every first-part record.
				byte[] OLMHeader = { 0x50, 0x4B, 0x03, 0x04, 0x2D, 0x00, 0x00, 0x08, 0x00, 0x00 };
				foreach (string str in entries)
				{
					try
					{
						FileInfo info = new FileInfo(str);
						string nameOnly = string.Empty;
						// Turns the full path into one relative to strFolderPath by dropping its
						// length plus one separator. Example: strFolderPath /out and entry
						// /out/Local/a.xml give Local/a.xml. This relies on strFolderPath having
						// no trailing separator.
						nameOnly = str.Remove(0, strFolderPath.Length + 1);

						// Compares the whole attribute value, so only entries whose attributes are
						// exactly Directory count as folders. Those get a trailing slash, a zero
						// checksum, zero lengths and no data.
						if (info.Attributes == FileAttributes.Directory)
						{
							nameOnly += "/";
						}

						// Recorded before anything is written for this entry, so it is the offset
						// of the record's first byte.
						long offsetValue = fs.Position;
						olmOffsetList.Add(offsetValue);

						// The first pass writes fields in this fixed order: lead, 4 fixed bytes,
						// checksum, 8 bytes of 0xFF, name length, extra length, name, extra bytes,
						// then two 8-byte size fields.
						fs.Write(OLMHeader, 0, 10);

						try
						{
							byte[] buf = { 0x23, 0x3e, 0xa7, 0x4c };
							fs.Write(buf, 0, 4);
						}
						catch
						{

						}
						int Datalen = 0;

						try
						{
							if (info.Attributes != FileAttributes.Directory)
							{
								byte[] CRCBytes = File.ReadAllBytes(str);
								// CountCrc runs over the whole file, which is read fully into
								// memory, and the 32-bit result is stored low byte first. Example:
								// 0x11223344 is written as 44 33 22 11.
								uint sampleCRC = Crc32.CountCrc(CRCBytes);
								byte[] bytes = new byte[4];
								bytes[3] = (byte)((sampleCRC >> 24) & 0xff);
								bytes[2] = (byte)((sampleCRC >> 16) & 0xff);
								bytes[1] = (byte)((sampleCRC >> 8) & 0xff);
								bytes[0] = (byte)((sampleCRC >> 0) & 0xff);

								fs.Write(bytes, 0, 4);
								// The file length is kept for the size fields below; it stays 0
								// for folders, or when reading the file threw.
								Datalen = CRCBytes.Length;
							}
							else
							{
								// Folders get four zero bytes in place of a checksum.
								byte[] bytes = { 0x00, 0x00, 0x00, 0x00 };
								fs.Write(bytes, 0, 4);
							}
						}
						catch
						{
						}

						byte[] fileheaderbuf = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
						fs.Write(fileheaderbuf, 0, 8);

						// The name length is the UTF-8 byte count rather than the character count,
						// stored in two bytes with the low byte first. Example: a 300-byte name
						// gives 0x2C and then 0x01. The cast to short keeps only the low 16 bits.
						short CharLength = (short)Encoding.UTF8.GetByteCount(nameOnly);

						byte low = (byte)(CharLength);
						fs.WriteByte(low);
						byte high = (byte)(CharLength >> 8);
						fs.WriteByte(high);

						// Two-byte extra-field length for this first-part record; the second part
						// uses a different value because its extra block is larger.
						byte[] Extra = { 0x14, 0x00 };
						fs.Write(Extra, 0, 2);//LocalExtra

						// The name is written as UTF-8, matching the byte count stored just above.
						byte[] nameBytes = System.Text.Encoding.UTF8.GetBytes(nameOnly);
						fs.Write(nameBytes, 0, nameBytes.Length);//file name

						byte[] LocalExtraBytes = { 0x01, 0x00, 0x10, 0x00 };
						fs.Write(LocalExtraBytes, 0, 4);//Local Extra Bytes

						// Datalen low byte first, followed by four zero bytes at the next write,
						// forms one 8-byte size field. The pair is written twice, so both size
						// fields hold the same length.
						byte[] ltotlen = new byte[4];
						ltotlen[3] = (byte)((Datalen >> 24) & 0xff);
						ltotlen[2] = (byte)((Datalen >> 16) & 0xff);
						ltotlen[1] = (byte)((Datalen >> 8) & 0xff);
						ltotlen[0] = (byte)((Datalen >> 0) & 0xff);
						fs.Write(ltotlen, 0, 4);

						byte[] ltotdatalen = new byte[4];
						fs.Write(ltotdatalen, 0, 4);

						fs.Write(ltotlen, 0, 4);
						fs.Write(ltotdatalen, 0, 4);

						if (info.Attributes != FileAttributes.Directory)
						{
							// The file is read again here and copied as-is with no transformation,
							// which is why both size fields hold the same length.
							byte[] data = File.ReadAllBytes(str);
							fs.Write(data, 0, data.Length);
						}
					}
					catch (Exception e)
					{
						// The error is formatted but not logged, so a failed entry leaves no trace
						// in the log, and its partial record stays in the stream.
						string errstr = string.Format("{0} exception caught", e);
					}

				}


				// The position where the second part begins, which is also the total size of the
				// first part; the closing block uses it.
				long lentotalBytes = fs.Position;


				// A fixed 12-byte lead written at the start of every second-part record.
				byte[] COFHeader = { 0x50, 0x4B, 0x01, 0x02, 0x2D, 0x00, 0x0A, 0x00, 0x00, 0x08, 0x00, 0x00 };


				// count2 advances only after a second-part record is fully written. That keeps it
				// aligned with olmOffsetList as long as each entry fails at the same point in both
				// passes.
				int count2 = 0;
				foreach (string str in entries)
				{
					try
					{

						FileInfo info = new FileInfo(str);
						string nameOnly = string.Empty;
						// Rebuilds the same relative name as the first pass, so the two records of
						// one entry carry identical names.
						nameOnly = str.Remove(0, strFolderPath.Length + 1);

						if (info.Attributes == FileAttributes.Directory)
						{
							nameOnly += "/";
						}

						// The second-part record repeats the first-part fields, the checksum and
						// the name, and adds extra fixed bytes, the sizes and the offset of the
						// first-part record.
						fs.Write(COFHeader, 0, 12);

						try
						{
							byte[] buf = { 0x23, 0x3e, 0xa7, 0x4c };
							fs.Write(buf, 0, 4);
						}
						catch (Exception e)
						{
							string errstr = string.Format("{0} exception caught", e);
							Log.WriteErrorLog(" " + errstr + " COF04");
						}

						// The file is read a second time here to compute the checksum again; the
						// value must match the one written in the first pass.
						int Datalen = 0;

						try
						{
							if (info.Attributes != FileAttributes.Directory)
							{
								byte[] CRCBytes = File.ReadAllBytes(str);
								uint sampleCRC = Crc32.CountCrc(CRCBytes);
								byte[] bytes = new byte[4];
								bytes[3] = (byte)((sampleCRC >> 24) & 0xff);
								bytes[2] = (byte)((sampleCRC >> 16) & 0xff);
								bytes[1] = (byte)((sampleCRC >> 8) & 0xff);
								bytes[0] = (byte)((sampleCRC >> 0) & 0xff);

								fs.Write(bytes, 0, 4);
								Datalen = CRCBytes.Length;
							}
							else
							{
								byte[] bytes = { 0x00, 0x00, 0x00, 0x00 };
								fs.Write(bytes, 0, 4);
							}
						}
						catch
						{

						}
						byte[] fileheaderbuf = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
						fs.Write(fileheaderbuf, 0, 8);

						// Same UTF-8 byte count and two-byte low-first layout as in the first
						// pass.
						short CharLength = (short)Encoding.UTF8.GetByteCount(nameOnly);


						byte low = (byte)(CharLength);
						fs.WriteByte(low);
						byte high = (byte)(CharLength >> 8);
						fs.WriteByte(high);

						// Extra-field length for the second-part record, covering the extra bytes
						// and the 8-byte offset written after the sizes.
						byte[] Extra = { 0x1C, 0x00 };
						fs.Write(Extra, 0, 2);//COFExtra

						// Eight zero bytes followed by six fixed bytes fill the gap between the
						// length fields and the name in each second-part record.
						byte[] COFExtra = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
						fs.Write(COFExtra, 0, 8);

						byte[] COFExtraBytes = { 0xED, 0x41, 0xFF, 0xFF, 0xFF, 0xFF };
						fs.Write(COFExtraBytes, 0, 6);

						byte[] nameBytes = System.Text.Encoding.UTF8.GetBytes(nameOnly);
						fs.Write(nameBytes, 0, nameBytes.Length);//filename

						// The fixed lead of the extra block that holds the two sizes and the
						// offset.
						byte[] LocalExtraBytes = { 0x01, 0x00, 0x18, 0x00 };
						fs.Write(LocalExtraBytes, 0, 4);

						byte[] ctotlen = new byte[4];
						ctotlen[3] = (byte)((Datalen >> 24) & 0xff);
						ctotlen[2] = (byte)((Datalen >> 16) & 0xff);
						ctotlen[1] = (byte)((Datalen >> 8) & 0xff);
						ctotlen[0] = (byte)((Datalen >> 0) & 0xff);
						fs.Write(ctotlen, 0, 4);


						// Same 8-byte size fields as in the first pass: the 4-byte length plus 4
						// zero bytes, written twice.
						byte[] ctotdatalen = new byte[4];
						fs.Write(ctotdatalen, 0, 4);


						fs.Write(ctotlen, 0, 4);
						fs.Write(ctotdatalen, 0, 4);

						// The entry's first-part offset, written as 8 bytes low first, ties this
						// record to the entry's data. Example: offset 0x1234 is written as 34 12
						// 00 00 00 00 00 00.
						byte[] container = new byte[8];
						container[7] = (byte)(((ulong)olmOffsetList[count2] >> 56) & 0xFF);
						container[6] = (byte)(((ulong)olmOffsetList[count2] >> 48) & 0xFF);
						container[5] = (byte)(((ulong)olmOffsetList[count2] >> 40) & 0xFF);
						container[4] = (byte)(((ulong)olmOffsetList[count2] >> 32) & 0xFF);
						container[3] = (byte)(((ulong)olmOffsetList[count2] >> 24) & 0xFF);
						container[2] = (byte)(((ulong)olmOffsetList[count2] >> 16) & 0xFF);
						container[1] = (byte)(((ulong)olmOffsetList[count2] >> 8) & 0xFF);
						container[0] = (byte)(((ulong)olmOffsetList[count2] >> 0) & 0xFF);
						fs.Write(container, 0, 8);

						// Advanced only here, so an entry that threw earlier in this pass does not
						// take an offset slot.
						count2++;
					}
					catch
					{ }
				}

				// The end of the second part. lenCOFBytes minus lentotalBytes is its size, and
				// lenCOFBytes is where the closing block begins.
				long lenCOFBytes = fs.Position;


				// A fixed 16-byte lead for the closing block, followed by 8 zero bytes.
				byte[] tslBytes = { 0x50, 0x4B, 0x06, 0x06, 0x2C, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x2D, 0x00, 0x0A, 0x00 };
				try
				{
					fs.Write(tslBytes, 0, tslBytes.Length);
				}
				catch
				{

				}
				byte[] zeroBytes = new byte[8];
				fs.Write(zeroBytes, 0, 8);

				// The entry count is the number of recorded offsets, not the number of listed
				// entries. It is written as 4 bytes plus 4 zero bytes, twice.
				byte[] numOfEntry = new byte[4];
				numOfEntry[3] = (byte)((olmOffsetList.Count >> 24) & 0xff);
				numOfEntry[2] = (byte)((olmOffsetList.Count >> 16) & 0xff);
				numOfEntry[1] = (byte)((olmOffsetList.Count >> 8) & 0xff);
				numOfEntry[0] = (byte)((olmOffsetList.Count >> 0) & 0xff);

				fs.Write(numOfEntry, 0, 4);
				fs.Write(zeroBytes, 0, 4);

				fs.Write(numOfEntry, 0, 4);
				fs.Write(zeroBytes, 0, 4);

				// The size of the second part, as 8 bytes low first. Example: a first part ending
				// at 1000 and a second part ending at 1300 give 300.
				byte[] tlenCOFBytes = new byte[8];
				tlenCOFBytes[7] = (byte)(((ulong)(lenCOFBytes - lentotalBytes) >> 56) & 0xFF);
				tlenCOFBytes[6] = (byte)(((ulong)(lenCOFBytes - lentotalBytes) >> 48) & 0xFF);
				tlenCOFBytes[5] = (byte)(((ulong)(lenCOFBytes - lentotalBytes) >> 40) & 0xFF);
				tlenCOFBytes[4] = (byte)(((ulong)(lenCOFBytes - lentotalBytes) >> 32) & 0xFF);
				tlenCOFBytes[3] = (byte)(((ulong)(lenCOFBytes - lentotalBytes) >> 24) & 0xFF);
				tlenCOFBytes[2] = (byte)(((ulong)(lenCOFBytes - lentotalBytes) >> 16) & 0xFF);
				tlenCOFBytes[1] = (byte)(((ulong)(lenCOFBytes - lentotalBytes) >> 8) & 0xFF);
				tlenCOFBytes[0] = (byte)(((ulong)(lenCOFBytes - lentotalBytes) >> 0) & 0xFF);

				fs.Write(tlenCOFBytes, 0, 8);

				// The offset where the second part starts, which equals the size of the first
				// part.
				byte[] olenCOFBytes = new byte[8];
				olenCOFBytes[7] = (byte)(((ulong)lentotalBytes >> 56) & 0xFF);
				olenCOFBytes[6] = (byte)(((ulong)lentotalBytes >> 48) & 0xFF);
				olenCOFBytes[5] = (byte)(((ulong)lentotalBytes >> 40) & 0xFF);
				olenCOFBytes[4] = (byte)(((ulong)lentotalBytes >> 32) & 0xFF);
				olenCOFBytes[3] = (byte)(((ulong)lentotalBytes >> 24) & 0xFF);
				olenCOFBytes[2] = (byte)(((ulong)lentotalBytes >> 16) & 0xFF);
				olenCOFBytes[1] = (byte)(((ulong)lentotalBytes >> 8) & 0xFF);
				olenCOFBytes[0] = (byte)(((ulong)lentotalBytes >> 0) & 0xFF);

				fs.Write(olenCOFBytes, 0, 8);

				// A second fixed 4-byte marker, followed by 4 zero bytes.
				byte[] headerBuf = { 0x50, 0x4B, 0x06, 0x07 };
				try
				{
					fs.Write(headerBuf, 0, headerBuf.Length);
				}
				catch
				{

				}
				fs.Write(zeroBytes, 0, 4);

				// olenCOFBytes is reused to hold the position where the closing block starts,
				// written after the marker.
				olenCOFBytes[7] = (byte)(((ulong)lenCOFBytes >> 56) & 0xFF);
				olenCOFBytes[6] = (byte)(((ulong)lenCOFBytes >> 48) & 0xFF);
				olenCOFBytes[5] = (byte)(((ulong)lenCOFBytes >> 40) & 0xFF);
				olenCOFBytes[4] = (byte)(((ulong)lenCOFBytes >> 32) & 0xFF);
				olenCOFBytes[3] = (byte)(((ulong)lenCOFBytes >> 24) & 0xFF);
				olenCOFBytes[2] = (byte)(((ulong)lenCOFBytes >> 16) & 0xFF);
				olenCOFBytes[1] = (byte)(((ulong)lenCOFBytes >> 8) & 0xFF);
				olenCOFBytes[0] = (byte)(((ulong)lenCOFBytes >> 0) & 0xFF);

				fs.Write(olenCOFBytes, 0, 8);

				// A single byte of 1 followed by three zero bytes completes this 4-byte field.
				fs.WriteByte(0x01);
				fs.Write(zeroBytes, 0, 3);

				// A third fixed 4-byte marker, followed by the fixed tail bytes.
				byte[] headerFourth =
						{
							0x50, 0x4B, 0x05, 0x06
						};
				try
				{
					fs.Write(headerFourth, 0, headerFourth.Length);
				}
				catch
				{
				}

				// Fixed tail bytes that end the file.
				byte[] endbytes =
						{
							0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF,
							0x00, 0x00
						};
				try
				{
					fs.Write(endbytes, 0, endbytes.Length);
				}
				catch (Exception e)
				{
				}
				// Closing the stream flushes all buffered writes to disk.
				fs.Close();


			}
			catch (Exception e)
			{
				// Only failures outside the per-entry try blocks reach this point, such as listing
				// the folder or creating the archive file.
				string errstr = string.Format("{0} exception caught", e);
				Log.WriteErrorLog(" " + errstr + " COF011");
			}
		}
		/// <summary>
		/// Builds one message's XML by copying the template file messsage.dat and then replacing or
		/// inserting sections by plain string search on element names: attachments, body, CC, From,
		/// To, subject, three date fields and the HTML flag. Each section has its own try, so a
		/// failed section keeps the template's text for it and the later sections still run. The
		/// result is written back over strXMLPath as UTF-8.
		/// </summary>
		public static void CreateXMLFile(MailMessage mailMessage, MapiMessage mapiMessage, string strXMLPath, string strFolderPath)
		{
			try
			{
				// The template path is relative, so it is resolved against the process's current
				// directory, and any existing file at strXMLPath is overwritten. If this copy or
				// the read below fails, the method ends with only a console message.
				File.Copy("messsage.dat", strXMLPath, true);


				byte[] byteString = File.ReadAllBytes(strXMLPath);
				string strXMLText = Encoding.UTF8.GetString(byteString);

				//Modify Attachment List and add at respective location in the file

				try
				{
					string strAttachmentList = string.Empty;

					// One attachment folder is used for every message of an mbox folder; it sits
					// beside the XML files.
					string strAttachmentFolder = strFolderPath + "/com.microsoft.__Attachments";

					// The folder and the list's opening tag are created only if either form of the
					// message has attachments. The closing tag is added under the same condition
					// further down.
					if (mailMessage.Attachments.Count > 0 || mapiMessage.Attachments.Count > 0)
					{

						if (!Directory.Exists(strAttachmentFolder))
						{
							Directory.CreateDirectory(strAttachmentFolder);
						}

						try
						{

							strAttachmentList += "<OPFMessageCopyAttachmentList xml:space=\"preserve\">";
						}
						catch (Exception e)
						{
							string errstr = string.Format("{0} exception caught", e);
							Log.WriteErrorLog(" " + errstr + " CXF001");
						}

					}

					MapiAttachmentCollection mapiAtts = mapiMessage.Attachments;

					for (int mapiAttCount = 0; mapiAttCount < mapiAtts.Count; mapiAttCount++)
					{
						MapiAttachment att = mapiAtts[mapiAttCount];

						// Only MAPI attachments whose display name appears in the HTML body are
						// handled in this loop; the MailMessage loop below saves every attachment.
						if (mapiMessage.BodyHtml.Contains(att.DisplayName))
						{
							try
							{
								//Check if the message is for inline attachment
								string strContentID = string.Empty;
								try
								{
									// The content ID comes from whichever of the two content-ID
									// properties is present, the first one being preferred; it is
									// written out only when it is non-empty.
									if (att.Properties.ContainsKey(MapiPropertyTag.PR_ATTACH_CONTENT_ID) || att.Properties.ContainsKey(MapiPropertyTag.PR_ATTACH_CONTENT_ID_W))
										strContentID = (att.Properties.ContainsKey(MapiPropertyTag.PR_ATTACH_CONTENT_ID)) ? att.Properties[MapiPropertyTag.PR_ATTACH_CONTENT_ID].GetString() : att.Properties[MapiPropertyTag.PR_ATTACH_CONTENT_ID_W].GetString();
								}
								catch (Exception e)
								{
									string errstr = string.Format("{0} exception caught", e);
									Log.WriteErrorLog(" " + errstr + " CXF002");
								}

								string strAttFileName = string.Empty;

								// Name preference: the long file name first, then the display
								// name, then the short file name. If all three are null the name
								// stays empty.
								if (att.LongFileName != null)
								{
									strAttFileName = att.LongFileName;
								}
								else if (att.DisplayName != null)
								{
									strAttFileName = att.DisplayName;
								}
								else if (att.FileName != null)
								{
									strAttFileName = att.FileName;
								}
								// Path.GetFileName keeps only the last part of a name that
								// contains folder separators.
								string strAttPath = strAttachmentFolder + "/" + Path.GetFileName(strAttFileName);

								att.Save(strAttPath);
								// An entry is listed only if the file exists after saving.
								if (File.Exists(strAttPath))
								{
									long lAttSize = new FileInfo(strAttPath).Length;


									string tempString = string.Empty;

									tempString = "<messageAttachment xml:space=\"preserve\" ";

									string strAttExt = string.Empty;
									if (att.Extension != null)
									{
										strAttExt = att.Extension;
									}
									else
									{
										// Without an Extension property, the extension is the text
										// after the last dot of the name, or empty. Example:
										// report.v2.pdf gives pdf.
										int stri = strAttFileName.LastIndexOf(".");
										if (stri != -1)
										{
											strAttExt = strAttFileName.Substring(stri + 1);
										}
									}


									tempString += "OPFAttachmentContentExtension=\"" + strAttExt + "\" ";

									// E4 is exponent notation with four decimals. Example: 1234
									// bytes gives 1.2340E+003.
									string format = "E4";
									string strAttSize = lAttSize.ToString(format);

									tempString += "OPFAttachmentContentFileSize=\"" + strAttSize + "\" ";

									if (strContentID.Length > 0)
									{
										tempString += "OPFAttachmentContentID=\"" + strContentID + "\" ";
									}
									// The MIME tag goes in as the content type, with no check for
									// an empty value.
									tempString += "OPFAttachmentContentType=\"" + att.MimeTag.ToString() + "\" ";

									tempString += "OPFAttachmentName=\"" + strAttFileName + "\" ";

									string strAttURL = string.Empty;
									strAttURL = strAttPath.Remove(0, variables.destination.Length + 1);
									strAttURL = strAttURL.Replace("\\", "/");
									tempString += "OPFAttachmentURL=\"" + strAttURL + "\"></messageAttachment>";

									strAttachmentList += tempString;
								}
							}
							catch (Exception e)
							{
								string errstr = string.Format("{0} exception caught", e);
								Log.WriteErrorLog(" " + errstr + " CXF003");
							}
						}
					}
					// Each MailMessage attachment is saved and listed under its Name, with the
					// content type taken from its MIME media type; no content ID is written for
					// these.
					foreach (Attachment att in mailMessage.Attachments)
					{
						try
						{
							string strAttPath = strAttachmentFolder + "/" + Path.GetFileName(att.Name);

							att.Save(strAttPath);
							if (File.Exists(strAttPath))
							{
								long lAttSize = new FileInfo(strAttPath).Length;


								string tempString = string.Empty;

								tempString = "<messageAttachment xml:space=\"preserve\" ";

								string strAttExt = string.Empty;

								// The extension is taken from the attachment name itself, the text
								// after its last dot.
								int stri = att.Name.LastIndexOf(".");
								if (stri != -1)
								{
									strAttExt = att.Name.Substring(stri + 1);
								}
								tempString += "OPFAttachmentContentExtension=\"" + strAttExt + "\" ";

								string format = "E4";
								string strAttSize = lAttSize.ToString(format);

								tempString += "OPFAttachmentContentFileSize=\"" + strAttSize + "\" ";
								tempString += "OPFAttachmentContentType=\"" + att.ContentType.MediaType.ToString() + "\" ";
								tempString += "OPFAttachmentName=\"" + att.Name + "\" ";

								string strAttURL = string.Empty;
								strAttURL = strAttPath.Remove(0, variables.destination.Length + 1);
								strAttURL = strAttURL.Replace("\\", "/");
								tempString += "OPFAttachmentURL=\"" + strAttURL + "\"></messageAttachment>";

								strAttachmentList += tempString;
							}
						}
						catch (Exception e)
						{
							string errstr = string.Format("{0} exception caught", e);
							Log.WriteErrorLog(" " + errstr + " CXF004");
						}
					}
					// The closed list is inserted just before the first <OPFMessageCopyBody in the
					// text. If that tag is missing, IndexOf returns -1, Insert throws, and the
					// catch drops the whole attachment section.
					if (mailMessage.Attachments.Count > 0 || mapiMessage.Attachments.Count > 0)
					{
						strAttachmentList += "</OPFMessageCopyAttachmentList>";

						string strStartMatch1 = "<OPFMessageCopyBody";
						int iStart1 = strXMLText.IndexOf(strStartMatch1, 0);

						strXMLText = strXMLText.Insert(iStart1, strAttachmentList);

					}
				}
				catch (Exception e)
				{
					string errstr = string.Format("{0} exception caught", e);
					Log.WriteErrorLog(" " + errstr + " CXF005");
				}

				//CLEAN-UP //Remove "<OPFMessageCopyBody xml:space="preserve">..</OPFMessageCopyBody>" or
				//"<OPFMessageCopyHTMLBody xml:space="preserve">..</OPFMessageCopyHTMLBody>" from file
				//Add "<OPFMessageCopyBody xml:space="preserve">..</OPFMessageCopyBody>" or
				//"<OPFMessageCopyHTMLBody xml:space="preserve">..</OPFMessageCopyHTMLBody>" at same position
				try
				{
					string strHTMLVar = string.Empty;
					string strHTMLVarEnd = string.Empty;


					// The HTML body element is used for HTML bodies and the plain one otherwise.
					// The template's element of that name, from its opening tag through its
					// closing tag, is cut out and rebuilt at the same position.
					if ((mapiMessage.BodyType == BodyContentType.Html))
					{
						strHTMLVar = "<OPFMessageCopyHTMLBody";
						strHTMLVarEnd = "</OPFMessageCopyHTMLBody>";
					}
					else
					{
						strHTMLVar = "<OPFMessageCopyBody";
						strHTMLVarEnd = "</OPFMessageCopyBody>";
					}

					// If either tag is missing, the index arithmetic throws and the template's
					// body element is left as it was.
					int iStrPos = strXMLText.IndexOf(strHTMLVar, 0);//find the start position
					int iStrPosEnd = strXMLText.IndexOf(strHTMLVarEnd, iStrPos);
					iStrPosEnd += strHTMLVarEnd.Length;
					strXMLText = strXMLText.Remove(iStrPos, iStrPosEnd - iStrPos);

					string strReadIn = string.Empty;

					string strStoredVal = string.Empty;

					// The body text comes from the same choice as the tag, so an HTML body goes
					// into the HTML element with its markup escaped.
					if (mapiMessage.BodyType != BodyContentType.Html)
					{
						strStoredVal = mapiMessage.Body;
					}
					else
					{
						strStoredVal = mapiMessage.BodyHtml;
					}

					// & is escaped first so that the entities made by the next two replacements
					// are not escaped again. Example: a<b & c gives a&lt;b &amp; c.
					strStoredVal = strStoredVal.Replace("&", "&amp;");
					strStoredVal = strStoredVal.Replace("<", "&lt;");
					strStoredVal = strStoredVal.Replace(">", "&gt;");


					// The rebuilt element carries xml:space="preserve", the same as every other
					// section written here.
					strReadIn = strHTMLVar + " xml:space=\"preserve\">" + strStoredVal + strHTMLVarEnd;

					strXMLText = strXMLText.Insert(iStrPos, strReadIn);
				}
				catch (Exception e)
				{
					string errstr = string.Format("{0} exception caught", e);
					Log.WriteErrorLog(" " + errstr + " CXF006");
				}

				//Modify CC and add at respective location in the file
				try
				{
					string strCCAdd = string.Empty;

					// The CC block is built only when there are CC recipients, and it is inserted
					// just before the To element. With no CC recipients nothing is inserted.
					if (mailMessage.CC.Count > 0)
					{
						strCCAdd = "<OPFMessageCopyCCAddresses xml:space=\"preserve\">";
					}
					for (int ccCust = 0; ccCust < mailMessage.CC.Count; ccCust++)
					{
						// User is used as the display name and Address as the email address of
						// each entry.
						string name = mailMessage.CC[ccCust].User;
						string email = mailMessage.CC[ccCust].Address;

						strCCAdd += "<emailAddress xml:space=\"preserve\" ";

						strCCAdd = strCCAdd + "OPFContactEmailAddressAddress=\"" + email + "\" ";
						strCCAdd = strCCAdd + "OPFContactEmailAddressName=\"" + name + "\" ";
						strCCAdd += "OPFContactEmailAddressType=\"0\"></emailAddress>";
					}
					if (mailMessage.CC.Count > 0)
					{
						strCCAdd += "</OPFMessageCopyCCAddresses>";
					}

					// If the template has no To element, IndexOf returns -1, Insert throws and the
					// CC block is dropped.
					if ((mailMessage.CC.Count > 0) && (strCCAdd.Length > 0))
					{
						string strEnd = "<OPFMessageCopyToAddresses";
						int iEnd = strXMLText.IndexOf(strEnd, 0);//find the start position
						strXMLText = strXMLText.Insert(iEnd, strCCAdd);
					}




				}
				catch (Exception e)
				{
					string errstr = string.Format("{0} exception caught", e);
					Log.WriteErrorLog(" " + errstr + " CXF007");
				}

				//Modify From and add at respective location in the file
				try
				{
					string strTemp1 = "<OPFMessageCopyFromAddresses";
					string strTemp2 = "</OPFMessageCopyFromAddresses>";
					// The template's From element is removed and rebuilt at the same position from
					// every From address. Unlike CC, it is written even when there are no
					// addresses, as an empty element.
					int iTemp1 = strXMLText.IndexOf(strTemp1, 0);//find the start position
					int iTemp2 = strXMLText.IndexOf(strTemp2, iTemp1);
					iTemp2 += strTemp2.Length;
					strXMLText = strXMLText.Remove(iTemp1, iTemp2 - iTemp1);


					string strFromAdd = "<OPFMessageCopyFromAddresses xml:space=\"preserve\">";
					for (int fromCust = 0; fromCust < mailMessage.From.Count; fromCust++)
					{
						string name = mailMessage.From[fromCust].User;
						string email = mailMessage.From[fromCust].Address;

						strFromAdd += "<emailAddress xml:space=\"preserve\" ";

						strFromAdd = strFromAdd + "OPFContactEmailAddressAddress=\"" + email + "\" ";
						strFromAdd = strFromAdd + "OPFContactEmailAddressName=\"" + name + "\" ";
						strFromAdd += "OPFContactEmailAddressType=\"0\"></emailAddress>";
					}
					strFromAdd += "</OPFMessageCopyFromAddresses>";
					strXMLText = strXMLText.Insert(iTemp1, strFromAdd);
				}
				catch (Exception e)
				{
					string errstr = string.Format("{0} exception caught", e);
					Log.WriteErrorLog(" " + errstr + " CXF008");
				}

				//Modify TO and add at respective location in the file
				try
				{

					//CLEAN-UP //Remove "<OPFMessageCopyToAddresses ...">..</OPFMessageCopyToAddresses>"
					string strTemp1 = "<OPFMessageCopyToAddresses";
					// Same remove-and-rebuild as for From, filled from the To list. It runs after
					// the CC insert, which placed the CC block in front of this element.
					string strTemp2 = "</OPFMessageCopyToAddresses>";
					int iTemp1 = strXMLText.IndexOf(strTemp1, 0);//find the start position
					int iTemp2 = strXMLText.IndexOf(strTemp2, iTemp1);
					iTemp2 += strTemp2.Length;
					strXMLText = strXMLText.Remove(iTemp1, iTemp2 - iTemp1);

					string strToAdd = "<OPFMessageCopyToAddresses xml:space=\"preserve\">";
					for (int toCust = 0; toCust < mailMessage.To.Count; toCust++)
					{
						string name = mailMessage.To[toCust].User;
						string email = mailMessage.To[toCust].Address;

						strToAdd += "<emailAddress xml:space=\"preserve\" ";

						strToAdd = strToAdd + "OPFContactEmailAddressAddress=\"" + email + "\" ";
						strToAdd = strToAdd + "OPFContactEmailAddressName=\"" + name + "\" ";
						strToAdd += "OPFContactEmailAddressType=\"0\"></emailAddress>";
					}
					strToAdd += "</OPFMessageCopyToAddresses>";
					strXMLText = strXMLText.Insert(iTemp1, strToAdd);
				}
				catch (Exception e)
				{
					string errstr = string.Format("{0} exception caught", e);
					Log.WriteErrorLog(" " + errstr + " CXF009");
				}

				//Modify SUBJECT and add at respective location in the file
				try
				{
					// The template's subject element is replaced with the message subject.
					string strTemp1 = "<OPFMessageCopySubject";
					string strTemp2 = "</OPFMessageCopySubject>";
					int iTemp1 = strXMLText.IndexOf(strTemp1, 0);//find the start position
					int iTemp2 = strXMLText.IndexOf(strTemp2, iTemp1);
					iTemp2 += strTemp2.Length;
					strXMLText = strXMLText.Remove(iTemp1, iTemp2 - iTemp1);
					string strReadIn = string.Empty;
					// SecurityElement.Escape turns &, <, >, quotes and apostrophes into entity
					// references. A null subject gives a null result, which concatenates as empty
					// text.
					strReadIn = strTemp1 + " xml:space=\"preserve\">" + System.Security.SecurityElement.Escape(mapiMessage.Subject) + strTemp2;

					strXMLText = strXMLText.Insert(iTemp1, strReadIn);
				}
				catch (Exception e)
				{
					string errstr = string.Format("{0} exception caught", e);
					Log.WriteErrorLog(" " + errstr + " CXF010");
				}

				//Modify Mod Date and add at respective location in the file
				try
				{
					string strTemp1 = "<OPFMessageCopyModDate";
					string strTemp2 = "</OPFMessageCopyModDate>";
					int iTemp1 = strXMLText.IndexOf(strTemp1, 0);//find the start position
					int iTemp2 = strXMLText.IndexOf(strTemp2, iTemp1);
					iTemp2 += strTemp2.Length;
					strXMLText = strXMLText.Remove(iTemp1, iTemp2 - iTemp1);
					// Built from DeliveryTime parts with no zero padding. Example: 9 hours, 5
					// minutes and 3 seconds give T9:5:3.
					string strCurDate = mapiMessage.DeliveryTime.Year.ToString() + "-" + mapiMessage.DeliveryTime.Month.ToString() + "-" + mapiMessage.DeliveryTime.Day.ToString() + "T" + mapiMessage.DeliveryTime.Hour.ToString() + ":" + mapiMessage.DeliveryTime.Minute.ToString() + ":" + mapiMessage.DeliveryTime.Second.ToString();
					string strReadIn = string.Empty;
					strReadIn = strTemp1 + " xml:space=\"preserve\">" + strCurDate + strTemp2;

					strXMLText = strXMLText.Insert(iTemp1, strReadIn);
				}
				catch (Exception e)
				{
					string errstr = string.Format("{0} exception caught", e);
					Log.WriteErrorLog(" " + errstr + " CXF011");
				}

				//Modify Received Date and add at respective location in the file
				try
				{
					string strTemp1 = "<OPFMessageCopyReceivedTime";
					string strTemp2 = "</OPFMessageCopyReceivedTime>";
					int iTemp1 = strXMLText.IndexOf(strTemp1, 0);//find the start position
					int iTemp2 = strXMLText.IndexOf(strTemp2, iTemp1);
					iTemp2 += strTemp2.Length;
					strXMLText = strXMLText.Remove(iTemp1, iTemp2 - iTemp1);
					// The received time also takes DeliveryTime, so the mod date, received time
					// and sent time all hold the same value.
					string strCurDate = mapiMessage.DeliveryTime.Year.ToString() + "-" + mapiMessage.DeliveryTime.Month.ToString() + "-" + mapiMessage.DeliveryTime.Day.ToString() + "T" + mapiMessage.DeliveryTime.Hour.ToString() + ":" + mapiMessage.DeliveryTime.Minute.ToString() + ":" + mapiMessage.DeliveryTime.Second.ToString();
					string strReadIn = string.Empty;
					strReadIn = strTemp1 + " xml:space=\"preserve\">" + strCurDate + strTemp2;

					strXMLText = strXMLText.Insert(iTemp1, strReadIn);
				}
				catch (Exception e)
				{
					string errstr = string.Format("{0} exception caught", e);
					Log.WriteErrorLog(" " + errstr + " CXF012");
				}

				//Modify Sent Date and add at respective location in the file
				try
				{
					string strTemp1 = "<OPFMessageCopySentTime";
					string strTemp2 = "</OPFMessageCopySentTime>";
					int iTemp1 = strXMLText.IndexOf(strTemp1, 0);//find the start position
					int iTemp2 = strXMLText.IndexOf(strTemp2, iTemp1);
					iTemp2 += strTemp2.Length;
					strXMLText = strXMLText.Remove(iTemp1, iTemp2 - iTemp1);
					// The sent time uses DeliveryTime as well; the message's own Date header is
					// not read here.
					string strCurDate = mapiMessage.DeliveryTime.Year.ToString() + "-" + mapiMessage.DeliveryTime.Month.ToString() + "-" + mapiMessage.DeliveryTime.Day.ToString() + "T" + mapiMessage.DeliveryTime.Hour.ToString() + ":" + mapiMessage.DeliveryTime.Minute.ToString() + ":" + mapiMessage.DeliveryTime.Second.ToString();
					string strReadIn = string.Empty;
					strReadIn = strTemp1 + " xml:space=\"preserve\">" + strCurDate + strTemp2;

					strXMLText = strXMLText.Insert(iTemp1, strReadIn);
				}
				catch (Exception e)
				{
					string errstr = string.Format("{0} exception caught", e);
					Log.WriteErrorLog(" " + errstr + " CXF013");
				}

				// Only HTML bodies change the flag; other bodies keep the template's value.
				if (mapiMessage.BodyType == BodyContentType.Html)
				{
					//modify hasHTMLBody to 1
					try
					{
						string strTemp1 = "<OPFMessageGetHasHTML";
						string strTemp2 = "</OPFMessageGetHasHTML>";
						int iTemp1 = strXMLText.IndexOf(strTemp1, 0);//find the start position
						int iTemp2 = strXMLText.IndexOf(strTemp2, iTemp1);
						iTemp2 += strTemp2.Length;
						strXMLText = strXMLText.Remove(iTemp1, iTemp2 - iTemp1);
						string strReadIn = string.Empty;
						// The integer 1 is concatenated as the text 1.
						strReadIn = strTemp1 + " xml:space=\"preserve\">" + 1 + strTemp2;

						strXMLText = strXMLText.Insert(iTemp1, strReadIn);
					}
					catch (Exception e)
					{
						string errstr = string.Format("{0} exception caught", e);
						Log.WriteErrorLog(" " + errstr + " CXF014");
					}
				}

				// Written as UTF-8 without a byte order mark, replacing the template copy at
				// strXMLPath.
				File.WriteAllBytes(strXMLPath, System.Text.Encoding.UTF8.GetBytes(strXMLText));
			}
			catch (Exception e)
			{
				// Errors from the copy, the read or the final write end up here and are printed
				// only to the console, not to the log.
				Console.WriteLine(e);
			}
		}
		//PST Export
		public static void savetopst()
		{
			// Without separatePST, one PST file with a fixed name in destination receives every
			// file, each at its Tag path. With separatePST, each mbox file gets its own PST under
			// a mirrored folder tree.
			PersonalStorage outputPersonalStorage = null;
			string pstpath = variables.destination + Path.DirectorySeparatorChar.ToString() + "MineNixConvertedPST.pst";
			if (variables.separatePST == false)
			{
				// The combined PST is created once, before the loop, and stays open until every
				// file is done.
				outputPersonalStorage = PersonalStorage.Create(pstpath, FileFormatVersion.Unicode);
			}
			foreach (var h in variables.selectedFiles)
			{
				variables.emailCount = 0;
				if (variables.stopExport == true)
				{
					break;
				}
				Log.WriteLog("\n");
				Log.WriteLog("Path : " + h.FullPath);

				string destpath = null;
				destpath = variables.destination;
				variables.exportStatus = "In Progress";
				variables.emailCount = 0;

				variables.mboxfile = h.FullPath;

				FolderInfo targetFolder = null;
				// outputStorage is set only in separate mode and is disposed after each file.
				PersonalStorage outputStorage = null;


				if (variables.separatePST == true)
				{
					if (variables.stopExport == true)
					{
						break;
					}
					// In separate mode the Tag folders are created on disk, and the PST goes into
					// the last one.
					string[] track = h.Tag.Split(Path.DirectorySeparatorChar);
					foreach (var folder in track)
					{
						destpath = Path.Combine(destpath, folder);
						if (!Directory.Exists(destpath))
						{
							Directory.CreateDirectory(destpath);
						}
					}

					string savingpath = null;
					// The PST is named after the mbox file. Example: Tag Mail/Inbox and file
					// Inbox.mbox give destination/Mail/Inbox/Inbox.pst.
					savingpath = destpath + Path.DirectorySeparatorChar.ToString() + Path.GetFileNameWithoutExtension(h.FullPath) + ".pst";
					// An existing PST at that path is opened and reused rather than created again.
					if (!File.Exists(savingpath))
					{
						outputStorage = PersonalStorage.Create(savingpath, FileFormatVersion.Unicode);
					}
					else
					{
						outputStorage = PersonalStorage.FromFile(savingpath);
					}
					// The messages go into a subfolder named after the mbox file, under the PST
					// root.
					targetFolder = outputStorage.RootFolder.AddSubFolder(Path.GetFileNameWithoutExtension(h.FullPath));
				}

				else
				{
					if (variables.stopExport == true)
					{
						break;
					}
					// i marks the first Tag segment, which is looked up under the PST root; later
					// segments are looked up under the previous folder.
					int i = 0;
					string[] track = h.Tag.Split(Path.DirectorySeparatorChar);

					foreach (var folder in track)
					{
						if (i == 0)
						{
							// The first segment is reduced with Path.GetFileName, then found or
							// added under the root. Because existing folders are reused, Tags
							// Mail/Inbox and Mail/Sent share one Mail folder with Inbox and Sent
							// under it.
							FolderInfo subFolder = outputPersonalStorage.RootFolder.GetSubFolder(Path.GetFileName(folder));
							if (subFolder == null)
							{
								rootfolder = outputPersonalStorage.RootFolder.AddSubFolder(Path.GetFileName(folder));
							}
							else
							{
								rootfolder = subFolder;
							}
							parentfolder = rootfolder;
							i++;
						}
						else
						{
							// Later segments are found or added under the current parentfolder,
							// which then moves one level down.
							FolderInfo subFolder = parentfolder.GetSubFolder(folder);
							if (subFolder == null)
							{
								parentfolder = parentfolder.AddSubFolder(folder);
							}
							else
							{
								parentfolder = subFolder;
							}
							i++;
						}
					}
					// The messages of this file go into the deepest folder reached.
					targetFolder = parentfolder;
				}
				if (variables.stopExport == true)
				{
					break;
				}
				// Progress slots are opened at fileCount before the counting thread starts, the
				// same as in save().
				variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);
				variables.totExportedCountlist.Insert(variables.fileCount, 0);
				variables.mboxfilesList.Insert(variables.fileCount, h.FullPath);
				variables.totItemCountlist.Insert(variables.fileCount, 0);
				variables.fileCountdisp += 1;

				Aspose.Email.Storage.Mbox.MboxrdStorageReader reader;
				reader = new Aspose.Email.Storage.Mbox.MboxrdStorageReader(new FileStream(h.FullPath, FileMode.Open, FileAccess.Read), false);

				Aspose.Email.MailMessage message = null;
				if (variables.stopExport == true)
				{
					break;
				}
				Thread th;
				th = new Thread(countingmbox);
				th.Start();
				try
				{
					message = reader.ReadNextMessage();
					message.BodyEncoding = Encoding.UTF8;
				}
				catch (Exception e)
				{
					// On a failed first read, the per-file PST (if any) is closed before the file
					// is skipped.
					outputStorage?.Dispose();
					th.Join();
					continue;
				}
				while (message != null)
				{

					if ((variables.stopExport == true) || (variables.productType == "1" && variables.emailCount >= 25))
					{
						break;
					}
					//add messages to pst
					try
					{
						MapiMessage mapimsg;
						mapimsg = MapiMessage.FromMailMessage(message);
						// AddMessage writes into the open PST; emailCount rises only on success.
						targetFolder.AddMessage(mapimsg);
						variables.emailCount += 1;
					}
					catch (Exception e)
					{
						message = reader.ReadNextMessage();
						message?.BodyEncoding = Encoding.UTF8;
						continue;
					}
					if (variables.stopExport == true)
					{
						break;
					}
					try
					{
						message = reader.ReadNextMessage();
						message.BodyEncoding = Encoding.UTF8;
					}
					catch (Exception e)
					{
						continue;
					}

					if (variables.stopExport == true)
					{
						break;
					}
					variables.totExportedCountlist.Insert(variables.fileCount, variables.emailCount);
					variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);
				}
				// Closes the per-file PST. In combined mode outputStorage is null and the call
				// does nothing.
				outputStorage?.Dispose();
				// Here the Completed status is recorded before the stop check below.
				variables.exportStatus = "Completed";
				variables.totExportedCountlist.Insert(variables.fileCount, variables.emailCount);
				variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);
				if (variables.stopExport == true)
				{
					break;
				}
				th.Join();
				Log.WriteLog("Total Messages Converted : " + variables.emailCount.ToString() + "/" + variables.totItemCountlist[variables.fileCount].ToString());
				variables.fileCount += 1;



			}
			// The combined PST is closed once, after the loop over files.
			outputPersonalStorage?.Dispose();
			variables.exportStatus = "";
			Log.WriteLog("\n");
			Log.WriteLog("Destination Path : " + variables.destination);
		}
		/// <summary>
		/// Produces one PDF per message. The message is first saved as HTML with its headers,
		/// converted to PDF through Aspose.Words, and then reopened with iText to embed its
		/// attachments when embedAttach is set; when productType is "1" it is also watermarked. The
		/// HTML file and the attachment copies are deleted once the PDF holds them, and the status
		/// becomes Aborted whenever a stop request is seen.
		/// </summary>
		public static void savetoPDF()
		{
			// ext is .html because the file that GetSavingName checks and message.Save writes
			// first is the HTML one.
			variables.ext = ".html";

			foreach (var h in variables.selectedFiles)
			{
				if (variables.stopExport == true)
				{
					// Unlike save(), a stop here also records Aborted as the status.
					variables.exportStatus = "Aborted";
					break;
				}
				Log.WriteLog("\n");
				Log.WriteLog("Path : " + h.FullPath);
				string destpath = null;
				destpath = variables.destination;
				variables.exportStatus = "In Progress";
				variables.emailCount = 0;

				variables.mboxfile = h.FullPath;
				string[] track = h.Tag.Split(Path.DirectorySeparatorChar);
				foreach (var folder in track)
				{
					destpath = Path.Combine(destpath, folder);
					if (!Directory.Exists(destpath))
					{
						Directory.CreateDirectory(destpath);
					}
				}

				Aspose.Email.MailMessage message = null;

				if (variables.stopExport == true)
				{
					variables.exportStatus = "Aborted";
					break;
				}
				variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);
				variables.totExportedCountlist.Insert(variables.fileCount, 0);
				variables.mboxfilesList.Insert(variables.fileCount, h.FullPath);
				variables.totItemCountlist.Insert(variables.fileCount, 0);

				variables.fileCountdisp += 1;

				Aspose.Email.Storage.Mbox.MboxrdStorageReader reader;
				reader = new Aspose.Email.Storage.Mbox.MboxrdStorageReader(new FileStream(h.FullPath, FileMode.Open, FileAccess.Read), false);
				if (variables.stopExport == true)
				{
					variables.exportStatus = "Aborted";
					break;
				}
				Thread th;
				th = new Thread(countingmbox);
				th.Start();
				string savingname;
				savingname = null;

				try
				{
					// A break inside this try leaves the foreach directly, without joining the
					// counting thread.
					if (variables.stopExport == true)
					{
						variables.exportStatus = "Aborted";
						break;
					}
					message = reader.ReadNextMessage();
					message.BodyEncoding = Encoding.UTF8;
				}
				catch
				{
					th.Join();
					continue;
				}

				while (message != null)
				{
					if ((variables.stopExport == true) || (variables.productType == "1" && variables.emailCount >= 25))
					{
						break;
					}
					try
					{
						// WriteHeader puts the header block into the HTML, so the header appears
						// in the PDF; RenderCalendarEvent also renders calendar event details.
						HtmlSaveOptions html_opts = new HtmlSaveOptions
						{
							HtmlFormatOptions = HtmlFormatOptions.WriteHeader | HtmlFormatOptions.RenderCalendarEvent,
							CheckBodyContentEncoding = true
						};
						MapiMessage mapimsg;

						mapimsg = MapiMessage.FromMailMessage(message);
						// Unlike save(), emailCount rises only after a full success, so names are
						// numbered from 0 and skipped messages do not use a number.
						savingname = GetSavingName(mapimsg, message, variables.emailCount, destpath);
						string savePath = destpath + Path.DirectorySeparatorChar.ToString() + savingname + variables.ext;
						message.Save(savePath, html_opts);
						// From here on, savingname holds the full HTML path rather than the bare
						// name.
						savingname = savePath;


						int len;
						len = savingname.Length;
						string pdfPath = "";
						try
						{
							// The last four characters, html, are replaced by pdf. Example:
							// /out/Inbox/7.html becomes /out/Inbox/7.pdf.
							pdfPath = savingname.Substring(0, len - 4);
							pdfPath += "pdf";

							// For long paths, the first 250 characters of the HTML path are kept
							// and pdf is appended, with no dot added.
							if (pdfPath.Length > 250)
							{
								pdfPath = savingname.Remove(250, savingname.Length - 250);
								pdfPath += "pdf";
							}
							int countPDF = 0;
							// On a collision, the suffix goes after the full HTML name:
							// 7.html_0.pdf, then 7.html_1.pdf.
							while (File.Exists(pdfPath))
							{
								pdfPath = savingname + "_" + countPDF.ToString() + ".pdf";
								countPDF++;
							}
						}
						catch
						{
							// If the PDF path cannot be built, the HTML file is deleted and the
							// next message is read.
							message = reader.ReadNextMessage();
							message?.BodyEncoding = Encoding.UTF8;
							if (File.Exists(savingname))
							{
								File.Delete(savingname);
							}
							continue;
						}



						// The HTML bytes are read before the attachments are saved, and are
						// converted further down.
						byte[] docbyteString = File.ReadAllBytes(savingname);


						string attachmentList = string.Empty;

						// The folder holds this message's attachments only until they are
						// embedded; it sits beside the PDFs.
						string attachmentPath = System.IO.Path.Combine(destpath, "Attachments");

						try
						{
							foreach (MapiAttachment att in mapimsg.Attachments)
							{
								string attFileName = string.Empty;

								if (att.LongFileName != null)
								{
									attFileName = att.LongFileName;
								}
								else if (att.DisplayName != null)
								{
									attFileName = att.DisplayName;
								}
								else if (att.FileName != null)
								{
									attFileName = att.FileName;
								}

								// attachmentList collects the original names; it is used only to
								// check whether any named attachment exists.
								if (attFileName.Length > 0)
								{
									attachmentList += attFileName;
									attachmentList += "; ";
								}
								attFileName.Trim();
								// The same character replacements as in GetSavingName, applied to
								// the attachment file name.
								attFileName = attFileName.Replace(':', '_');
								attFileName = attFileName.Replace('*', '_');
								attFileName = attFileName.Replace('?', '_');
								attFileName = attFileName.Replace('>', '_');
								attFileName = attFileName.Replace('<', '_');
								attFileName = attFileName.Replace('|', '_');
								attFileName = attFileName.Replace('"', '_');
								attFileName = attFileName.Replace('\\', '_');
								attFileName = attFileName.Replace('/', '_');
								attFileName = attFileName.Replace('\t', '_');
								attFileName = attFileName.Replace('\n', '_');

								if (!Directory.Exists(attachmentPath))
								{
									Directory.CreateDirectory(attachmentPath);
								}

								string attfpath = System.IO.Path.Combine(attachmentPath, attFileName);

								FileInfo attfileInfo = new FileInfo(attfpath);

								string attfExtension = attfileInfo.Extension;

								string attFileNameWithoutExt = attFileName;

								if (attfExtension.Length > 0)
								{
									// The name and extension are split so that a counter can go
									// between them. Example: if a.txt exists, the next copy
									// becomes a_0.txt, then a_1.txt.
									attFileNameWithoutExt = attFileName.Substring(0, attFileName.Length - attfExtension.Length);
								}
								else
								{
									attfExtension = "";
								}
								int countNum = 0;

								while (File.Exists(attfpath))
								{
									attfpath = attachmentPath + "/" + attFileNameWithoutExt
												   + "_" + countNum.ToString() + attfExtension;
									countNum++;
								}
								// Any failure while saving attachments is swallowed, and the PDF
								// is still produced with whatever was saved.
								att.Save(attfpath);

							}
						}
						catch (Exception e)
						{
						}
						string strXMLTextdoc = Encoding.UTF8.GetString(docbyteString);
						if (variables.stopExport == true)
						{
							variables.exportStatus = "Aborted";
							break;
						}
						//Convert HTML to PDF
						MemoryStream myMemStreamdoc = new MemoryStream(Encoding.UTF8.GetBytes(strXMLTextdoc));
						System.IO.StreamWriter strmWriterdoc = new System.IO.StreamWriter(myMemStreamdoc);
						strmWriterdoc.Write(strXMLTextdoc);
						strmWriterdoc.Flush();

						// LoadOptions.Encoding is set to UTF-8 to match the bytes built from the
						// HTML text.
						Aspose.Words.LoadOptions loadOptionsdoc = new Aspose.Words.LoadOptions();
						loadOptionsdoc.Encoding = Encoding.UTF8;
						Aspose.Words.Document doc = new Aspose.Words.Document(myMemStreamdoc, loadOptionsdoc);
						// Aspose.Words writes the PDF at pdfPath; after this the HTML file is no
						// longer needed and is deleted.
						doc.Save(pdfPath, Aspose.Words.SaveFormat.Pdf);
						if (variables.stopExport == true)
						{
							variables.exportStatus = "Aborted";
							break;
						}
						// The reader and writer need different files, so the rewritten PDF goes to
						// a sibling with 1 before .pdf. Example: /out/7.pdf gives /out/71.pdf.
						string savedPath = pdfPath.Remove(pdfPath.Length - 4);
						savedPath += "1.pdf";
						if (File.Exists(savingname))
						{
							File.Delete(savingname);
						}

						//Add attachments
						PdfReader pdfReader = new PdfReader(pdfPath);
						// The rewritten file is set to PDF version 2.0.
						PdfWriter pdfWriter = new PdfWriter(savedPath,
														new WriterProperties().SetPdfVersion(PdfVersion.PDF_2_0));
						PdfDocument pdfDoc = new PdfDocument(pdfReader, pdfWriter);
						try
						{
							// Embedding takes every file in the Attachments folder at that moment
							// and deletes each one after embedding it.
							if (variables.embedAttach && attachmentList.Length > 0)
							{
								foreach (string filePath in Directory.EnumerateFiles(attachmentPath, ".", SearchOption.AllDirectories))
								{
									FileInfo fileInfo = new FileInfo(filePath);
									byte[] strAttFileBytes = File.ReadAllBytes(filePath);
									PdfFileSpec fileSpec = PdfFileSpec.CreateEmbeddedFileSpec(pdfDoc, strAttFileBytes,
																								  null, fileInfo.Name,
																								  null, null, null);
									pdfDoc.AddFileAttachment(fileInfo.Name, fileSpec);
									if (File.Exists(filePath))
									{
										File.Delete(filePath);
									}
								}
								// The non-recursive Directory.Delete works here because the loop
								// has already deleted the files.
								if (Directory.Exists(attachmentPath))
								{
									Directory.Delete(attachmentPath);
								}
							}







							// Close writes the new PDF. Then the original is deleted and the copy
							// is moved onto its name, so the final file keeps the plain .pdf name.
							pdfDoc.Close();
							File.Delete(pdfPath);
							File.Move(savedPath, pdfPath);
							File.Delete(savedPath);
							// The watermark pass rewrites the finished PDF in the same
							// sibling-then-move way.
							if (variables.productType == "1")
							{
								WaterMarkPdf(pdfPath);
							}
						}
						catch
						{ }


						if (variables.stopExport == true)
						{
							variables.exportStatus = "Aborted";
							break;
						}
						// Counted only after the PDF and the embedding step; failures inside the
						// iText try are swallowed, so those messages still count.
						variables.emailCount += 1;
					}
					catch
					{
						message = reader.ReadNextMessage();
						message?.BodyEncoding = Encoding.UTF8;
						continue;
					}
					if (variables.stopExport == true)
					{
						variables.exportStatus = "Aborted";
						break;
					}
					// Progress is pushed after each message, the same as in the other exports.
					variables.totExportedCountlist.Insert(variables.fileCount, variables.emailCount);
					variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);
					if (variables.stopExport == true)
					{
						break;
					}
					try
					{
						// When the read returns null, the BodyEncoding failure is swallowed, and
						// the while test ends the loop.
						message = reader.ReadNextMessage();
						message.BodyEncoding = Encoding.UTF8;
					}
					catch
					{

					}
				}

				if (variables.stopExport == true)
				{
					variables.exportStatus = "Aborted";
					break;
				}
				// Reached only without a stop request; the status is recorded at this file's slot.
				variables.exportStatus = "Completed";
				variables.totExportedCountlist.Insert(variables.fileCount, variables.emailCount);
				variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);

				th.Join();
				Log.WriteLog("Total Messages Converted : " + variables.emailCount.ToString() + "/" + variables.totItemCountlist[variables.fileCount].ToString());
				variables.fileCount += 1;
			}
			Log.WriteLog("\n");
			Log.WriteLog("Destination Path : " + variables.destination);
			variables.exportStatus = "";
		}
		//TXT Export
		public static void savetoTXT()
		{
			// Same flow as savetoPDF up to the Aspose.Words step, which writes plain text here,
			// and there is no iText step. The attachment copies stay in the Attachments folder
			// beside the text files.
			variables.ext = ".html";
			foreach (var h in variables.selectedFiles)
			{
				if (variables.stopExport == true)
				{
					variables.exportStatus = "Aborted";
					break;
				}
				Log.WriteLog("\n");
				Log.WriteLog("Path : " + h.FullPath);
				string destpath = null;
				destpath = variables.destination;
				variables.exportStatus = "In Progress";
				variables.emailCount = 0;

				variables.mboxfile = h.FullPath;
				string[] track = h.Tag.Split(Path.DirectorySeparatorChar);
				foreach (var folder in track)
				{
					destpath = Path.Combine(destpath, folder);
					if (!Directory.Exists(destpath))
					{
						Directory.CreateDirectory(destpath);
					}
				}

				Aspose.Email.MailMessage message = null;

				if (variables.stopExport == true)
				{
					variables.exportStatus = "Aborted";
					break;
				}
				variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);
				variables.totExportedCountlist.Insert(variables.fileCount, 0);
				variables.mboxfilesList.Insert(variables.fileCount, h.FullPath);
				variables.totItemCountlist.Insert(variables.fileCount, 0);

				variables.fileCountdisp += 1;
				Aspose.Email.Storage.Mbox.MboxrdStorageReader reader;
				reader = new Aspose.Email.Storage.Mbox.MboxrdStorageReader(new FileStream(h.FullPath, FileMode.Open, FileAccess.Read), false);
				if (variables.stopExport == true)
				{
					variables.exportStatus = "Aborted";
					break;
				}
				Thread th;
				th = new Thread(countingmbox);
				th.Start();
				string savingname;
				savingname = null;

				try
				{
					if (variables.stopExport == true)
					{
						variables.exportStatus = "Aborted";
						break;
					}
					message = reader.ReadNextMessage();
					message.BodyEncoding = Encoding.UTF8;
				}
				catch
				{
					th.Join();
					continue;
				}

				while (message != null)
				{
					if ((variables.stopExport == true) || (variables.productType == "1" && variables.emailCount >= 25))
					{
						break;
					}
					try
					{
						HtmlSaveOptions html_opts = new HtmlSaveOptions
						{
							HtmlFormatOptions = HtmlFormatOptions.WriteHeader | HtmlFormatOptions.RenderCalendarEvent,
							CheckBodyContentEncoding = true
						};
						MapiMessage mapimsg;

						mapimsg = MapiMessage.FromMailMessage(message);
						// Names are numbered from 0, since emailCount rises only after a full
						// success.
						savingname = GetSavingName(mapimsg, message, variables.emailCount, destpath);
						string savePath = destpath + Path.DirectorySeparatorChar.ToString() + savingname + variables.ext;
						message.Save(savePath, html_opts);
						savingname = savePath;


						int len;
						len = savingname.Length;
						string txtPath = "";
						try
						{

							// html becomes txt. Example: 7.html gives 7.txt, and collisions give
							// 7.html_0.txt, then 7.html_1.txt.
							txtPath = savingname.Substring(0, len - 4);
							txtPath += "txt";

							// Long paths keep the first 250 characters of the HTML path and get
							// txt appended, with no dot added.
							if (txtPath.Length > 250)
							{
								txtPath = savingname.Remove(250, savingname.Length - 250);
								txtPath += "txt";
							}
							int countTxT = 0;
							while (File.Exists(txtPath))
							{
								txtPath = savingname + "_" + countTxT.ToString() + ".txt";
								countTxT++;
							}
						}
						catch
						{
							// If the text path cannot be built, the HTML file is deleted and the
							// next message is read.
							message = reader.ReadNextMessage();
							message?.BodyEncoding = Encoding.UTF8;
							if (File.Exists(savingname))
							{
								File.Delete(savingname);
							}
							continue;
						}

						byte[] docbyteString = File.ReadAllBytes(savingname);


						string attachmentList = string.Empty;

						string attachmentPath = System.IO.Path.Combine(destpath, "Attachments");

						try
						{
							// Attachments are saved with the same naming and numbering as in
							// savetoPDF and are not embedded anywhere.
							foreach (MapiAttachment att in mapimsg.Attachments)
							{
								string attFileName = string.Empty;

								if (att.LongFileName != null)
								{
									attFileName = att.LongFileName;
								}
								else if (att.DisplayName != null)
								{
									attFileName = att.DisplayName;
								}
								else if (att.FileName != null)
								{
									attFileName = att.FileName;
								}

								if (attFileName.Length > 0)
								{
									attachmentList += attFileName;
									attachmentList += "; ";
								}
								attFileName.Trim();
								attFileName = attFileName.Replace(':', '_');
								attFileName = attFileName.Replace('*', '_');
								attFileName = attFileName.Replace('?', '_');
								attFileName = attFileName.Replace('>', '_');
								attFileName = attFileName.Replace('<', '_');
								attFileName = attFileName.Replace('|', '_');
								attFileName = attFileName.Replace('"', '_');
								attFileName = attFileName.Replace('\\', '_');
								attFileName = attFileName.Replace('/', '_');
								attFileName = attFileName.Replace('\t', '_');
								attFileName = attFileName.Replace('\n', '_');

								if (!Directory.Exists(attachmentPath))
								{
									Directory.CreateDirectory(attachmentPath);
								}

								string attfpath = System.IO.Path.Combine(attachmentPath, attFileName);

								FileInfo attfileInfo = new FileInfo(attfpath);

								string attfExtension = attfileInfo.Extension;

								string attFileNameWithoutExt = attFileName;

								if (attfExtension.Length > 0)
								{
									attFileNameWithoutExt = attFileName.Substring(0, attFileName.Length - attfExtension.Length);
								}
								else
								{
									attfExtension = "";
								}
								int countNum = 0;

								while (File.Exists(attfpath))
								{
									attfpath = attachmentPath + "/" + attFileNameWithoutExt
												   + "_" + countNum.ToString() + attfExtension;
									countNum++;
								}
								att.Save(attfpath);

							}
						}
						catch (Exception e)
						{
						}



						string strXMLTextdoc = Encoding.UTF8.GetString(docbyteString);
						if (variables.stopExport == true)
						{
							variables.exportStatus = "Aborted";
							break;
						}
						MemoryStream myMemStreamdoc = new MemoryStream(Encoding.UTF8.GetBytes(strXMLTextdoc));
						System.IO.StreamWriter strmWriterdoc = new System.IO.StreamWriter(myMemStreamdoc);
						strmWriterdoc.Write(strXMLTextdoc);
						strmWriterdoc.Flush();

						// The HTML text is loaded as UTF-8, the same as in the PDF export.
						Aspose.Words.LoadOptions loadOptionsdoc = new Aspose.Words.LoadOptions();
						loadOptionsdoc.Encoding = Encoding.UTF8;
						Aspose.Words.Document doc = new Aspose.Words.Document(myMemStreamdoc, loadOptionsdoc);
						// SaveFormat.Text writes the document's text content to txtPath.
						doc.Save(txtPath, Aspose.Words.SaveFormat.Text);
						if (variables.stopExport == true)
						{
							variables.exportStatus = "Aborted";
							break;

						}
						// Counted only after the text file is written.
						variables.emailCount += 1;
					}
					catch
					{
						message = reader.ReadNextMessage();
						message?.BodyEncoding = Encoding.UTF8;
						continue;
					}
					if (variables.stopExport == true)
					{
						variables.exportStatus = "Aborted";
						break;
					}
					variables.totExportedCountlist.Insert(variables.fileCount, variables.emailCount);
					variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);
					if (variables.stopExport == true)
					{
						break;
					}
					try
					{
						message = reader.ReadNextMessage();
						message.BodyEncoding = Encoding.UTF8;
					}
					catch
					{

					}
				}

				if (variables.stopExport == true)
				{
					variables.exportStatus = "Aborted";
					break;
				}
				variables.exportStatus = "Completed";
				variables.totExportedCountlist.Insert(variables.fileCount, variables.emailCount);
				variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);

				th.Join();
				Log.WriteLog("Total Messages Converted : " + variables.emailCount.ToString() + "/" + variables.totItemCountlist[variables.fileCount].ToString());
				variables.fileCount += 1;
			}
			Log.WriteLog("\n");
			Log.WriteLog("Destination Path : " + variables.destination);
			variables.exportStatus = "";
		}
		//DOC Export
		public static void savetoDOC()
		{
			// Same flow as savetoTXT, with Aspose.Words writing the binary .doc format.
			variables.ext = ".html";
			foreach (var h in variables.selectedFiles)
			{
				if (variables.stopExport == true)
				{
					variables.exportStatus = "Aborted";
					break;
				}
				Log.WriteLog("\n");
				Log.WriteLog("Path : " + h.FullPath);
				string destpath = null;
				destpath = variables.destination;
				variables.exportStatus = "In Progress";
				variables.emailCount = 0;

				variables.mboxfile = h.FullPath;
				string[] track = h.Tag.Split(Path.DirectorySeparatorChar);
				foreach (var folder in track)
				{
					destpath = Path.Combine(destpath, folder);
					if (!Directory.Exists(destpath))
					{
						Directory.CreateDirectory(destpath);
					}
				}

				Aspose.Email.MailMessage message = null;

				if (variables.stopExport == true)
				{
					variables.exportStatus = "Aborted";
					break;
				}
				variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);
				variables.totExportedCountlist.Insert(variables.fileCount, 0);
				variables.mboxfilesList.Insert(variables.fileCount, h.FullPath);
				variables.totItemCountlist.Insert(variables.fileCount, 0);

				variables.fileCountdisp += 1;
				Aspose.Email.Storage.Mbox.MboxrdStorageReader reader;
				reader = new Aspose.Email.Storage.Mbox.MboxrdStorageReader(new FileStream(h.FullPath, FileMode.Open, FileAccess.Read), false);
				if (variables.stopExport == true)
				{
					variables.exportStatus = "Aborted";
					break;
				}
				Thread th;
				th = new Thread(countingmbox);
				th.Start();
				string savingname;
				savingname = null;
				try
				{
					if (variables.stopExport == true)
					{
						variables.exportStatus = "Aborted";
						break;
					}
					message = reader.ReadNextMessage();
					message.BodyEncoding = Encoding.UTF8;
				}
				catch
				{
					th.Join();
					continue;
				}

				while (message != null)
				{
					if ((variables.stopExport == true) || (variables.productType == "1" && variables.emailCount >= 25))
					{
						break;
					}
					try
					{
						HtmlSaveOptions html_opts = new HtmlSaveOptions
						{
							HtmlFormatOptions = HtmlFormatOptions.WriteHeader | HtmlFormatOptions.RenderCalendarEvent,
							CheckBodyContentEncoding = true
						};
						MapiMessage mapimsg;

						mapimsg = MapiMessage.FromMailMessage(message);
						savingname = GetSavingName(mapimsg, message, variables.emailCount, destpath);
						string savePath = destpath + Path.DirectorySeparatorChar.ToString() + savingname + variables.ext;
						message.Save(savePath, html_opts);
						savingname = savePath;


						int len;
						len = savingname.Length;
						string docPath = "";
						try
						{

							// html becomes doc. Example: 7.html gives 7.doc, and collisions give
							// 7.html_0.doc.
							docPath = savingname.Substring(0, len - 4);
							docPath += "doc";

							if (docPath.Length > 250)
							{
								docPath = savingname.Remove(250, savingname.Length - 250);
								docPath += "doc";
							}
							int countDoc = 0;
							// The collision suffix goes after the full HTML name, as in the PDF
							// and text exports.
							while (File.Exists(docPath))
							{
								docPath = savingname + "_" + countDoc.ToString() + ".doc";
								countDoc++;
							}
						}
						catch
						{
							message = reader.ReadNextMessage();
							message?.BodyEncoding = Encoding.UTF8;
							if (File.Exists(savingname))
							{
								File.Delete(savingname);
							}
							continue;
						}


						byte[] docbyteString = File.ReadAllBytes(savingname);


						string attachmentList = string.Empty;

						string attachmentPath = System.IO.Path.Combine(destpath, "Attachments");

						try
						{
							// Attachments are saved into destpath/Attachments with numbered names
							// on clashes.
							foreach (MapiAttachment att in mapimsg.Attachments)
							{
								string attFileName = string.Empty;

								if (att.LongFileName != null)
								{
									attFileName = att.LongFileName;
								}
								else if (att.DisplayName != null)
								{
									attFileName = att.DisplayName;
								}
								else if (att.FileName != null)
								{
									attFileName = att.FileName;
								}

								if (attFileName.Length > 0)
								{
									attachmentList += attFileName;
									attachmentList += "; ";
								}
								attFileName.Trim();
								attFileName = attFileName.Replace(':', '_');
								attFileName = attFileName.Replace('*', '_');
								attFileName = attFileName.Replace('?', '_');
								attFileName = attFileName.Replace('>', '_');
								attFileName = attFileName.Replace('<', '_');
								attFileName = attFileName.Replace('|', '_');
								attFileName = attFileName.Replace('"', '_');
								attFileName = attFileName.Replace('\\', '_');
								attFileName = attFileName.Replace('/', '_');
								attFileName = attFileName.Replace('\t', '_');
								attFileName = attFileName.Replace('\n', '_');

								if (!Directory.Exists(attachmentPath))
								{
									Directory.CreateDirectory(attachmentPath);
								}

								string attfpath = System.IO.Path.Combine(attachmentPath, attFileName);

								FileInfo attfileInfo = new FileInfo(attfpath);

								string attfExtension = attfileInfo.Extension;

								string attFileNameWithoutExt = attFileName;

								if (attfExtension.Length > 0)
								{
									attFileNameWithoutExt = attFileName.Substring(0, attFileName.Length - attfExtension.Length);
								}
								else
								{
									attfExtension = "";
								}
								int countNum = 0;

								while (File.Exists(attfpath))
								{
									attfpath = attachmentPath + "/" + attFileNameWithoutExt
												   + "_" + countNum.ToString() + attfExtension;
									countNum++;
								}
								att.Save(attfpath);

							}
						}
						catch (Exception e)
						{
						}



						string strXMLTextdoc = Encoding.UTF8.GetString(docbyteString);
						if (variables.stopExport == true)
						{
							variables.exportStatus = "Aborted";
							break;
						}
						MemoryStream myMemStreamdoc = new MemoryStream(Encoding.UTF8.GetBytes(strXMLTextdoc));
						System.IO.StreamWriter strmWriterdoc = new System.IO.StreamWriter(myMemStreamdoc);
						strmWriterdoc.Write(strXMLTextdoc);
						strmWriterdoc.Flush();

						Aspose.Words.LoadOptions loadOptionsdoc = new Aspose.Words.LoadOptions();
						loadOptionsdoc.Encoding = Encoding.UTF8;
						Aspose.Words.Document doc = new Aspose.Words.Document(myMemStreamdoc, loadOptionsdoc);
						// SaveFormat.Doc writes the older binary Word format to docPath.
						doc.Save(docPath, Aspose.Words.SaveFormat.Doc);
						if (variables.stopExport == true)
						{
							variables.exportStatus = "Aborted";
							break;

						}
						variables.emailCount += 1;
					}
					catch
					{
						message = reader.ReadNextMessage();
						message?.BodyEncoding = Encoding.UTF8;
						continue;
					}
					if (variables.stopExport == true)
					{
						variables.exportStatus = "Aborted";
						break;
					}
					variables.totExportedCountlist.Insert(variables.fileCount, variables.emailCount);
					variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);
					if (variables.stopExport == true)
					{
						break;
					}
					try
					{
						message = reader.ReadNextMessage();
						message.BodyEncoding = Encoding.UTF8;
					}
					catch
					{

					}
				}

				if (variables.stopExport == true)
				{
					variables.exportStatus = "Aborted";
					break;
				}
				variables.exportStatus = "Completed";
				variables.totExportedCountlist.Insert(variables.fileCount, variables.emailCount);
				variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);

				th.Join();
				Log.WriteLog("Total Messages Converted : " + variables.emailCount.ToString() + "/" + variables.totItemCountlist[variables.fileCount].ToString());
				variables.fileCount += 1;
			}
			Log.WriteLog("\n");
			Log.WriteLog("Destination Path : " + variables.destination);
			variables.exportStatus = "";
		}

		//HTML File
		public static void savetoHTML()
		{
			// Writes each message straight to HTML with its headers, and copies its attachments
			// into an Attachments folder beside the HTML files.
			variables.ext = ".html";
			string tempDirectory = Path.GetTempPath();
			// Path.GetTempPath may or may not end in a slash; the check adds one only when it is
			// missing.
			tempDirectory = (tempDirectory.Substring(tempDirectory.Length - 1, 1) == "/") ? tempDirectory + "MBOXWizardforMac" : tempDirectory + "/MBOXWizardforMac";
			if (!Directory.Exists(tempDirectory))
			{
				Directory.CreateDirectory(tempDirectory);
			}
			foreach (var h in variables.selectedFiles)
			{
				if (variables.stopExport == true)
				{
					break;
				}
				Log.WriteLog("\n");
				Log.WriteLog("Path : " + h.FullPath);
				string destpath = null;
				destpath = variables.destination;
				variables.exportStatus = "In Progress";
				variables.emailCount = 0;

				variables.mboxfile = h.FullPath;
				string[] track = h.Tag.Split(Path.DirectorySeparatorChar);
				foreach (var folder in track)
				{
					destpath = Path.Combine(destpath, folder);
					if (!Directory.Exists(destpath))
					{
						Directory.CreateDirectory(destpath);
					}
				}

				Aspose.Email.MailMessage message = null;

				if (variables.stopExport == true)
				{
					break;
				}
				variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);
				variables.totExportedCountlist.Insert(variables.fileCount, 0);
				variables.mboxfilesList.Insert(variables.fileCount, h.FullPath);
				variables.totItemCountlist.Insert(variables.fileCount, 0);

				variables.fileCountdisp += 1;
				Aspose.Email.Storage.Mbox.MboxrdStorageReader reader;
				reader = new Aspose.Email.Storage.Mbox.MboxrdStorageReader(new FileStream(h.FullPath, FileMode.Open, FileAccess.Read), false);

				Thread th;
				th = new Thread(countingmbox);
				th.Start();
				string savingname;
				savingname = null;
				if (variables.stopExport == true)
				{
					break;
				}
				try
				{
					message = reader.ReadNextMessage();
					message.BodyEncoding = Encoding.UTF8;
				}
				catch
				{
					th.Join();
					continue;
				}

				while (message != null)
				{
					if ((variables.stopExport == true) || (variables.productType == "1" && variables.emailCount >= 25))
					{
						break;
					}
					try
					{
						HtmlSaveOptions html_opts = new HtmlSaveOptions
						{
							HtmlFormatOptions = HtmlFormatOptions.WriteHeader | HtmlFormatOptions.RenderCalendarEvent,
							CheckBodyContentEncoding = true
						};
						MapiMessage mapimsg;

						mapimsg = MapiMessage.FromMailMessage(message);
						// Names are numbered from 0, because emailCount rises only after the HTML
						// and its attachments are handled.
						savingname = GetSavingName(mapimsg, message, variables.emailCount, destpath);
						string savePath = destpath + Path.DirectorySeparatorChar.ToString() + savingname + variables.ext;
						// This HTML file is the final output and is kept.
						message.Save(savePath, html_opts);
						if (variables.stopExport == true)
						{
							break;
						}
						string attachmentList = string.Empty;
						try
						{
							foreach (MapiAttachment att in mapimsg.Attachments)
							{
								string attFileName = string.Empty;

								if (att.LongFileName != null)
								{
									attFileName = att.LongFileName;
								}
								else if (att.DisplayName != null)
								{
									attFileName = att.DisplayName;
								}
								else if (att.FileName != null)
								{
									attFileName = att.FileName;
								}

								if (attFileName.Length > 0)
								{
									attachmentList += attFileName;
									attachmentList += "; ";
								}
								attFileName.Trim();
								attFileName = attFileName.Replace(':', '_');
								attFileName = attFileName.Replace('*', '_');
								attFileName = attFileName.Replace('?', '_');
								attFileName = attFileName.Replace('>', '_');
								attFileName = attFileName.Replace('<', '_');
								attFileName = attFileName.Replace('|', '_');
								attFileName = attFileName.Replace('"', '_');
								attFileName = attFileName.Replace('\\', '_');
								attFileName = attFileName.Replace('/', '_');
								attFileName = attFileName.Replace('\t', '_');
								attFileName = attFileName.Replace('\n', '_');

								// Attachment copies for every message of an mbox folder share
								// destpath/Attachments.
								string savingpath = destpath + "/Attachments";
								if (!Directory.Exists(savingpath))
								{
									Directory.CreateDirectory(savingpath);
								}

								string fpath = System.IO.Path.Combine(savingpath, attFileName);

								FileInfo fileInfo = new FileInfo(fpath);

								string fExtension = fileInfo.Extension;

								string attFileNameWithoutExt = attFileName;

								if (fExtension.Length > 0)
								{
									attFileNameWithoutExt = attFileName.Substring(0, attFileName.Length - fExtension.Length);
								}
								else
								{
									fExtension = "";
								}
								int countNum = 0;

								// An existing copy gets a numbered sibling. Example: if a.txt
								// exists, the next copy becomes a_0.txt, then a_1.txt.
								while (File.Exists(fpath))
								{
									fpath = savingpath + "/" + attFileNameWithoutExt
												   + "_" + countNum.ToString() + fExtension;
									countNum++;
								}
								att.Save(fpath);

							}
						}
						catch (Exception e)
						{
						}
						if (variables.stopExport == true)
						{
							break;
						}

						// Failures while saving attachments were swallowed above, so the message
						// still counts.
						variables.emailCount += 1;
					}
					catch
					{
						message = reader.ReadNextMessage();
						message?.BodyEncoding = Encoding.UTF8;
						continue;
					}
					if (variables.stopExport == true)
					{
						break;
					}
					variables.totExportedCountlist.Insert(variables.fileCount, variables.emailCount);
					variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);
					try
					{
						message = reader.ReadNextMessage();
						message.BodyEncoding = Encoding.UTF8;
					}
					catch
					{

					}
				}

				if (variables.stopExport == true)
				{
					break;
				}

				variables.exportStatus = "Completed";
				variables.totExportedCountlist.Insert(variables.fileCount, variables.emailCount);
				variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);

				th.Join();
				Log.WriteLog("Total Messages Converted : " + variables.emailCount.ToString() + "/" + variables.totItemCountlist[variables.fileCount].ToString());
				variables.fileCount += 1;
			}
			variables.exportStatus = "";
			Log.WriteLog("\n");
			Log.WriteLog("Destination Path : " + variables.destination);
		}
		//MHT Export
		public static void savetoMHT()
		{
			// Same flow as savetoHTML, but each message is written as an .mht file.
			variables.ext = ".mht";
			string tempDirectory = Path.GetTempPath();
			tempDirectory = (tempDirectory.Substring(tempDirectory.Length - 1, 1) == "/") ? tempDirectory + "MBOXWizardforMac" : tempDirectory + "/MBOXWizardforMac";
			if (!Directory.Exists(tempDirectory))
			{
				Directory.CreateDirectory(tempDirectory);
			}
			foreach (var h in variables.selectedFiles)
			{
				if (variables.stopExport == true)
				{
					break;
				}
				Log.WriteLog("\n");
				Log.WriteLog("Path : " + h.FullPath);
				string destpath = null;
				destpath = variables.destination;
				variables.exportStatus = "In Progress";
				variables.emailCount = 0;

				variables.mboxfile = h.FullPath;
				string[] track = h.Tag.Split(Path.DirectorySeparatorChar);
				foreach (var folder in track)
				{
					destpath = Path.Combine(destpath, folder);
					if (!Directory.Exists(destpath))
					{
						Directory.CreateDirectory(destpath);
					}
				}

				Aspose.Email.MailMessage message = null;

				if (variables.stopExport == true)
				{
					break;
				}
				// emailCount was reset to 0 just above, so with productType "1" this check passes
				// for each new file.
				if ((variables.productType == "1" && variables.emailCount >= 25))
				{
					break;
				}
				variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);
				variables.totExportedCountlist.Insert(variables.fileCount, 0);
				variables.mboxfilesList.Insert(variables.fileCount, h.FullPath);
				variables.totItemCountlist.Insert(variables.fileCount, 0);

				variables.fileCountdisp += 1;
				Aspose.Email.Storage.Mbox.MboxrdStorageReader reader;
				reader = new Aspose.Email.Storage.Mbox.MboxrdStorageReader(new FileStream(h.FullPath, FileMode.Open, FileAccess.Read), false);

				Thread th;
				th = new Thread(countingmbox);
				th.Start();
				string savingname;
				savingname = null;
				if (variables.stopExport == true)
				{
					break;
				}
				try
				{
					message = reader.ReadNextMessage();
					message.BodyEncoding = Encoding.UTF8;
				}
				catch
				{
					th.Join();
					continue;
				}

				while (message != null)
				{
					if ((variables.stopExport == true) || (variables.productType == "1" && variables.emailCount >= 25))
					{
						break;
					}
					try
					{
						// WriteHeader puts the header block into the MHT output;
						// CheckBodyContentEncoding is set as in the HTML-based exports.
						MhtSaveOptions mht_opts = new MhtSaveOptions
						{
							MhtFormatOptions = MhtFormatOptions.WriteHeader | MhtFormatOptions.DisplayAsOutlook,
							CheckBodyContentEncoding = true
						};
						MapiMessage mapimsg;

						mapimsg = MapiMessage.FromMailMessage(message);
						savingname = GetSavingName(mapimsg, message, variables.emailCount, destpath);
						string savePath = destpath + Path.DirectorySeparatorChar.ToString() + savingname + variables.ext;
						// The MHT file is the final output; attachments are also saved separately
						// below.
						message.Save(savePath, mht_opts);
						string attachmentList = string.Empty;
						try
						{
							foreach (MapiAttachment att in mapimsg.Attachments)
							{
								string attFileName = string.Empty;

								if (att.LongFileName != null)
								{
									attFileName = att.LongFileName;
								}
								else if (att.DisplayName != null)
								{
									attFileName = att.DisplayName;
								}
								else if (att.FileName != null)
								{
									attFileName = att.FileName;
								}

								if (attFileName.Length > 0)
								{
									attachmentList += attFileName;
									attachmentList += "; ";
								}
								attFileName.Trim();
								attFileName = attFileName.Replace(':', '_');
								attFileName = attFileName.Replace('*', '_');
								attFileName = attFileName.Replace('?', '_');
								attFileName = attFileName.Replace('>', '_');
								attFileName = attFileName.Replace('<', '_');
								attFileName = attFileName.Replace('|', '_');
								attFileName = attFileName.Replace('"', '_');
								attFileName = attFileName.Replace('\\', '_');
								attFileName = attFileName.Replace('/', '_');
								attFileName = attFileName.Replace('\t', '_');
								attFileName = attFileName.Replace('\n', '_');

								// The Attachments folder is shared by every message of this mbox
								// folder.
								string savingpath = destpath + "/Attachments";
								if (!Directory.Exists(savingpath))
								{
									Directory.CreateDirectory(savingpath);
								}

								string fpath = System.IO.Path.Combine(savingpath, attFileName);

								FileInfo fileInfo = new FileInfo(fpath);

								string fExtension = fileInfo.Extension;

								string attFileNameWithoutExt = attFileName;

								if (fExtension.Length > 0)
								{
									attFileNameWithoutExt = attFileName.Substring(0, attFileName.Length - fExtension.Length);
								}
								else
								{
									fExtension = "";
								}
								int countNum = 0;

								while (File.Exists(fpath))
								{
									fpath = savingpath + "/" + attFileNameWithoutExt
												   + "_" + countNum.ToString() + fExtension;
									countNum++;
								}
								att.Save(fpath);

							}
						}
						catch
						{
						}
						if (variables.stopExport == true)
						{
							break;
						}

						// Counted after the MHT file and its attachment copies are handled.
						variables.emailCount += 1;
					}
					catch
					{
						message = reader.ReadNextMessage();
						message?.BodyEncoding = Encoding.UTF8;
						continue;
					}
					if (variables.stopExport == true)
					{
						break;
					}
					variables.totExportedCountlist.Insert(variables.fileCount, variables.emailCount);
					variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);
					try
					{
						message = reader.ReadNextMessage();
						message.BodyEncoding = Encoding.UTF8;
					}
					catch
					{

					}
				}

				if (variables.stopExport == true)
				{
					break;
				}
				variables.exportStatus = "Completed";
				variables.totExportedCountlist.Insert(variables.fileCount, variables.emailCount);
				variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);

				th.Join();
				Log.WriteLog("Total Messages Converted : " + variables.emailCount.ToString() + "/" + variables.totItemCountlist[variables.fileCount].ToString());
				variables.fileCount += 1;
			}
			variables.exportStatus = "";
			Log.WriteLog("\n");
			Log.WriteLog("Destination Path : " + variables.destination);
		}
		//MBOX Export
		public static void savetoMBOX()
		{
			// Copies each mbox file's messages into a new mbox file. exportType chooses the
			// layout: plain mirrored folders, or a tree of .sbd folders under one root folder.
			variables.ext = ".mbox";
			foreach (var h in variables.selectedFiles)
			{
				if (variables.stopExport == true)
				{
					break;
				}
				Log.WriteLog("\n");
				Log.WriteLog("Path : " + h.FullPath);
				string destpath = null;
				// The plain layout mirrors the Tag folders but stops before the segment that
				// repeats the mbox file's own name.
				if (variables.exportType == "MBOX")
				{
					string destpath1 = null;
					destpath1 = variables.destination;
					variables.exportStatus = "In Progress";
					variables.emailCount = 0;

					variables.mboxfile = h.FullPath;
					string[] track = h.Tag.Split(Path.DirectorySeparatorChar);

					string mboxname = Path.GetFileNameWithoutExtension(h.FullPath);

					foreach (var folder in track)
					{
						// Example: Tag Mail/Inbox and file Inbox.mbox. Mail is created as
						// dest/Mail; for Inbox, destpath1 equals dest/Mail, the Tag's directory
						// under dest, so the loop stops and the output is dest/Mail/Inbox.mbox.
						if (folder == mboxname && destpath1 == Path.Combine(variables.destination, Path.GetDirectoryName(h.Tag)))
						{
							break;
						}
						destpath1 = Path.Combine(destpath1, folder);
						if (!Directory.Exists(destpath1))
						{
							Directory.CreateDirectory(destpath1);
						}
					}
					destpath = destpath1 + Path.DirectorySeparatorChar.ToString() + mboxname + variables.ext;
				}
				else if (variables.exportType == "Thunderbird")
				{
					string destpath1 = null;
					// The root folder name is MBOXConverter_ plus the last part of the destination
					// path plus .sbd.
					destpath1 = Path.Combine(variables.destination, "MBOXConverter_" + Path.GetFileName(variables.destination) + ".sbd");
					if (!Directory.Exists(destpath1))
					{
						Directory.CreateDirectory(destpath1);
					}

					variables.exportStatus = "In Progress";
					variables.emailCount = 0;

					variables.mboxfile = h.FullPath;
					string[] track = h.Tag.Split(Path.DirectorySeparatorChar);

					string mboxname = Path.GetFileNameWithoutExtension(h.FullPath);

					foreach (var folder in track)
					{
						// Every segment becomes a folder with .sbd appended. Example: Tag
						// Mail/Inbox creates root.sbd/Mail.sbd/Inbox.sbd.
						destpath1 = Path.Combine(destpath1, folder + ".sbd");
						if (!Directory.Exists(destpath1))
						{
							Directory.CreateDirectory(destpath1);
						}
					}
					// The mbox goes into the parent of the last .sbd folder. Example:
					// root.sbd/Mail.sbd/Inbox.mbox, beside Inbox.sbd.
					destpath = Path.GetDirectoryName(destpath1) + Path.DirectorySeparatorChar.ToString() + mboxname + variables.ext;
				}
				// FileMode.Create truncates an existing file, so a rerun replaces the earlier
				// output.
				using (Stream output_file = new FileStream(destpath, FileMode.Create))
				{
					// Writer and stream are disposed when either using block ends, including
					// through break or continue.
					using (MboxStorageWriter writer = new MboxrdStorageWriter(output_file, true))
					{
						if (variables.stopExport == true)
						{
							// break leaves the foreach; the using blocks dispose the writer and
							// the stream on the way out.
							break;
						}
						variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);
						variables.totExportedCountlist.Insert(variables.fileCount, 0);
						variables.mboxfilesList.Insert(variables.fileCount, h.FullPath);
						variables.totItemCountlist.Insert(variables.fileCount, 0);

						variables.fileCountdisp += 1;
						Aspose.Email.Storage.Mbox.MboxrdStorageReader reader;
						reader = new Aspose.Email.Storage.Mbox.MboxrdStorageReader(new FileStream(h.FullPath, FileMode.Open, FileAccess.Read), false);

						Aspose.Email.MailMessage message = null;


						Thread th;
						th = new Thread(countingmbox);
						th.Start();
						try
						{
							if (variables.stopExport == true)
							{
								break;
							}
							message = reader.ReadNextMessage();
							message.BodyEncoding = Encoding.UTF8;
						}
						catch
						{
							// On a failed first read the output file is left empty and the next
							// file begins.
							th.Join();
							continue;
						}
						while (message != null)
						{
							if (variables.stopExport == true)
							{
								break;
							}

							if (variables.productType == "1" && variables.emailCount >= 25)
							{
								break;
							}
							try
							{
								// Messages are written in reading order; emailCount rises only
								// after a successful write.
								writer.WriteMessage(message);
								variables.emailCount += 1;

							}
							catch (Exception e)
							{
								// A message that cannot be written is skipped, and reading moves
								// on.
								message = reader.ReadNextMessage();
								message?.BodyEncoding = Encoding.UTF8;
								continue;
							}
							if (variables.stopExport == true)
							{
								break;
							}
							variables.totExportedCountlist.Insert(variables.fileCount, variables.emailCount);
							variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);
							try
							{
								message = reader.ReadNextMessage();
								message.BodyEncoding = Encoding.UTF8;
							}
							catch
							{

							}
						}
						// Joined inside the using blocks, so the total count is known before the
						// log after them.
						th.Join();
					}
				}
				if (variables.stopExport == true)
				{
					break;
				}
				// The Completed status is recorded only after the output file has been closed.
				variables.exportStatus = "Completed";
				variables.totExportedCountlist.Insert(variables.fileCount, variables.emailCount);
				variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);
				Log.WriteLog("Total Messages Converted : " + variables.emailCount.ToString() + "/" + variables.totItemCountlist[variables.fileCount].ToString());
				variables.fileCount += 1;


			}
			variables.exportStatus = "";
			Log.WriteLog("\n");
			Log.WriteLog("Destination Path : " + variables.destination);
		}
		//CSV Export
		public static void savetoCSV()
		{
			// Writes one CSV file per mbox file, using the same folder mirroring as the plain mbox
			// layout, with one row per message. Attachments are saved into an Attachments folder
			// beside the CSV.
			variables.ext = ".csv";
			foreach (var h in variables.selectedFiles)
			{
				if (variables.stopExport == true)
				{
					break;
				}
				Log.WriteLog("\n");
				Log.WriteLog("Path : " + h.FullPath);
				variables.emailCount = 0;
				string destpath = null;
				string destpath1 = null;
				destpath1 = variables.destination;
				variables.exportStatus = "In Progress";
				variables.emailCount = 0;

				variables.mboxfile = h.FullPath;
				string[] track = h.Tag.Split(Path.DirectorySeparatorChar);

				string mboxname = Path.GetFileNameWithoutExtension(h.FullPath);

				// Example: Tag Mail/Inbox and file Inbox.mbox stop before the Inbox segment,
				// leaving destpath1 as dest/Mail.
				foreach (var folder in track)
				{
					if (folder == mboxname && destpath1 == Path.Combine(variables.destination, Path.GetDirectoryName(h.Tag)))
					{
						break;
					}
					destpath1 = Path.Combine(destpath1, folder);
					if (!Directory.Exists(destpath1))
					{
						Directory.CreateDirectory(destpath1);
					}
				}
				// Example: dest/Mail/Inbox.csv.
				destpath = destpath1 + Path.DirectorySeparatorChar.ToString() + mboxname + variables.ext;
				if (variables.stopExport == true)
				{
					break;
				}
				// Progress slots are opened at fileCount before the counting thread starts.
				variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);
				variables.totExportedCountlist.Insert(variables.fileCount, 0);
				variables.mboxfilesList.Insert(variables.fileCount, h.FullPath);
				variables.totItemCountlist.Insert(variables.fileCount, 0);

				variables.fileCountdisp += 1;
				Aspose.Email.Storage.Mbox.MboxrdStorageReader reader;
				reader = new Aspose.Email.Storage.Mbox.MboxrdStorageReader(new FileStream(h.FullPath, FileMode.Open, FileAccess.Read), false);
				Aspose.Email.MailMessage message = null;
				Thread th;
				th = new Thread(countingmbox);
				th.Start();
				if (variables.stopExport == true)
				{
					break;
				}
				try
				{
					message = reader.ReadNextMessage();
					message.BodyEncoding = Encoding.UTF8;
				}
				catch
				{
					th.Join();
					continue;
				}
				while (message != null)
				{
					MapiMessage mapimsg = null;
					string extfolder = null;
					if (variables.stopExport == true)
					{
						break;
					}

					if (variables.productType == "1" && variables.emailCount >= 25)
					{
						break;
					}
					try
					{
						// The Unicode conversion option is used only here; the MAPI form supplies
						// every CSV field.
						mapimsg = MapiMessage.FromMailMessage(message, MapiConversionOptions.UnicodeFormat);
						// The Attachments folder is created only for messages that have
						// attachments; for other messages extfolder stays null.
						if (mapimsg.Attachments.Count > 0)
						{
							extfolder = System.IO.Path.Combine(destpath1, "Attachments");
							if (!Directory.Exists(extfolder))
							{
								Directory.CreateDirectory(extfolder);
							}
						}

					}
					catch
					{
						message = reader.ReadNextMessage();
						message?.BodyEncoding = Encoding.UTF8;
						continue;
					}
					try
					{

						// The header is written only when the file does not exist yet, so rows
						// from a rerun are appended after the existing ones.
						if (!(File.Exists(destpath)))
						{
							// Eight quoted column names, with no line break after them.
							string csvHeader = "\"Date\",\"Subject\",\"Body\",\"From:\",\"To:\",\"CC:\",\"Attachments:\",\"Attachments Path:\"";

							File.WriteAllText(destpath, csvHeader, Encoding.UTF8);
						}
					}
					catch
					{
						message = reader.ReadNextMessage();
						message?.BodyEncoding = Encoding.UTF8;
						continue;
					}
					string writeStr = string.Empty;
					try
					{
						// extfolder is null when the message has no attachments, and then
						// GetCSVStringFromEmail never uses it, because its attachment loop does
						// not run.
						writeStr = GetCSVStringFromEmail(mapimsg, message, extfolder);

						// Each row is preceded by CRLF, so the header has no line break of its own
						// and the file ends without one.
						File.AppendAllText(destpath, "\r\n");
						File.AppendAllText(destpath, writeStr);
					}
					catch
					{
						message = reader.ReadNextMessage();
						message?.BodyEncoding = Encoding.UTF8;
						continue;
					}

					if (variables.stopExport == true)
					{
						break;
					}

					// emailCount rises only after the row is appended.
					variables.emailCount += 1;
					variables.totExportedCountlist.Insert(variables.fileCount, variables.emailCount);
					variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);
					try
					{
						message = reader.ReadNextMessage();
						message.BodyEncoding = Encoding.UTF8;
					}
					catch
					{

					}
				}
				if (variables.stopExport == true)
				{
					break;
				}
				variables.exportStatus = "Completed";
				variables.totExportedCountlist.Insert(variables.fileCount, variables.emailCount);
				variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);
				th.Join();
				Log.WriteLog("Total Messages Converted : " + variables.emailCount.ToString() + "/" + variables.totItemCountlist[variables.fileCount].ToString());
				variables.fileCount += 1;
			}
			variables.exportStatus = "";
			Log.WriteLog("\n");
			Log.WriteLog("Destination Path : " + variables.destination);
		}
		//Office365 Export
		public static void savetoOffice365()
		{
			// rootUri is reset once per run and fetched again for every file.
			rootUri = null;
			foreach (var h in variables.selectedFiles)
			{
				if (variables.stopExport == true)
				{
					break;
				}
				Log.WriteLog("\n");
				Log.WriteLog("Path : " + h.FullPath);
				variables.emailCount = 0;
				variables.exportStatus = "In Progress";
				variables.emailCount = 0;

				variables.mboxfile = h.FullPath;
				try
				{
					// The mailbox info is fetched per file. If that fails the file is skipped
					// entirely, with no progress entries and no fileCount change.
					variables.mailboxInfo = variables.ewsClient.GetMailboxInfo();
				}
				catch
				{
					continue;
				}
				rootUri = variables.mailboxInfo.RootUri;
				if (rootUri != null)
				{
					ExchangeFolderInfo temproot = null;
					// The folder named variables.rootname is found or created under the mailbox
					// root, and its URI starts the folder walk for this file.
					variables.ewsClient.FolderExists(rootUri, variables.rootname, out temproot);
					if (temproot == null)
					{
						root = variables.ewsClient.CreateFolder(rootUri, variables.rootname);
						variables.ewsClient.ListSubFolders(rootUri);
						exInfoUri = root.Uri;
					}
					else
					{
						exInfoUri = temproot.Uri;
					}
					// parentUri starts at the root folder for each file; if rootUri is null, it
					// keeps its value from the previous file.
					parentUri = exInfoUri;


				}
				// Each Tag segment is found or created under parentUri, which then descends one
				// level.
				string[] track = h.Tag.Split(Path.DirectorySeparatorChar);
				foreach (var folder in track)
				{
					ExchangeFolderInfo exInfoc = null;
					try
					{
						// A failed lookup skips that segment, so the next segment is placed under
						// the current parent.
						variables.ewsClient.FolderExists(parentUri, folder, out exInfoc);
					}
					catch
					{
						continue;
					}
					try
					{
						// If creating the folder throws, parentUri is unchanged and the next
						// segment goes under the current parent.
						if (exInfoc == null)
						{
							parent = variables.ewsClient.CreateFolder(parentUri, folder);

							parentUri = parent.Uri;

						}
						else
						{
							parentUri = exInfoc.Uri;
						}
					}
					catch (Exception e)
					{

					}
				}

				Aspose.Email.MailMessage message = null;

				if (variables.stopExport == true)
				{
					break;
				}
				// emailCount was just reset to 0, so this limit check passes for each new file.
				if (variables.productType == "1" && variables.emailCount >= 25)
				{
					break;
				}
				variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);
				variables.totExportedCountlist.Insert(variables.fileCount, 0);
				variables.mboxfilesList.Insert(variables.fileCount, h.FullPath);
				variables.totItemCountlist.Insert(variables.fileCount, 0);

				variables.fileCountdisp += 1;
				Aspose.Email.Storage.Mbox.MboxrdStorageReader reader;
				reader = new Aspose.Email.Storage.Mbox.MboxrdStorageReader(new FileStream(h.FullPath, FileMode.Open, FileAccess.Read), false);
				Thread th;
				th = new Thread(countingmbox);
				th.Start();

				if (variables.stopExport == true)
				{
					break;
				}
				try
				{
					message = reader.ReadNextMessage();
					message.BodyEncoding = Encoding.UTF8;
				}
				catch
				{
					th.Join();
					continue;
				}
				while (message != null)
				{

					if ((variables.stopExport == true) || (variables.productType == "1" && variables.emailCount >= 25))
					{
						break;
					}
					try
					{
						// AppendMessage uploads the message into the folder at parentUri;
						// emailCount rises only on success.
						variables.ewsClient.AppendMessage(parentUri, message);
						variables.emailCount += 1;
					}

					catch (Exception e)
					{
						message = reader.ReadNextMessage();
						message?.BodyEncoding = Encoding.UTF8;
						continue;
					}
					try
					{
						// The end of the mbox is handled as in save(): a null message makes the
						// assignment throw, and continue ends the loop at the while test.
						message = reader.ReadNextMessage();
						message.BodyEncoding = Encoding.UTF8;
					}
					catch
					{
						continue;
					}
					if (variables.stopExport == true)
					{
						break;
					}
					variables.totExportedCountlist.Insert(variables.fileCount, variables.emailCount);
					variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);
				}

				if (variables.stopExport == true)
				{
					break;
				}
				variables.exportStatus = "Completed";
				variables.totExportedCountlist.Insert(variables.fileCount, variables.emailCount);
				variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);
				th.Join();
				Log.WriteLog("Total Messages Converted : " + variables.emailCount.ToString() + "/" + variables.totItemCountlist[variables.fileCount].ToString());
				variables.fileCount += 1;
			}
			variables.exportStatus = "";
			Log.WriteLog("\n");
			Log.WriteLog("Destination Path : " + variables.destination);
		}

		//IMAP export
		public static void savetoImap()
		{
			// Uploads each mbox file's messages to IMAP, under a folder named variables.rootname
			// with one subfolder level per Tag segment.
			string imaproot = null;
			foreach (var h in variables.selectedFiles)
			{
				if (variables.stopExport == true)
				{
					break;
				}
				Log.WriteLog("\n");
				Log.WriteLog("Path : " + h.FullPath);

				variables.emailCount = 0;
				variables.exportStatus = "In Progress";
				variables.emailCount = 0;
				variables.mboxfile = h.FullPath;

				// The root folder name comes from variables.rootname for every file.
				imaproot = variables.rootname;

				ImapFolderInfo tempfolder = null;
				// If the root folder is missing, it is created and imapParent becomes its name;
				// otherwise imapParent takes the name the server reports.
				variables.imapClient.ExistFolder(imaproot, out tempfolder);
				if (tempfolder == null)
				{
					variables.imapClient.CreateFolder(imaproot);
					variables.imapClient.ListFolders(imaproot);
					imapParent = imaproot;
				}
				else
				{
					imapParent = tempfolder.Name;
				}

				string[] track = h.Tag.Split(Path.DirectorySeparatorChar);
				foreach (var folder in track)
				{

					string temfolder;
					// Each run of two spaces in a segment becomes one space. Example: Old  Mail
					// becomes Old Mail.
					if (folder.Contains("  "))
					{
						temfolder = imapParent + "/" + folder.Replace("  ", " ");
					}
					else
					{
						// Folder names are joined with /, whatever the platform separator.
						temfolder = imapParent + "/" + folder;
					}
					ImapFolderInfo imapf = null;

					// If the folder is missing it is created, and imapParent becomes the joined
					// name; otherwise it becomes the name the server reports.
					variables.imapClient.ExistFolder(temfolder, out imapf);
					if (imapf == null)
					{
						// The root folder is selected before each create.
						variables.imapClient.SelectFolder(imaproot);
						variables.imapClient.CreateFolder(temfolder);
						imapParent = temfolder;
					}
					else
					{
						imapParent = imapf.Name;
					}
				}
				if (variables.stopExport == true)
				{
					break;
				}
				MailMessage message = null;

				variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);
				variables.totExportedCountlist.Insert(variables.fileCount, 0);
				variables.mboxfilesList.Insert(variables.fileCount, h.FullPath);
				variables.totItemCountlist.Insert(variables.fileCount, 0);

				variables.fileCountdisp += 1;
				Aspose.Email.Storage.Mbox.MboxrdStorageReader reader;
				reader = new Aspose.Email.Storage.Mbox.MboxrdStorageReader(new FileStream(h.FullPath, FileMode.Open, FileAccess.Read), false);
				if (variables.stopExport == true)
				{
					break;
				}
				Thread th;
				th = new Thread(countingmbox);
				th.Start();
				try
				{
					message = reader.ReadNextMessage();
					message.BodyEncoding = Encoding.UTF8;
				}
				catch
				{
					th.Join();
					continue;
				}
				while (message != null)
				{

					if ((variables.stopExport == true) || (variables.productType == "1" && variables.emailCount >= 25))
					{
						break;
					}
					try
					{
						// AppendMessage puts the message into the folder named by imapParent;
						// emailCount rises only on success.
						variables.imapClient.AppendMessage(imapParent, message);
						variables.emailCount += 1;
					}

					catch (Exception e)
					{
						message = reader.ReadNextMessage();
						message?.BodyEncoding = Encoding.UTF8;
						continue;
					}
					if (variables.stopExport == true)
					{
						break;
					}
					try
					{
						message = reader.ReadNextMessage();
						message.BodyEncoding = Encoding.UTF8;
					}
					catch
					{
						continue;
					}
					variables.totExportedCountlist.Insert(variables.fileCount, variables.emailCount);
					variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);
				}
				if (variables.stopExport == true)
				{
					break;
				}
				variables.exportStatus = "Completed";
				variables.totExportedCountlist.Insert(variables.fileCount, variables.emailCount);
				variables.exportStatlist.Insert(variables.fileCount, variables.exportStatus);
				th.Join();
				Log.WriteLog("Total Messages Converted : " + variables.emailCount.ToString() + "/" + variables.totItemCountlist[variables.fileCount].ToString());
				variables.fileCount += 1;
				if (variables.stopExport == true)
				{
					break;
				}
			}
			variables.exportStatus = "";
			Log.WriteLog("\n");
			// No local path is written for uploads, so the log names the account type instead.
			Log.WriteLog("Destination Path : Check your " + variables.exportType + " account");

		}

		//file count
		public static void countingmbox()
		{
			// Runs on its own thread for each mbox file. It takes the path at
			// mboxfilesList[fileCount], inserts a 0 placeholder at that index, counts every
			// message with a second reader, and inserts the total at the same index so it sits
			// ahead of the placeholders. The exporting loop joins this thread before it reads
			// totItemCountlist[fileCount], and fileCount must not change before then.
			int tempcount = variables.fileCount;
			int i = 0;
			// The insert index is read from variables.fileCount again at each Insert, not taken
			// from tempcount.
			variables.totItemCountlist.Insert(variables.fileCount, i);
			// The count uses its own read-only FileStream, separate from the exporting reader.
			i = new Aspose.Email.Storage.Mbox.MboxrdStorageReader(new FileStream(variables.mboxfilesList[tempcount], FileMode.Open, FileAccess.Read), false).GetTotalItemsCount();
			// Because Insert shifts older entries right, the total ends up at index fileCount,
			// where the log line after th.Join reads it.
			variables.totItemCountlist.Insert(variables.fileCount, i);
		}

		//insert a watermark into pdf
		public static void WaterMarkPdf(string strFile)
		{
			// The output goes to a sibling with 1 before .pdf. Example: /out/7.pdf gives
			// /out/71.pdf; after Close it is moved onto the input's name.
			string destPath1 = strFile.Remove(strFile.Length - 4);
			destPath1 += "1.pdf";

			// The reader and writer use different files, because the document is read from strFile
			// while the new version is written to destPath1.
			PdfReader pdfReader = new PdfReader(strFile);
			PdfWriter pdfWriter = new PdfWriter(destPath1);

			PdfDocument pdfDoc = new PdfDocument(pdfReader, pdfWriter);

			PdfCanvas firstPageCanvas = new PdfCanvas(pdfDoc.GetFirstPage().NewContentStreamBefore(),
				new PdfResources(), pdfDoc);

			// A standard Helvetica font is used, so no font file is needed.
			PdfFont font = PdfFontFactory.CreateFont(FontProgramFactory.CreateFont(StandardFonts.HELVETICA));
			int len = pdfDoc.GetNumberOfPages();
			// Pages are numbered from 1 through GetNumberOfPages, so every page gets the text.
			for (int i = 1; i <= len; i++)
			{
				PdfCanvas pageCanvas = new PdfCanvas(pdfDoc.GetPage(i));
				pageCanvas.SetFillColor(iText.Kernel.Colors.ColorConstants.RED);

				// A fixed line of text at size 35, drawn in red.
				Paragraph p = new Paragraph("MineNix Demo Version")
					.SetFont(font)
					.SetFontSize(35);

				// The graphics state is saved here and restored after drawing, so the 50 percent
				// fill opacity does not carry over to later drawing on the page.
				pageCanvas.SaveState();

				PdfExtGState gs1 = new PdfExtGState();
				gs1.SetFillOpacity(0.5f);
				pageCanvas.SetExtGState(gs1);

				Canvas canvas1 = new Canvas(pageCanvas, pdfDoc, pdfDoc.GetDefaultPageSize());
				// The text is centered at x 297 with its top at y 450, with no rotation. The
				// layout area is the default page size.
				canvas1.ShowTextAligned(p, 297, 450, 1, TextAlignment.CENTER, VerticalAlignment.TOP, 0);

				pageCanvas.RestoreState();
			}
			// Close writes the watermarked file; then the original is deleted and the copy is
			// moved onto its name.
			pdfDoc.Close();
			File.Delete(strFile);
			File.Move(destPath1, strFile);
			File.Delete(destPath1);
		}

		//CSV line of one message
		public static string GetCSVStringFromEmail(MapiMessage mapiMessageObj, MailMessage mailMessageObj, string strFolderPath)
		{
			// Builds one CSV row with the date, subject, body, sender, To, CC, attachment names
			// and attachment folder, each field in double quotes and followed by a comma. Each
			// field has its own try, so a field that throws becomes an empty quoted field and the
			// later columns stay aligned. Attachments are saved into strFolderPath as a side
			// effect.
			string retString = string.Empty;
			try
			{
				char quote = '\"';
				char comma = ',';
				try
				{
					// A DeliveryTime that throws gives an empty date field.
					DateTime deliveryTime = mapiMessageObj.DeliveryTime;


					// DateTime.ToString() with no format uses the current culture, so the date
					// text varies between machines.
					retString += quote.ToString() + deliveryTime.ToString() + quote.ToString() + comma.ToString();
				}
				catch
				{
					retString += quote.ToString() + quote.ToString() + comma.ToString();
				}
				try
				{
					// Double quotes are removed from values rather than doubled, which keeps the
					// surrounding quotes balanced; a null subject throws and gives an empty field.
					retString += quote.ToString() + mapiMessageObj.Subject.Replace("\"", "") + quote.ToString() + comma.ToString();
				}
				catch
				{
					retString += quote.ToString() + quote.ToString() + comma.ToString();
				}
				try
				{
					string temp = mapiMessageObj.Body;
					temp = temp.Replace("\"", "");
					// The body is capped at 32500 characters. Example: a 40000-character body
					// keeps its first 32500.
					if (temp.Length > 32500)
					{
						temp = temp.Remove(32500);
					}
					retString += quote.ToString() + temp + quote.ToString() + comma.ToString();
				}
				catch
				{
					retString += quote.ToString() + quote.ToString() + comma.ToString();
				}
				try
				{
					string temp = mapiMessageObj.SenderEmailAddress;
					temp = temp.Replace("\"", "");
					// Commas in address fields become semicolons. Example: a, b becomes a; b.
					temp = temp.Replace(",", ";");
					retString += quote.ToString() + temp + quote.ToString() + comma.ToString();
				}
				catch
				{
					retString += quote.ToString() + quote.ToString() + comma.ToString();
				}
				try
				{
					// DisplayTo and DisplayCc hold the recipient display texts, which are cleaned
					// the same way.
					string temp = mapiMessageObj.DisplayTo;
					temp = temp.Replace("\"", "");
					temp = temp.Replace(",", ";");
					retString += quote.ToString() + temp + quote.ToString() + comma.ToString();
				}
				catch
				{
					retString += quote.ToString() + quote.ToString() + comma.ToString();
				}
				try
				{
					string temp = mapiMessageObj.DisplayCc;
					temp = temp.Replace("\"", "");
					temp = temp.Replace(",", ";");
					retString += quote.ToString() + temp + quote.ToString() + comma.ToString();
				}
				catch
				{
					retString += quote.ToString() + quote.ToString() + comma.ToString();
				}
				string attachmentList = string.Empty;
				try
				{
					// The names are collected with the same preference order as elsewhere: long
					// name, display name, then short name.
					foreach (MapiAttachment att in mapiMessageObj.Attachments)
					{
						string attFileName = string.Empty;

						if (att.LongFileName != null)
						{
							attFileName = att.LongFileName;
						}
						else if (att.DisplayName != null)
						{
							attFileName = att.DisplayName;
						}
						else if (att.FileName != null)
						{
							attFileName = att.FileName;
						}

						// Only attachments with a non-empty name are listed and saved. The list
						// keeps the original names, and the saved files get the cleaned ones.
						if (attFileName.Length > 0)
						{
							attachmentList += attFileName;
							attachmentList += "; ";

							attFileName.Trim();
							attFileName = attFileName.Replace(':', '_');
							attFileName = attFileName.Replace('*', '_');
							attFileName = attFileName.Replace('?', '_');
							attFileName = attFileName.Replace('>', '_');
							attFileName = attFileName.Replace('<', '_');
							attFileName = attFileName.Replace('|', '_');
							attFileName = attFileName.Replace('"', '_');
							attFileName = attFileName.Replace('\\', '_');
							attFileName = attFileName.Replace('/', '_');
							attFileName = attFileName.Replace('\t', '_');
							attFileName = attFileName.Replace('\n', '_');
							try
							{
								// strFolderPath and the cleaned name are joined with /; a failed
								// save is swallowed and the name stays in the list.
								string destpath = strFolderPath + "/" + attFileName;
								att.Save(destpath);
							}
							catch (Exception d)
							{
							}
						}

					}
					// Example: two attachments a.pdf and b.png give "a.pdf; b.png; ".
					retString += quote.ToString() + attachmentList + quote.ToString() + comma;
				}
				catch (Exception d)
				{
					retString += quote.ToString() + quote.ToString() + comma;
				}
				try
				{
					// The path column is added only when at least one attachment had a name;
					// otherwise the row ends after the attachment names column.
					if (attachmentList.Length > 0)
					{
						retString += quote.ToString() + strFolderPath + quote.ToString() + comma.ToString();
						return retString;
					}
					else
					{
						return retString;
					}
				}
				catch (Exception d)
				{
					return retString;
				}
			}
			catch (Exception e)
			{
				return retString;
			}
		}

		public static string get_email_file_path_using_message(MapiMessage msg, int message_num, string folder_name)
		{
			// Builds the path folder_name/short_name[N]ext for one message, shortening the subject
			// so that the whole path fits a length limit.
			char[] invalid = Path.GetInvalidFileNameChars();

			// Example: message_num 3 and ext .eml give the suffix [3].eml.
			string email_file_extension = "[" + message_num.ToString() + "]" + variables.ext;
			string msg_from = "";
			string msg_subject = "";
			if (msg.SenderSmtpAddress != null)
				msg_from = msg.SenderSmtpAddress;
			if (msg.Subject != null)
				msg_subject = msg.Subject;

			string short_name = "";

			int count = message_num;


			DateTime date = msg.DeliveryTime;
			int folder_name_len = folder_name.Length;
			// The suffix length plus one for the separator between the folder and the name.
			int pad_len = email_file_extension.Length + 1;

			// A null sender or subject has already been turned into an empty string, so
			// get_email_file_name can use their lengths.
			short_name = get_email_file_name(msg_from, msg_subject, date, folder_name_len, pad_len, count);

			// Which characters are replaced depends on the platform's invalid file-name list.
			foreach (char c in invalid)
				short_name = short_name.Replace(c.ToString(), "_");

			// The [N] suffix keeps names distinct even when two messages produce the same short
			// name.
			string result = folder_name + Path.DirectorySeparatorChar + short_name + email_file_extension;

			return result;
		}

		public static string get_email_file_name(string msg_from, string msg_subject, DateTime msg_date, int folder_name_len, int pad_len, int count)
		{
			// Lays out the sender, subject and date according to variables.nameType, with "-"
			// between parts. total is how far the path would exceed windowsPathLen, and when it is
			// positive the subject is cut by that many characters. The cut needs total to be no
			// larger than the subject length, or Substring throws.
			string result = "";
			int msg_subject_len = msg_subject.Length;
			// 1 is for separator "-" after from email-id and 10 length is for date string
			int date_str_len = 10;
			// The limit that every total below is measured against.
			int windowsPathLen = 259;
			if (variables.nameType == 0)
			{
				// substr the subject
				int total = folder_name_len + pad_len + msg_subject_len - windowsPathLen;
				// Example for nameType 0: folder length 200, pad 9 and subject length 80 give
				// total 30, so the first 50 subject characters are kept.
				string date_str = "";
				date_str = String.Format("{0:dd-MM-yyyy}", msg_date);

				// A total of zero or less means the full subject fits.
				if (total <= 0)
				{
					result = msg_subject + "-" + date_str;
				}
				else
				{
					result = msg_subject.Substring(0, msg_subject_len - total) + "-" + date_str;
				}
			}
			else if (variables.nameType == 1)
			{
				// substr the subject

				int total = folder_name_len + pad_len + msg_subject_len + date_str_len + 1 - windowsPathLen;
				// Date formats here use zero-padded parts, unlike GetSavingName.
				string date_str = "";
				date_str = String.Format("{0:yyyy-MM-dd}", msg_date);

				if (total <= 0)
				{
					result = msg_from + "-" + msg_subject + "-" + date_str;
				}
				else
				{
					result = msg_from + "-" + msg_subject.Substring(0, msg_subject_len - total) + "-" + date_str;
				}
			}
			else if (variables.nameType == 2)
			{
				// substr the subject

				int total = folder_name_len + pad_len + msg_from.Length + msg_subject_len + date_str_len + 2 - windowsPathLen;
				// For nameType 2 the total also counts the sender length and two separators.
				string date_str = "";
				date_str = String.Format("{0:dd-MM-yyyy}", msg_date);

				if (total <= 0)
				{
					result = msg_from + "-" + msg_subject + "-" + date_str;
				}
				else
				{
					result = msg_from + "-" + msg_subject.Substring(0, msg_subject_len - total) + "-" + date_str;
				}
			}
			else if (variables.nameType == 3)
			{
				// substr the subject

				int total = folder_name_len + pad_len + msg_from.Length + msg_subject_len + date_str_len + 2 - windowsPathLen;
				string date_str = "";
				date_str = String.Format("{0:dd-MM-yyyy}", msg_date);

				if (total <= 0)
				{
					result = date_str + "-" + msg_from + "-" + msg_subject;
				}
				else
				{
					result = date_str + "-" + msg_from + "-" + msg_subject.Substring(0, msg_subject_len - total);
				}
			}
			else if (variables.nameType == 4)
			{
				// substr the subject

				int total = folder_name_len + pad_len + msg_from.Length + msg_subject_len + date_str_len + 2 - windowsPathLen;
				string date_str = "";
				// hh is the 12-hour hour, and the colons in this format may be replaced by the
				// invalid-character step in the caller.
				date_str = String.Format("{0:yyyy-MM-dd hh:mm:ss}", msg_date);

				if (total <= 0)
				{
					result = date_str + "-" + msg_from + "-" + msg_subject;
				}
				else
				{
					result = date_str + "-" + msg_from + "-" + msg_subject.Substring(0, msg_subject_len - total);
				}
			}
			else if (variables.nameType == 5)
			{
				// substr the subject

				int total = folder_name_len + pad_len + msg_from.Length + msg_subject_len + date_str_len + 2 - windowsPathLen;
				string date_str = "";
				// Both branches give the same name here, so total has no effect for nameType 5.
				date_str = String.Format("{0:yyyy-MM-dd-hhmm}", msg_date);

				if (total <= 0)
				{
					result = date_str;
				}
				else
				{
					result = date_str;
				}
			}
			else if (variables.nameType == 6)
			{
				// substr the subject

				int total = folder_name_len + pad_len + msg_from.Length + msg_subject_len + date_str_len + 2 - windowsPathLen;
				string date_str = "";
				// Both branches give the same name here as well, the sender followed by the date
				// stamp.
				date_str = String.Format("{0:yyyy-MM-dd-hhmm}", msg_date);

				if (total <= 0)
				{
					result = msg_from + "-" + date_str;
				}
				else
				{
					result = msg_from + "-" + date_str;
				}
			}
			else if (variables.nameType == 7)
			{
				// substr the subject

				int total = folder_name_len + pad_len + msg_from.Length + msg_subject_len + date_str_len + 2 - windowsPathLen;
				string date_str = "";
				date_str = String.Format("{0:MM-dd-yyyy}", msg_date);

				if (total <= 0)
				{
					result = date_str + "-" + msg_subject + "-" + msg_from;
				}
				else
				{
					result = date_str + "-" + msg_subject.Substring(0, msg_subject_len - total) + "-" + msg_from;
				}
			}
			else if (variables.nameType == 8)
			{
				// substr the subject

				int total = folder_name_len + pad_len + msg_from.Length + msg_subject_len + date_str_len + 2 - windowsPathLen;
				string date_str = "";
				date_str = String.Format("{0:yyyy-MM-dd}", msg_date);

				if (total <= 0)
				{
					result = date_str + "-" + msg_from + "-" + msg_subject;
				}
				else
				{
					result = date_str + "-" + msg_from + "-" + msg_subject.Substring(0, msg_subject_len - total);
				}
			}
			else if (variables.nameType == 9)

			{
				//index
				result = "";
			}
			// nameType 9 and any unmatched type return an empty name, so the caller's path becomes
			// folder/[N] plus the extension.
			return result;
		}
	}
}
