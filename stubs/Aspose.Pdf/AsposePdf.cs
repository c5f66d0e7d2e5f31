// Stand-in for Aspose.Pdf, whose package needs a paid licence key: Pdf binds the Aspose.Pdf XML
// form that the Aspose.Words stand-in saves (BindXML reads it from the stream's position: a
// Section per page, a Text per line, its Segments the text), counts its pages and saves it as PDF.
// License.SetLicense refuses, as the real library does without its licence file.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Stubs.Pdf;

namespace Aspose.Pdf
{
	public class License
	{
		public void SetLicense(string licenseName)
		{
			throw new InvalidOperationException("Aspose.Pdf licence " + licenseName + " is not valid");
		}
	}

	public class Pdf
	{
		private string m_text = string.Empty;

		public bool IsTruetypeFontMapCached { get; set; }
		public string TruetypeFontMapPath { get; set; }

		public void BindXML(Stream source, Stream xslt)
		{
			XDocument xml = XDocument.Load(source, LoadOptions.PreserveWhitespace);
			m_text = string.Join("\f", xml.Root.Elements("Section").Select(section =>
				string.Join("\n", section.Elements("Text").Select(text => string.Concat(text.Elements("Segment").Select(s => s.Value))))));
		}

		public int PageCount
		{
			get { return PdfText.Paginate(m_text).Count; }
		}

		public void Save(Stream output)
		{
			byte[] document = PdfText.Write(m_text);
			output.Write(document, 0, document.Length);
		}
	}
}
