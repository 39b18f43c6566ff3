// Plain stand-in for the Exchange Web Services client of Aspose.Email (Aspose.Email.Clients.Exchange):
// Office 365 cannot be had here. The mailbox is a folder on this machine, named where the start takes a
// server: folders are directories and an appended message is an .eml file in its folder.
// The user name and password are taken and not checked.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Aspose.Email.Clients.Exchange
{
	public class ExchangeMailboxInfo
	{
		public string RootUri { get; internal set; }
	}

	public class ExchangeFolderInfo
	{
		public string Uri { get; internal set; }
	}

	public interface IEWSClient
	{
		ExchangeMailboxInfo GetMailboxInfo();
		bool FolderExists(string parentFolderUri, string folderName, out ExchangeFolderInfo folder);
		ExchangeFolderInfo CreateFolder(string parentFolderUri, string folderName);
		List<ExchangeFolderInfo> ListSubFolders(string folderUri);
		void AppendMessage(string folderUri, MailMessage message);
	}

	public class EWSClient : IEWSClient
	{
		private readonly string mailbox;

		private EWSClient(string mailbox)
		{
			this.mailbox = Path.GetFullPath(mailbox);
		}

		//A mailbox folder that does not exist cannot be reached, as a mailbox the real client cannot log in to
		public static IEWSClient GetEWSClient(string mailboxUri, string username, string password)
		{
			EWSClient client = new EWSClient(mailboxUri);
			if (!Directory.Exists(client.mailbox))
			{
				throw new DirectoryNotFoundException("No mailbox at " + client.mailbox);
			}
			return client;
		}

		public ExchangeMailboxInfo GetMailboxInfo()
		{
			return new ExchangeMailboxInfo { RootUri = mailbox };
		}

		public bool FolderExists(string parentFolderUri, string folderName, out ExchangeFolderInfo folder)
		{
			string path = Path.Combine(parentFolderUri, folderName);
			folder = Directory.Exists(path) ? new ExchangeFolderInfo { Uri = path } : null;
			return folder != null;
		}

		public ExchangeFolderInfo CreateFolder(string parentFolderUri, string folderName)
		{
			return new ExchangeFolderInfo { Uri = Directory.CreateDirectory(Path.Combine(parentFolderUri, folderName)).FullName };
		}

		public List<ExchangeFolderInfo> ListSubFolders(string folderUri)
		{
			return Directory.GetDirectories(folderUri).Select(d => new ExchangeFolderInfo { Uri = d }).ToList();
		}

		public void AppendMessage(string folderUri, MailMessage message)
		{
			message.mime.WriteTo(Path.Combine(folderUri, (Directory.GetFiles(folderUri, "*.eml").Length + 1) + ".eml"));
		}
	}
}
