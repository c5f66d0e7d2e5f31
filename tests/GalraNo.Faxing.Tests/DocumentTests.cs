/*
 * Tests of how MachineUtils prepares a fax's documents and cover page, using SentItem objects
 * built from jobs dropped into the shared test queue. Each test writes the attachment content
 * itself, runs the preparation and then checks the page count, the path left in SentItem.Documents
 * and the text in the resulting PDF. The PDF checks search the raw file for the parenthesised
 * strings that PDF content streams hold. Other tests cover pass-through of PDF and TIFF, the error
 * for a missing document, cover page merge fields and dates, refusal of cover pages outside
 * CoverPages, and report conversion to RTF.
 */
using System;
using System.IO;
using System.Text;
using GalraNo.Faxing.FaxInterface;
using Xunit;

namespace GalraNo.Faxing.Tests
{
	public class DocumentTests
	{
		public DocumentTests()
		{
			TestEnv.Initialize();
		}

		/// <summary>
		/// Overwrites the attachment that Faxes.Job dropped, so each test decides what the document
		/// holds. The fax number is always 5551234567.
		/// </summary>
		private static SentItem Item(string ext, string content)
		{
			FaxJob job = Faxes.Job(ext, "5551234567");
			File.WriteAllText(job.GetFullAttachmentName, content);
			return new SentItem(job);
		}

		/// <summary>
		/// Hides the out parameter so that asserts can compare the page count directly.
		/// </summary>
		private static int Prepare(SentItem item)
		{
			int pages;
			MachineUtils.PrepareFaxDoc(item, out pages);
			return pages;
		}

		private static string PdfText(string file)
		{
			// Code page 28591 is Latin-1, which maps each byte to one character, so the whole PDF
			// survives the read and its text can be searched as written.
			string pdf = File.ReadAllText(file, Encoding.GetEncoding(28591));
			Assert.StartsWith("%PDF-", pdf);
			return pdf;
		}

		[Fact]
		public void DocumentsBecomePdfBesideThem()
		{
			SentItem rtf = Item("rtf", @"{\rtf1\ansi{\fonttbl{\f0 Arial;}}\f0 Lab results\par page one\page page two\par}");
			SentItem hed = Item("hed", @"{\rtf1\ansi High edit note\par}");
			SentItem rpt = Item("rpt", "Report page 1\fReport page 2\fReport page 3");
			// Taken before preparing, because the .hed document is expected to be renamed to .rtf
			// and replaced in Documents by the PDF.
			string hedFile = hed.Documents[0];

			// 2 pages, because the RTF holds one \page break; 3 pages, because the report text
			// holds two form feeds between three parts.
			Assert.Equal(2, Prepare(rtf));
			Assert.Equal(1, Prepare(hed));
			Assert.Equal(3, Prepare(rpt));

			// The converted PDF is expected in the queue folder under the fax id. FaxQueueFolder
			// already ends in a separator here, unlike the cover page path below, which adds one.
			Assert.Equal(rtf.FaxQueueFolder + rtf.NgFaxId + ".PDF", rtf.Documents[0]);
			Assert.Contains("(Lab results)", PdfText(rtf.Documents[0]));
			Assert.False(File.Exists(hedFile));
			Assert.True(File.Exists(Path.ChangeExtension(hedFile, ".rtf")));
			Assert.Contains("(High edit note)", PdfText(hed.Documents[0]));
			Assert.Contains("(Report page 3)", PdfText(rpt.Documents[0]));
		}

		[Fact]
		public void PdfAndTiffPassThroughAndMissingDocumentsFail()
		{
			// The contents are only file signatures. The test expects PDF and TIFF to pass through
			// untouched as one page each, so short contents are enough.
			SentItem pdf = Item("pdf", "%PDF-1.4");
			SentItem tif = Item("tif", "II*");
			string pdfFile = pdf.Documents[0];
			Assert.Equal(1, Prepare(pdf));
			Assert.Equal(1, Prepare(tif));
			Assert.Equal(pdfFile, pdf.Documents[0]);

			// Deleting the file after a successful first preparation checks that a second call
			// reports it, with FaxErrors.DocPrepare as the exception's Source.
			File.Delete(tif.Documents[0]);
			ApplicationException missing = Assert.Throws<ApplicationException>(() => Prepare(tif));
			Assert.Equal(FaxErrors.DocPrepare, missing.Source);
			Assert.StartsWith("Missing document", missing.Message);
		}

