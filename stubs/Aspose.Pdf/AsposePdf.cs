// Stand-in for Aspose.Pdf, whose package needs a paid licence key: Pdf takes the PDF that the
// Aspose.Words stand-in saved (BindXML), counts its pages and saves it. License.SetLicense
// refuses, as the real library does without its licence file.
using System;
using System.IO;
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
		private byte[] m_document = new byte[0];

		public bool IsTruetypeFontMapCached { get; set; }
		public string TruetypeFontMapPath { get; set; }

		public void BindXML(Stream source, Stream xslt)
		{
			MemoryStream copy = new MemoryStream();
			source.Position = 0;
			source.CopyTo(copy);
			m_document = copy.ToArray();
		}

		public int PageCount
		{
			get { return PdfText.CountPages(m_document); }
		}

		public void Save(Stream output)
		{
			output.Write(m_document, 0, m_document.Length);
		}
	}
}
