// Small PDF writer and page counter shared by the document stand-ins in stubs/: it writes text
// in Helvetica on US Letter pages, 54 lines a page, a form feed starting a new page.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Stubs.Pdf
{
	internal static class PdfText
	{
		private const int LinesPerPage = 54;
		private const int CharsPerLine = 95;

		/// <summary>Splits text into pages of lines: a form feed or a full page starts a new one.</summary>
		public static List<List<string>> Paginate(string text)
		{
			List<List<string>> pages = new List<List<string>>();
			foreach (string pageText in text.Replace("\r\n", "\n").Split('\f'))
			{
				List<string> page = new List<string>();
				pages.Add(page);
				foreach (string line in pageText.Split('\n'))
				{
					string rest = line;
					do
					{
						if (page.Count == LinesPerPage)
						{
							page = new List<string>();
							pages.Add(page);
						}
						int n = rest.Length > CharsPerLine ? CharsPerLine : rest.Length;
						page.Add(rest.Substring(0, n));
						rest = rest.Substring(n);
					} while (rest.Length > 0);
				}
			}
			return pages;
		}

		public static byte[] Write(string text)
		{
			List<List<string>> pages = Paginate(text);
			List<string> objects = new List<string>();
			objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
			StringBuilder kids = new StringBuilder();
			for (int i = 0; i < pages.Count; i++)
			{
				kids.AppendFormat("{0} 0 R ", 4 + 2 * i);
			}
			objects.Add(string.Format("<< /Type /Pages /Kids [{0}] /Count {1} >>", kids, pages.Count));
			objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
			for (int i = 0; i < pages.Count; i++)
			{
				StringBuilder content = new StringBuilder("BT /F1 11 Tf 14 TL 36 756 Td\n");
				foreach (string line in pages[i])
				{
					content.Append('(').Append(Escape(line)).Append(") Tj T*\n");
				}
				content.Append("ET");
				objects.Add(string.Format("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents {0} 0 R >>", 5 + 2 * i));
				objects.Add(string.Format("<< /Length {0} >>\nstream\n{1}\nendstream", Latin1.GetByteCount(content.ToString()), content));
			}

			MemoryStream output = new MemoryStream();
			List<long> offsets = new List<long>();
			Append(output, "%PDF-1.4\n");
			for (int i = 0; i < objects.Count; i++)
			{
				offsets.Add(output.Length);
				Append(output, string.Format("{0} 0 obj\n{1}\nendobj\n", i + 1, objects[i]));
			}
			long xref = output.Length;
			StringBuilder trailer = new StringBuilder();
			trailer.AppendFormat("xref\n0 {0}\n0000000000 65535 f \n", objects.Count + 1);
			foreach (long offset in offsets)
			{
				trailer.AppendFormat("{0:D10} 00000 n \n", offset);
			}
			trailer.AppendFormat("trailer\n<< /Size {0} /Root 1 0 R >>\nstartxref\n{1}\n%%EOF\n", objects.Count + 1, xref);
			Append(output, trailer.ToString());
			return output.ToArray();
		}

		private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

		private static string Escape(string s)
		{
			return s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)").Replace("\t", "    ");
		}

		private static void Append(Stream s, string text)
		{
			byte[] bytes = Latin1.GetBytes(text);
			s.Write(bytes, 0, bytes.Length);
		}
	}
}
