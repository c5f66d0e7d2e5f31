using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;

namespace GalraNo.Faxing.FaxInterface
{
	/// <summary>
	/// This class is used for the complete version, if you don't have the
	/// complete version you will get this error when building:
	/// error CS0102: The type 'CrystalDecisions.CrystalReports.Engine.ReportDocument'
	/// already contains a definition for 'GetLastPageNumber'
	/// </summary>
	public sealed class MyReportDocument : ReportDocument
	{
		/// <summary>
		/// Exposes FormatEngine publicly so GetLastPageNumber can reach it.
		/// </summary>
		public override FormatEngine FormatEngine
		{
			get { return base.FormatEngine; }
		}

		/// <summary>
		/// Returns the last page number that the format engine reports for the given request
		/// context.
		/// </summary>
		public int GetLastPageNumber(ReportPageRequestContext ctx)
		{
			return this.FormatEngine.GetLastPageNumber(ctx);
		}
	}
}
