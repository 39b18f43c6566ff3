using System.Collections.Generic;
using Aspose.Email.Clients.Exchange;
using Aspose.Email.Clients.Imap;

namespace IxnoVel
{
	//An mbox file picked for export, with its folder path under the picked source
	public class MboxItem
	{
		public string FullPath;
		public string Tag;
	}

	//State shared by the start and the export methods
	public static class variables
	{
		//"1" is the demo: each file stops at 25 messages and PDFs are watermarked
		public static readonly string productType = "1";

		public static string ext;
		public static string exportType;
		public static string destination;
		public static string exportStatus;
		public static string mboxfile;
		public static string rootname;

		public static int emailCount;
		public static int fileCount;
		public static int fileCountdisp;
		public static int nameType;

		public static bool stopExport;
		public static bool separatePST;
		public static bool embedAttach;

		public static List<MboxItem> selectedFiles = new List<MboxItem>();
		public static List<string> exportStatlist = new List<string>();
		public static List<string> mboxfilesList = new List<string>();
		public static List<int> totExportedCountlist = new List<int>();
		public static List<int> totItemCountlist = new List<int>();

		public static ExchangeMailboxInfo mailboxInfo;
		public static IEWSClient ewsClient;
		public static ImapClient imapClient;
	}
}
