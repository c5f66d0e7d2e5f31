// Stand-in for Crystal Reports (CrystalDecisions), which is not served. A report here is the
// stand-in's own plain text form: the text of the report, a form feed between pages. Load reads
// it, ExportToDisk writes it as PDF or as an RTF file that Word opens, and the FormatEngine gives
// its page count.
using System;
using System.IO;
using System.Text;
using CrystalDecisions.Shared;
using Stubs.Pdf;

namespace CrystalDecisions.Shared
{
	public enum ExportFormatType { NoFormat, CrystalReport, RichText, WordForWindows, Excel, PortableDocFormat }

	public class ReportPageRequestContext
	{
	}

	public class PdfFormatOptions
	{
		public bool UsePageRange { get; set; }
		public int LastPageNumber { get; set; }
	}
}

namespace CrystalDecisions.CrystalReports.Engine
{
	public class FormatEngine
	{
		private ReportDocument m_report;

		internal FormatEngine(ReportDocument report)
		{
			m_report = report;
		}

		public int GetLastPageNumber(ReportPageRequestContext context)
		{
			return PdfText.Paginate(m_report.Text).Count;
		}
	}

	public class ReportDocument : IDisposable
	{
		private string m_text;

		internal string Text
		{
			get
			{
				if (m_text == null) throw new InvalidOperationException("No report is loaded");
				return m_text;
			}
		}

		public virtual FormatEngine FormatEngine
		{
			get { return new FormatEngine(this); }
		}

		public void Load(string filename)
		{
			m_text = File.ReadAllText(filename);
		}

		public void ExportToDisk(ExportFormatType formatType, string fileName)
		{
			switch (formatType)
			{
				case ExportFormatType.PortableDocFormat:
					File.WriteAllBytes(fileName, PdfText.Write(Text));
					break;
				case ExportFormatType.WordForWindows:
				case ExportFormatType.RichText:
					StringBuilder rtf = new StringBuilder(@"{\rtf1\ansi ");
					foreach (char c in Text)
					{
						if (c == '\n') rtf.Append(@"\par ");
						else if (c == '\f') rtf.Append(@"\page ");
						else if (c == '\\' || c == '{' || c == '}') rtf.Append('\\').Append(c);
						else if (c != '\r') rtf.Append(c);
					}
					File.WriteAllText(fileName, rtf.Append('}').ToString());
					break;
				default:
					throw new NotSupportedException("Export to " + formatType + " is not supported");
			}
		}

		public void Close()
		{
			m_text = null;
		}

		public void Dispose()
		{
			Close();
		}
	}
}
