/*
 * Tags exceptions with a short Source code for the fax stage where they arose, maps that code to a
 * job status and message, and logs exceptions to the event log and diagnostics. NewErr creates the
 * tagged exception, and HandleAppErr reads the tag later to update the FaxJob.
 */
using System;
using System.Reflection;

namespace GalraNo.Faxing.FaxInterface
{
	public static class FaxErrors
	{
		/// <summary>
		/// Each constant is used both as the Source set by NewErr and as a case label in
		/// HandleAppErr, so changing a value changes both ends.
		/// </summary>
		public const string DocSubmit = "DocSub";
		public const string DocPrepare = "DocCov";
		public const string DocXmlize = "DocXml";
		public const string ProtusSend = "PtsSnd";
		public const string ProtusCheck = "PtsChk";
        
		/// <summary>
		/// Uses Ngdiags and the host eventLog to publish the exception
		/// </summary>
		/// <param name="ex">exception that occurred</param>
		/// <param name="mb">method base in which the exception occurred</param>
		public static void PublishException(Exception ex, MethodBase mb)
		{
			try
			{
				// Any failure while logging is swallowed, so reporting an error never throws from
				// the error path.
				WindowsEventLogging.LogException(ex);
				NgDiags.Debug(mb, ex);
			}
			catch
			{}
		}

		public static ApplicationException NewErr(string source, string info)
		{
			var appEx = new ApplicationException(info);
			// HandleAppErr switches on Source, so an exception whose Source is not one of the
			// constants falls through to the generic status.
			appEx.Source = source;
			return appEx;
		}
        
		public static void HandleAppErr(Exception error, FaxJob job)
		{
			if(error == null) throw new ArgumentNullException("error");
			if(job == null) throw new ArgumentNullException("job");

			if(error.Source != null)
			{
				// Document stage errors (submit, convert, Xmlize) abort the job. Server send and
				// check errors leave it submission_failure.
				switch(error.Source)
				{
					case DocSubmit:
						job.UpdateStatus(FaxStatus.document_error, "Error submitting document -- " + error.Message, job.ServerRefId);
						return;
					case DocPrepare:
						job.UpdateStatus(FaxStatus.document_error, "Error converting document -- " + error.Message, job.ServerRefId);
						return;
					case DocXmlize:
						job.UpdateStatus(FaxStatus.document_error, "Error while Xmlizing data -- " + error.Message, job.ServerRefId);
						return;
					case ProtusSend:
						job.UpdateStatus(FaxStatus.submission_failure, "Couldn't submit fax job to MyFax server -- " + error.Message, job.ServerRefId);
						return;
					case ProtusCheck:
						job.UpdateStatus(FaxStatus.submission_failure, "Couldn't check fax status from MyFax server -- " + error.Message, job.ServerRefId);
						return;
				}
			}

			// Reached for a null Source or any Source not listed above: the job becomes
			// submission_failure with the raw message.
			job.UpdateStatus(FaxStatus.submission_failure, error.Message, job.ServerRefId);
		}
	}

	/// <summary>
	/// Fax Engine Exception type
	/// </summary>
	[Serializable]
	public class FaxEngineException : Exception
	{
		public FaxEngineException () : base() {}

		public FaxEngineException (string message) : base(message) {}

		public FaxEngineException (string message, Exception innerException) : base (message, innerException) {}

		/// <summary>
		/// The serialization constructor lets this [Serializable] exception be rebuilt when it is
		/// deserialized.
		/// </summary>
		protected FaxEngineException (System.Runtime.Serialization.SerializationInfo info,
		                              System.Runtime.Serialization.StreamingContext context) : base(info,context) {}

	}
}
