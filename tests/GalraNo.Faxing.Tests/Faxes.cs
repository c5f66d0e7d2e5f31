using System;
using System.IO;
using GalraNo.Faxing.FaxInterface;

namespace GalraNo.Faxing.Tests
{
	/// <summary>Writes faxes the way a client drops them into a queue.</summary>
	public static class Faxes
	{
		/// <summary>Writes &lt;id&gt;.&lt;ext&gt; and then &lt;id&gt;.fmi into the folder; gives the id.</summary>
		public static string Drop(string folder, string ext, string number, string extraFmi = "", string id = null)
		{
			id = id ?? Guid.NewGuid().ToString();
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, id + "." + ext), ext == "rtf" ? @"{\rtf1\ansi Lab results\par Page one}" : "II*\0 fax page " + ext);
			File.WriteAllText(Path.Combine(folder, id + ".fmi"),
				("[Fax]\nUniqueId=" + id + "\nFileType=" + ext + "\n[From]\nUserName=Front desk\nUserCompany=Main Street Clinic\n" +
				 "[To]\nFaxName=Dr Smith\nFaxCompany=Lab\nFaxNumber=" + number + "\n" + extraFmi).Replace("\n", "\r\n"));
			return id;
		}

		/// <summary>A job of the shared queue read from a dropped fax, as the scheduler reads it.</summary>
		public static FaxJob Job(string ext, string number, string extraFmi = "")
		{
			string id = Drop(TestEnv.QueueFolder, ext, number, extraFmi);
			FaxJob job = FaxJob.NewJob((FaxQueue)WorkingFolders.FaxQueues[0], id + ".fmi");
			job.FMIFileInfo.Initialize(job.QueueFolder + job.FMIFileName, false);
			return job;
		}
	}
}
