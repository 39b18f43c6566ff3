// Stands in for the IMAP client of Aspose.Email (Aspose.Email.Clients and .Clients.Imap), not served here:
// a small replacement on MailKit's ImapClient. Folder names are full names with '/' between the parts.
using System;
using System.Collections.Generic;
using System.Linq;
using MailKit;
using MailKit.Security;

namespace Aspose.Email.Clients
{
	public enum SecurityOptions
	{
		None,
		Auto
	}
}

namespace Aspose.Email.Clients.Imap
{
	public class ImapFolderInfo
	{
		public string Name { get; internal set; }
	}

	//Connects and logs in when made; a wrong password throws
	public class ImapClient
	{
		private readonly MailKit.Net.Imap.ImapClient client = new MailKit.Net.Imap.ImapClient();

		public ImapClient(string host, int port, string username, string password, SecurityOptions securityOptions)
		{
			client.Connect(host, port, securityOptions == SecurityOptions.Auto ? SecureSocketOptions.Auto : SecureSocketOptions.None);
			client.Authenticate(username, password);
		}

		public bool ExistFolder(string folderName, out ImapFolderInfo folder)
		{
			try
			{
				folder = new ImapFolderInfo { Name = client.GetFolder(folderName).FullName };
			}
			catch (FolderNotFoundException)
			{
				folder = null;
			}
			return folder != null;
		}

		public void CreateFolder(string folderName)
		{
			int last = folderName.LastIndexOf('/');
			IMailFolder parent = last < 0 ? client.GetFolder(client.PersonalNamespaces[0]) : client.GetFolder(folderName.Substring(0, last));
			parent.Create(folderName.Substring(last + 1), true);
		}

		public List<ImapFolderInfo> ListFolders(string folderName)
		{
			return client.GetFolder(folderName).GetSubfolders().Select(f => new ImapFolderInfo { Name = f.FullName }).ToList();
		}

		public void SelectFolder(string folderName)
		{
			client.GetFolder(folderName).Open(FolderAccess.ReadWrite);
		}

		public void AppendMessage(string folderName, MailMessage message)
		{
			client.GetFolder(folderName).Append(message.mime);
		}
	}
}
