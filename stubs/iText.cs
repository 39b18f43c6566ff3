// Stands in for iText 7 (itext7), which is not served here: a small replacement on iTextSharp.LGPLv2.Core
// with only the members that savetoPDF and WaterMarkPdf call. A PdfDocument copies the PDF it reads to the
// file it writes, with the files embedded and the text drawn, when it is closed. iTextSharp writes PDF up to
// version 1.7, so the version that WriterProperties asks for is taken and the copy keeps the reader's own.
using System;
using System.IO;
using iText.IO.Font;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Kernel.Pdf.Extgstate;
using iText.Kernel.Pdf.Filespec;
using iText.Layout.Element;
using iText.Layout.Properties;
using Sharp = iTextSharp.text.pdf;

namespace iText.IO.Font.Constants
{
	public static class StandardFonts
	{
		public const string HELVETICA = Sharp.BaseFont.HELVETICA;
	}
}

namespace iText.IO.Font
{
	public class FontProgram
	{
		internal readonly string name;

		internal FontProgram(string name)
		{
			this.name = name;
		}
	}

	public static class FontProgramFactory
	{
		public static FontProgram CreateFont(string fontProgram)
		{
			return new FontProgram(fontProgram);
		}
	}
}

namespace iText.Kernel.Font
{
	public class PdfFont
	{
		internal readonly Sharp.BaseFont font;

		internal PdfFont(Sharp.BaseFont font)
		{
			this.font = font;
		}
	}

	public static class PdfFontFactory
	{
		public static PdfFont CreateFont(FontProgram fontProgram)
		{
			return new PdfFont(Sharp.BaseFont.CreateFont(fontProgram.name, Sharp.BaseFont.CP1252, false));
		}
	}
}

namespace iText.Kernel.Colors
{
	public class Color
	{
		internal readonly iTextSharp.text.BaseColor color;

		internal Color(iTextSharp.text.BaseColor color)
		{
			this.color = color;
		}
	}

	public static class ColorConstants
	{
		public static readonly Color RED = new Color(iTextSharp.text.BaseColor.Red);
	}
}

namespace iText.Kernel.Pdf
{
	public class PdfVersion
	{
		public static readonly PdfVersion PDF_2_0 = new PdfVersion();
	}

	public class WriterProperties
	{
		public WriterProperties SetPdfVersion(PdfVersion version)
		{
			return this;
		}
	}

	public class PdfReader
	{
		internal readonly string path;

		public PdfReader(string filename)
		{
			path = filename;
		}
	}

	public class PdfWriter
	{
		internal readonly string path;

		public PdfWriter(string filename)
		{
			path = filename;
		}

		public PdfWriter(string filename, WriterProperties properties) : this(filename)
		{
		}
	}

	public class PdfResources
	{
	}

	public class PdfPage
	{
		internal readonly PdfDocument document;
		internal readonly int number;

		internal PdfPage(PdfDocument document, int number)
		{
			this.document = document;
			this.number = number;
		}

		//The content drawn under the page's own
		public Sharp.PdfContentByte NewContentStreamBefore()
		{
			return document.stamper.GetUnderContent(number);
		}
	}

	public class PdfDocument
	{
		private readonly Sharp.PdfReader reader;
		internal readonly Sharp.PdfStamper stamper;

		public PdfDocument(PdfReader reader, PdfWriter writer)
		{
			this.reader = new Sharp.PdfReader(reader.path);
			stamper = new Sharp.PdfStamper(this.reader, new FileStream(writer.path, FileMode.Create));
		}

		/// <summary>
		/// The attachment is named by its description and uses key only when that is null; iText 7
		/// files it under key in the document's embedded files.
		/// </summary>
		public void AddFileAttachment(string key, PdfFileSpec fs)
		{
			stamper.AddFileAttachment(fs.description ?? key, fs.fileStore, fs.fileDisplay, fs.fileDisplay);
		}

		public PdfPage GetFirstPage()
		{
			return GetPage(1);
		}

		public PdfPage GetPage(int pageNum)
		{
			return new PdfPage(this, pageNum);
		}

		public int GetNumberOfPages()
		{
			return reader.NumberOfPages;
		}

