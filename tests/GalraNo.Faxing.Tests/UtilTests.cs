/*
 * Checks fixed inputs against the library's account encryption, phone number cleaning and
 * formatting, file moving, log index and locked-file helpers.
 */
using System.Diagnostics;
using System.IO;
using GalraNo.Faxing.FaxInterface;
using Xunit;

namespace GalraNo.Faxing.Tests
{
	public class UtilTests
	{
		public UtilTests()
		{
			TestEnv.Initialize();
		}

		[Fact]
		public void AccountsRoundTripThroughEncryption()
		{
			string secret = CryptoUtil.EncryptAccount("emr-user");
			Assert.NotEqual("emr-user", secret);
			Assert.Equal("emr-user", CryptoUtil.DecryptAccount(secret));
			Assert.Equal("", CryptoUtil.DecryptAccount(CryptoUtil.EncryptAccount("")));
		}

		[Fact]
		public void PhoneNumbersAreCleanedAndFormatted()
		{
			// Only digits, commas and # survive cleaning, so the extension digit 9 is appended to
			// the number.
			Assert.Equal("55512345679", FaxUtils.CleanPhoneNumber("(555) 123-4567 ext.9"));
			Assert.Equal("9,5551234567#", FaxUtils.CleanPhoneNumber("9,555.123.4567#"));
			// Formatting goes by digit count: 7 digits, 10 digits, 11 starting with 1, and 11
			// whose last digit becomes an extension.
			Assert.Equal("123-4567", FaxUtils.FormatUSPhoneNumber("1234567"));
			Assert.Equal("(555) 123-4567", FaxUtils.FormatUSPhoneNumber("555.123.4567"));
			Assert.Equal("1 (555) 123-4567", FaxUtils.FormatUSPhoneNumber("15551234567"));
			Assert.Equal("(555) 123-4567 x8", FaxUtils.FormatUSPhoneNumber("55512345678"));
		}

		[Fact]
		public void FilesOfAFaxAreMovedByName()
		{
			string src = TestEnv.Root + "move-src/", dest = TestEnv.Root + "move-dest/";
			Directory.CreateDirectory(src);
			foreach (string name in new[] { "A.fmi", "A.TIF", "A.PDF", "A.fmf", "A.Cover.PDF", "B.tif" })
			{
				File.WriteAllText(src + name, name);
			}
			// dest is not created beforehand, so the call must create it. The .fmi and .tif files
			// are expected there, the PDFs and the .fmf are expected gone from both folders, and
			// B.tif stays.
			FaxUtils.MoveFilesByName(src, dest, "A", true);

			Assert.Equal(new[] { "B.tif" }, System.Array.ConvertAll(Directory.GetFiles(src), Path.GetFileName));
			Assert.True(File.Exists(dest + "A.fmi"));
			Assert.True(File.Exists(dest + "A.tif"));
			Assert.False(File.Exists(dest + "A.pdf"));
			Assert.False(File.Exists(dest + "A.fmf"));
		}

		[Fact]
		public void MaxIndexMovesOnPastAFullFile()
		{
			string dir = TestEnv.Root + "index/";
			Directory.CreateDirectory(dir);
			File.WriteAllText(dir + "Trace-0001.log", "x");
			File.WriteAllText(dir + "Trace-0003.log", "12345");
			// Trace-0003 holds 5 bytes. Under a limit of 10 its index 3 is returned, and under 4
			// the next index, 4. With no matching files the result is 0.
			Assert.Equal(3, FaxUtils.GetFileMaxIndex(dir, "Trace-", 10));
			Assert.Equal(4, FaxUtils.GetFileMaxIndex(dir, "Trace-", 4));
			Assert.Equal(0, FaxUtils.GetFileMaxIndex(dir, "Other-", 4));
		}

		[Fact]
		public void WaitingForALockedFileTimesOut()
		{
			string file = TestEnv.Root + "locked.tif";
			File.WriteAllText(file, "x");
			using (FileStream owner = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
			{
				Stopwatch watch = Stopwatch.StartNew();
				// While the file is held with FileShare.None, the wait gives up with null after at
				// least a second of its 1.5 s allowance.
				Assert.Null(FaxUtils.WaitForSharedFileRead(file, 1500));
				Assert.True(watch.ElapsedMilliseconds >= 1000);
			}
			using (FileStream free = FaxUtils.WaitForSharedFileRead(file, 1500))
			{
				Assert.NotNull(free);
			}
		}
	}
}
