// Plain stand-in for the PST store of Aspose.Email (Aspose.Email.Storage.Pst): no served package writes
// Outlook's PST format. The store is a ZIP archive of the folder tree, one folder entry a folder and one
// .eml a message, written through at each call, so that closing it has nothing left to write.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Aspose.Email.Mapi;

namespace Aspose.Email.Storage.Pst
{
	public enum FileFormatVersion
	{
		Unicode
	}

	public class PersonalStorage : IDisposable
	{
		private readonly string path;

		private PersonalStorage(string path)
		{
			this.path = path;
		}

		public FolderInfo RootFolder
		{
			get { return new FolderInfo(path, string.Empty); }
		}

		public static PersonalStorage Create(string path, FileFormatVersion version)
		{
			using (ZipFile.Open(path, ZipArchiveMode.Create))
			{
			}
			return new PersonalStorage(path);
		}

		public static PersonalStorage FromFile(string path)
		{
			using (ZipFile.OpenRead(path))
			{
			}
			return new PersonalStorage(path);
		}

		//every call has written its change through and closed the archive
		public void Dispose()
		{
		}
	}

	//A folder of the store: its entry name ends in '/', the root's is empty
	public class FolderInfo
	{
		private readonly string store;
		private readonly string entry;

		public FolderInfo()
		{
		}

		internal FolderInfo(string store, string entry)
		{
			this.store = store;
			this.entry = entry;
		}

		public FolderInfo AddSubFolder(string name)
		{
			string sub = entry + name + "/";
			using (ZipArchive zip = ZipFile.Open(store, ZipArchiveMode.Update))
			{
				if (zip.GetEntry(sub) == null)
				{
					zip.CreateEntry(sub);
				}
			}
			return new FolderInfo(store, sub);
		}

		public FolderInfo GetSubFolder(string name)
		{
			string sub = entry + name + "/";
			using (ZipArchive zip = ZipFile.OpenRead(store))
			{
				return zip.GetEntry(sub) == null ? null : new FolderInfo(store, sub);
			}
		}

		public void AddMessage(MapiMessage message)
		{
			using (ZipArchive zip = ZipFile.Open(store, ZipArchiveMode.Update))
			{
				int number = zip.Entries.Count(e => e.FullName.StartsWith(entry) && e.FullName.IndexOf('/', entry.Length) < 0 && e.FullName.EndsWith(".eml")) + 1;
				using (Stream file = zip.CreateEntry(entry + number + ".eml").Open())
				{
					message.mime.WriteTo(file);
				}
			}
		}
	}
}