		[Fact]
		public void CoverPageIsMergedAndDated()
		{
			Directory.CreateDirectory(TestEnv.AppDir + "CoverPages");
			// The cover page is RTF despite its .doc name. Its fields come in several shapes:
			// nested groups and spaces inside fldinst, and old placeholder text in fldrslt. This
			// checks that each shape is replaced by current data.
			File.WriteAllText(TestEnv.AppDir + "CoverPages/cover-test.doc",
				@"{\rtf1\ansi\margl1440\margr1440 To: {\field{\*\fldinst { MERGEFIELD FMIToName \\* MERGEFORMAT }}{\fldrslt {«FMIToName»}}}\par " +
				@"Fax: {\field{\*\fldinst MERGEFIELD FMIToFaxUS}{\fldrslt «FMIToFaxUS»}}\par " +
				@"From: {\field{\*\fldinst MERGEFIELD PracticeName}{\fldrslt x}} at {\field{\*\fldinst MERGEFIELD LocationName}{\fldrslt x}}\par " +
				@"Pages: {\field{\*\fldinst MERGEFIELD NumberOfPages}{\fldrslt 0}}\par " +
				@"Printed: {\field{\*\fldinst DATE \\@ ""MM-dd-yyyy""}{\fldrslt {\b 12}-{31}-1999}}\par " +
				@"Date: {\field{\*\fldinst { DATE \\@ ""yyyy-MM-dd"" }}{\fldrslt {1999-12-31}}}\par}");
			SentItem item = Item("tif", "II*");
			item.CoverPage = "cover-test.doc";
			item.NumberOfPages = 1;
			item.PracticeData = new PracticeData("0001", "Main Street Clinic", "", "", "", "", "", "", "");
			item.LocationData = new LocationData(Guid.Empty, "North Office", "", "", "", "", "", "", "");

			string cover = MachineUtils.PrepareGalraNoCoverPage(item);

			Assert.Equal(item.FaxQueueFolder + "\\" + item.NgFaxId + ".Cover.PDF", cover);
			string pdf = PdfText(cover);
			Assert.Contains("(To: Dr Smith)", pdf);
			// FMIToFaxUS is expected to format the dropped number 5551234567 as (555) 123-4567,
			// whose parentheses appear escaped in the PDF string.
			Assert.Contains(@"(Fax: \(555\) 123-4567)", pdf);
			Assert.Contains("(From: Main Street Clinic at North Office)", pdf);
			// NumberOfPages was set to 1 but 2 is expected, so the cover page itself is counted.
			Assert.Contains("(Pages: 2)", pdf);
			// DATE fields are expected to show today's date in each field's own format, not the
			// 1999 text left in fldrslt.
			Assert.Contains("(Printed: " + DateTime.Now.ToString("MM-dd-yyyy") + ")", pdf);
			Assert.Contains("(Date: " + DateTime.Now.ToString("yyyy-MM-dd") + ")", pdf);
		}

		[Fact]
		public void CoverPageOutsideTheCoverPagesFolderIsRefused()
		{
			File.WriteAllText(TestEnv.AppDir + "outside.doc", "{\\rtf1 secret}");
			SentItem item = Item("tif", "II*");
			// Tries both forward and backward slashes as path separators when stepping up out of
			// the CoverPages folder.
			foreach (string name in new[] { "../outside.doc", "..\\outside.doc" })
			{
				item.CoverPage = name;
				ApplicationException refused = Assert.Throws<ApplicationException>(() => MachineUtils.PrepareGalraNoCoverPage(item));
				Assert.Equal("Cover page is not located in the cover pages folder", refused.Message);
			}
		}

		[Fact]
		public void ReportIsConvertedForWord()
		{
			string report = TestEnv.Root + "letter.rpt";
			File.WriteAllText(report, "Dear Dr Smith\nResults {attached}");
			// Plain text is expected to be wrapped as RTF: a newline becomes \par and braces are
			// escaped, since RTF treats bare braces as groups.
			Assert.True(CryServStatic.ConvertToMSWord(report, TestEnv.Root + "letter.doc"));
			string doc = File.ReadAllText(TestEnv.Root + "letter.doc");
			Assert.StartsWith(@"{\rtf1", doc);
			Assert.Contains(@"Dear Dr Smith\par Results \{attached\}", doc);
		}
	}
}