		/// <summary>
		/// Returns the first page's size, whereas iText 7 returns the document's default size for
		/// new pages, A4 unless it has been set.
		/// </summary>
		public iTextSharp.text.Rectangle GetDefaultPageSize()
		{
			return reader.GetPageSize(1);
		}

		public void Close()
		{
			stamper.Close();
			reader.Close();
		}
	}
}

namespace iText.Kernel.Pdf.Filespec
{
	//A file to embed: its bytes, description and the name it is shown under
	public class PdfFileSpec
	{
		internal byte[] fileStore;
		internal string description;
		internal string fileDisplay;

		/// <summary>
		/// The document, MIME type, parameters and AF relationship are ignored here; iText 7 writes
		/// them into the file specification.
		/// </summary>
		public static PdfFileSpec CreateEmbeddedFileSpec(PdfDocument doc, byte[] fileStore, string description, string fileDisplay, object mimeType, object fileParameter, object afRelationshipValue)
		{
			return new PdfFileSpec { fileStore = fileStore, description = description, fileDisplay = fileDisplay };
		}
	}
}

namespace iText.Kernel.Pdf.Extgstate
{
	public class PdfExtGState
	{
		internal float fillOpacity = 1;

		public PdfExtGState SetFillOpacity(float fillingOpacity)
		{
			fillOpacity = fillingOpacity;
			return this;
		}
	}
}

namespace iText.Kernel.Pdf.Canvas
{
	public class PdfCanvas
	{
		internal readonly Sharp.PdfContentByte content;

		//Draws over the page's own content
		public PdfCanvas(PdfPage page)
		{
			content = page.document.stamper.GetOverContent(page.number);
		}

		/// <summary>
		/// The resources and document are ignored here; iText 7 keeps the fonts and graphics states
		/// the canvas uses in those resources.
		/// </summary>
		public PdfCanvas(Sharp.PdfContentByte contentStream, PdfResources resources, PdfDocument document)
		{
			content = contentStream;
		}

		public void SetFillColor(Color color)
		{
			content.SetColorFill(color.color);
		}

		public void SaveState()
		{
			content.SaveState();
		}

		public void SetExtGState(PdfExtGState extGState)
		{
			content.SetGState(new Sharp.PdfGState { FillOpacity = extGState.fillOpacity });
		}

		public void RestoreState()
		{
			content.RestoreState();
		}
	}
}

namespace iText.Layout.Properties
{
	public enum TextAlignment
	{
		LEFT,
		CENTER,
		RIGHT
	}

	public enum VerticalAlignment
	{
		TOP,
		MIDDLE,
		BOTTOM
	}
}

namespace iText.Layout.Element
{
	public class Paragraph
	{
		internal readonly string text;
		internal PdfFont font;
		internal float fontSize = 12;

		public Paragraph(string text)
		{
			this.text = text;
		}

		public Paragraph SetFont(PdfFont font)
		{
			this.font = font;
			return this;
		}

		public Paragraph SetFontSize(float fontSize)
		{
			this.fontSize = fontSize;
			return this;
		}
	}
}

namespace iText.Layout
{
	public class Canvas
	{
		private readonly PdfCanvas canvas;

		public Canvas(PdfCanvas pdfCanvas, PdfDocument pdfDocument, iTextSharp.text.Rectangle rootArea)
		{
			canvas = pdfCanvas;
		}

		//Draws the paragraph's line at x, y (its top for TOP) in the canvas's colour and state; the angle is in radians
		public Canvas ShowTextAligned(Paragraph p, float x, float y, int pageNumber, TextAlignment textAlign, VerticalAlignment vertAlign, float radAngle)
		{
			float ascent = p.font.font.GetFontDescriptor(Sharp.BaseFont.ASCENT, p.fontSize);
			float drop = vertAlign == VerticalAlignment.TOP ? ascent : vertAlign == VerticalAlignment.MIDDLE ? ascent / 2 : 0;
			canvas.content.BeginText();
			canvas.content.SetFontAndSize(p.font.font, p.fontSize);
			canvas.content.ShowTextAligned((int)textAlign, p.text, x, y - drop, (float)(radAngle * 180 / Math.PI));
			canvas.content.EndText();
			return this;
		}
	}
}
