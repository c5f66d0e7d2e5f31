/*
 * Tests of FmiFile, which reads and writes fax .fmi files. They cover keys read from the sections,
 * values saved and read back, the record id and type taken from the document sections, and the
 * errors for a missing id, number or file. Write stores each file under TestEnv.Root with CRLF
 * line ends, as Faxes.Drop does.
 */
using System;
using System.IO;
using GalraNo.Faxing.FaxInterface;
using Xunit;

namespace GalraNo.Faxing.Tests
{
	public class FmiFileTests
	{
		public FmiFileTests()
		{
			TestEnv.Initialize();
		}

		private static string Write(string name, string text)
		{
			string path = TestEnv.Root + name;
			File.WriteAllText(path, text.Replace("\n", "\r\n"));
			return path;
		}

		[Fact]
		public void FmiIsReadAndSavedBack()
		{
			// Section and key names match whatever their case.
			string path = Write("read.fmi",
				"[Fax]\nUniqueId=6f1c0d2e-1111-4222-8333-944455556666\nCoverPage=cover.doc\nFileType=TIF\n" +
				"[from]\nusername=Front desk\nUserCompany=Clinic\n" +
				"[To]\nFaxName=Dr Smith\nFaxCompany=Lab\nFaxNumber=(555) 123-4567\nFaxComments=Results\nDialAreaCode=yes\n" +
				"[PatientRecord]\nRecordID=R1\nRecordType=Chart\n");

			FmiFile fmi = new FmiFile(path, true);
			Assert.Equal("6f1c0d2e-1111-4222-8333-944455556666", fmi.NgFaxId);
			Assert.Equal("Front desk", fmi.FromName);
			Assert.Equal("(555) 123-4567", fmi.ToFaxNumber);
			// DialAreaCode=yes is expected to read as true. UserAreaCodeRules, absent from the
			// file, reads as false.
			Assert.True(fmi.DialAreaCode);
			Assert.False(fmi.UserAreaCodeRules);
			Assert.Equal("R1", fmi.DocID);
			Assert.Equal("Chart", fmi.DocType);

			fmi.ToFaxNumber = "5559876543";
			fmi.UserAreaCodeRules = true;
			fmi.ToName = "Dr Jones";
			// Save is expected to keep values that were not changed, such as FromCompany, and to
			// write the flag as UseAreaCodeRules=Yes.
			fmi.Save(path);

			FmiFile back = new FmiFile(path, false);
			Assert.Equal("5559876543", back.ToFaxNumber);
			Assert.Equal("Dr Jones", back.ToName);
			Assert.True(back.UserAreaCodeRules);
			Assert.Equal("Clinic", back.FromCompany);
			Assert.Contains("UseAreaCodeRules=Yes", File.ReadAllText(path));
		}

		[Fact]
		public void DocumentSectionsGiveTheRecordType()
		{
			string head = "[Fax]\nUniqueId=1\n[To]\nFaxNumber=5551234567\n";
			FmiFile patDoc = new FmiFile(Write("patdoc.fmi", head + "[PatDoc]\nPatDocID=D7\n[PatMed]\nPatMedID=M7\n"), false);
			FmiFile patMed = new FmiFile(Write("patmed.fmi", head + "[PatMed]\nPatMedID=M8\n"), false);
			FmiFile both = new FmiFile(Write("both.fmi", head + "[PatDoc]\nPatDocID=D9\n[PatientRecord]\nRecordID=R9\nRecordType=Lab\n"), false);
			FmiFile none = new FmiFile(Write("none.fmi", head + "[PatDoc]\n"), false);

			// As expected here, PatDoc takes precedence over PatMed when both are present.
			// PatientRecord takes precedence over PatDoc, and its RecordType replaces the fixed
			// type name.
			Assert.Equal(new[] { "D7", "Document" }, new[] { patDoc.DocID, patDoc.DocType });
			Assert.Equal(new[] { "M8", "Medication" }, new[] { patMed.DocID, patMed.DocType });
			Assert.Equal(new[] { "R9", "Lab" }, new[] { both.DocID, both.DocType });
			// A section without its id key gives an empty id and type. A missing FaxName is
			// expected to read as (No Name).
			Assert.Equal(new[] { "", "" }, new[] { none.DocID, none.DocType });
			Assert.Equal("(No Name)", none.ToName);
		}

		[Fact]
		public void MissingIdNumberOrFileIsRefused()
		{
			Exception noId = Assert.Throws<ApplicationException>(() => new FmiFile(Write("noid.fmi", "[To]\nFaxNumber=5551234567\n"), false));
			Assert.Contains("missing the unique fax id", noId.Message);
			Exception noNumber = Assert.Throws<ApplicationException>(() => new FmiFile(Write("nonumber.fmi", "[Fax]\nUniqueId=2\n[To]\nFaxName=X\n"), false));
			Assert.Contains("missing a fax number", noNumber.Message);
			Assert.Throws<FileNotFoundException>(() => new FmiFile(TestEnv.Root + "absent.fmi", false));
			// An FmiFile made without a file is expected to refuse Save with an
			// ApplicationException.
			Assert.Throws<ApplicationException>(() => new FmiFile().Save(TestEnv.Root + "absent.fmi"));
		}
	}
}
