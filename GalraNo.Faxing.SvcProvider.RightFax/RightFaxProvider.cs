/*
 * Sends faxes and polls their delivery through a RightFax server, or fakes both steps when
 * FaxUtils reports emulation mode. Send prepares the documents and page count, then hands off to
 * EmulateSend or ExecuteSend; CheckStatus likewise picks EmulateCheckStatus or ExecuteCheckStatus.
 * Both real paths share one RightFaxService held for the provider's lifetime, connect with the
 * credentials carried in ItemStatus, and disconnect in their finally blocks, so no session
 * outlives a call. The ServerRefId written by a real send is the fax handle that a later status
 * check parses back to an int.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using GalraNo.Faxing.FaxInterface;
using RFCOMAPILib;

namespace GalraNo.Faxing.SvcProvider.RightFax
{
	public class RightFaxProvider : IFaxSvcProvider, IDisposable
	{
		#region Members
		/// <summary>
		/// Single service wrapper reused by every send and status check; its tracked fax handle and
		/// cached status are overwritten by each call, and StopProvider or Dispose releases it.
		/// </summary>
		private RightFaxService _rfSvc;
		#endregion

		public RightFaxProvider()
		{
			_rfSvc = new RightFaxService();
		}

		/// <summary>
		/// Fills status with the submission result; PrepareFaxDoc runs first so NumberOfPages is
		/// set before either send path. Any exception is logged with its type name and rethrown
		/// with a bare throw, so the caller keeps the original stack trace, and LeaveScope runs in
		/// every case.
		/// </summary>
		public void Send (SentItem item, ref ItemStatus status)
		{
			try
			{
				NgDiags.EnterScope(MethodInfo.GetCurrentMethod());
				Trigger_FaxProviderEvent("preparing document ... " + item.NgFaxId);

				// Prepare the fax documents accordingly
				int nPages;
				MachineUtils.PrepareFaxDoc(item, out nPages);
				item.NumberOfPages = nPages;
				if(FaxUtils.IsModeEmulation())
					EmulateSend(item, ref status);
				else
					ExecuteSend(item, ref status);
			
				Trigger_FaxProviderEvent("Submitting RightFax fax ... " + item.NgFaxId);
			}
			catch(Exception e)
			{
				NgDiags.Debug(MethodInfo.GetCurrentMethod(), e.GetType().FullName + " -- Unwinding stack ");
				throw;
			}
			finally
			{
				NgDiags.LeaveScope(MethodInfo.GetCurrentMethod());
			}
		}

		/// <summary>
		/// Returns true once the fax has reached a final state, delivered or failed, and false
		/// while it is still pending; in emulation mode it always reports delivered.
		/// </summary>
		public bool CheckStatus(ref ItemStatus status)
		{
			Trigger_FaxProviderEvent("checking RightFax fax status ... " + status.ServerRefId);


			if(FaxUtils.IsModeEmulation())
			{
				NgDiags.Debug(MethodInfo.GetCurrentMethod(), " - Rightfax EMULATION mode");
				return EmulateCheckStatus(ref status);
			}
			else
				return ExecuteCheckStatus(ref status);
		}

		/// <summary>
		/// Closes any open session before disposing the service; DisconnectFromServer checks a
		/// connected flag, so the disconnect inside the service's Dispose does not close a second
		/// time.
		/// </summary>
		public void StopProvider ()
		{
			_rfSvc.DisconnectFromServer();
			_rfSvc.Dispose();
		}

		public void SetAsMaster ()
		{
			NgDiags.Debug(MethodInfo.GetCurrentMethod(), "I am the master of this world");
		}

		public event FaxSvcProviderEventDelegate FaxProviderEvent;

		#region Utility Private Functions

		/// <summary>
		/// Submits nothing: it only logs the cover page and each attachment, numbered from 1, then
		/// reports success with a generated numeric id as ServerRefId.
		/// </summary>
		private void EmulateSend(SentItem item, ref ItemStatus status)
		{
			NgDiags.EnterScope(MethodInfo.GetCurrentMethod());
			try
			{
				NgDiags.Debug(MethodInfo.GetCurrentMethod(), "Rightfax EMULATION mode");
				if(item.CoverPage.Length > 0)
					NgDiags.Debug(MethodInfo.GetCurrentMethod(), "Coverpage is " + item.CoverPage);

				int counter = 1;
				foreach(string s in item.Documents)
				{
					NgDiags.Debug(MethodInfo.GetCurrentMethod(), "Attachment[" + counter + "] " + s);
					counter++;
				}

				status.Status = FaxStatus.submitted;
				status.StatusInfo = "RightFax fax submission success";
				status.ServerRefId = GenerateNumber.GenerateNumericIDValue().ToString();
			}
			finally  
			{
				NgDiags.LeaveScope(MethodInfo.GetCurrentMethod());
			}
		}

		/// <summary>
		/// Each send opens its own session with the user id and password from status, and
		/// Initialize clears the handle and cached status left by any earlier call.
		/// </summary>
		private void ExecuteSend(SentItem item, ref ItemStatus status)
		{
			try
			{
				NgDiags.EnterScope(MethodInfo.GetCurrentMethod());

				_rfSvc.ConnectToServer(status.UserId, status.Password);
				_rfSvc.Initialize();

				Fax fax = _rfSvc.CreateFax();
				int nPages = 1; // At the start we have already 1 cover page

				// Server cover sheet is used only when GalraNo cover pages are off and a file
				// name was given; otherwise the addressing fields are still filled but
				// HasCoversheet stays false.
				if(ServerParams.UseGalraNoCoverPage == false && item.CoverPage.Length > 0)
				{
					NgDiags.Debug(MethodInfo.GetCurrentMethod(), "Old coversheet page " + fax.FCSFilename + " Original was " + fax.OriginalFCSFilename);
					fax.FCSFilename = item.CoverPage;
					NgDiags.Debug(MethodInfo.GetCurrentMethod(), "Include coversheet page " + fax.FCSFilename + " Original was " + fax.OriginalFCSFilename);

					_rfSvc.AddFaxCoversheet(fax, new RightFaxCoverPage(item));
					fax.HasCoversheet = BoolType.True;
				}
				else
				{
					_rfSvc.AddFaxCoversheet(fax, new RightFaxCoverPage(item));
					fax.HasCoversheet = BoolType.False;
				}

				// If the GalraNo Control for the coverpages is enabled. This means that we need to validate the cover page
				if(ServerParams.UseGalraNoCoverPage == true &&
					item.CoverPage != string.Empty)
				{
					if(System.IO.File.Exists(System.AppDomain.CurrentDomain.BaseDirectory + "CoverPages\\" + item.CoverPage) == true)
					{
						FileInfo fi = new FileInfo(System.AppDomain.CurrentDomain.BaseDirectory + "CoverPages\\" + item.CoverPage);
						string extension = fi.Extension;
						if(extension.ToLower() == ".doc" || extension.ToLower() == ".docx")
						{
							// Need to substitute tokens inside the cover page
							string newName = MachineUtils.PrepareGalraNoCoverPage(item);
							_rfSvc.AddFaxPage(fax, newName);
							nPages++; // Add the GalraNo cover page
						}
						else
						{
							Logger.Error(MethodInfo.GetCurrentMethod(), "Invalid cover page " + System.AppDomain.CurrentDomain.BaseDirectory + "CoverPages\\" + item.CoverPage + " must be a word document");
							item.CoverPage = string.Empty;
						}
					}
					else
					{
						// Log missing cover page
						Logger.Error(MethodInfo.GetCurrentMethod(), "Cover page " + System.AppDomain.CurrentDomain.BaseDirectory + "CoverPages\\" + item.CoverPage + " not found, fax will be sent with out it" );
						item.CoverPage = string.Empty;
					}
				}

				NgDiags.Debug(MethodInfo.GetCurrentMethod(), "Sending " + item.Documents.Length + " attachments");				
				// Attachments are added in array order, after the GalraNo cover page when one was
				// attached.
				foreach(string doc in item.Documents)
				{
					NgDiags.Debug(MethodInfo.GetCurrentMethod(), "Attachment -- " + doc);
					_rfSvc.AddFaxPage(fax, doc);
					nPages++;			
				}

				// Submit the fax
				_rfSvc.SubmitFax(fax);
			
				status.Status = FaxStatus.submitted;
				status.StatusInfo = "RightFax fax submission success";
				// Read here, before the finally block, because DisconnectFromServer calls
				// Initialize, which resets FaxHandle to 0.
				status.ServerRefId = _rfSvc.FaxHandle.ToString();
			}
			catch(COMException exc)
			{
				// COM failures are logged with the error code in hex and decimal. The two codes
				// tested below become a login-failure or a wrong-password error, the login message
				// depending on whether NT authentication is configured; any other code is rethrown
				// as a DocSubmit error carrying the COM message.
				NgDiags.Debug(MethodInfo.GetCurrentMethod(), "OhNo! COMException -- [0x{0}]  [{1}]", exc.ErrorCode.ToString("x"), exc.ErrorCode);
				if(exc.InnerException != null)
					NgDiags.Debug(MethodInfo.GetCurrentMethod(), "OhNo! Inner Exception -- {0}", exc.InnerException.ToString());

				if(exc.ErrorCode == -2147211601)
				{
					FaxErrors.PublishException(exc, MethodInfo.GetCurrentMethod());
					if(RightFaxParams.NTAuthentication)
						throw FaxErrors.NewErr(FaxErrors.DocSubmit, "NT login authentication failure");
					else
						throw FaxErrors.NewErr(FaxErrors.DocSubmit, "RightFax authentication login failure");
				}
				else
				if(exc.ErrorCode == -2147211602)
				{
					FaxErrors.PublishException(exc, MethodInfo.GetCurrentMethod());
					throw FaxErrors.NewErr(FaxErrors.DocSubmit, "Wrong Password");
				}
				else
				{
					// Log a more general error information
					FaxErrors.PublishException(exc, MethodInfo.GetCurrentMethod());
					throw FaxErrors.NewErr(FaxErrors.DocSubmit, exc.Message);
				}
			}
			catch(Exception e)
			{
				// Log a more general error information
				FaxErrors.PublishException(e, MethodInfo.GetCurrentMethod());
				// Any other failure, such as the unlicensed-PDF error thrown by AddFaxPage, is
				// published and rewrapped as a DocSubmit error with the same message.
				throw FaxErrors.NewErr(FaxErrors.DocSubmit, e.Message);
			}
			finally  
			{
				// Runs on success and failure alike, so no session is left open between calls.
				_rfSvc.DisconnectFromServer();
				NgDiags.LeaveScope(MethodInfo.GetCurrentMethod());
			}
		}

		/// <summary>
		/// Always reports delivered and returns true, so an emulated fax completes on its first
		/// check.
		/// </summary>
		private bool EmulateCheckStatus(ref ItemStatus status)
		{
			NgDiags.EnterScope(MethodInfo.GetCurrentMethod());
			try
			{
				status.Status = FaxStatus.delivered;
				status.StatusInfo = "RightFax fax delivery success";
			}
			finally  
			{
				NgDiags.LeaveScope(MethodInfo.GetCurrentMethod());
			}
			return true;
		}

		private bool ExecuteCheckStatus(ref ItemStatus status)
		{
			NgDiags.EnterScope(MethodInfo.GetCurrentMethod());

			bool isFaxComplete = false;
			try
			{
				if(status.ServerRefId == string.Empty)
					NgDiags.Debug(MethodInfo.GetCurrentMethod(), " -- ServerRefId is empty");
				
				// An empty or non-numeric ServerRefId makes int.Parse throw; the catch below then
				// records a delivery failure instead of letting the exception escape.
				int nFaxHandle = int.Parse(status.ServerRefId);
				_rfSvc.ConnectToServer(status.UserId, status.Password);
				// IsFaxDone throws when the server reports the fax deleted or an error code other
				// than OK, and those cases land in the catch. While the fax is pending, only
				// StatusInfo is refreshed with the server's description and Status is left
				// unchanged.
				if (_rfSvc.IsFaxDone(nFaxHandle))
				{
					status.Status = FaxStatus.delivered;
					status.StatusInfo = "Fax delivery successful";
					isFaxComplete = true;
				}
				else
				{
					status.StatusInfo = _rfSvc.StatusDetail;
				}
			}
			catch(Exception e)
			{
				// Every failure is treated as final: status becomes deliver_failure and true is
				// returned, so the item counts as complete.
				FaxErrors.PublishException(e, MethodInfo.GetCurrentMethod());
				status.Status = FaxStatus.deliver_failure;
				status.StatusInfo = "Fax delivery failed (" + e.Message + ")";
				isFaxComplete = true;
			}
			finally  
			{
				_rfSvc.DisconnectFromServer();
				NgDiags.LeaveScope(MethodInfo.GetCurrentMethod());
			}
			return isFaxComplete;
		}

		private void Trigger_FaxProviderEvent(string message)
		{
			// The event is null when nothing has subscribed; in that case progress messages are
			// simply dropped.
			if(FaxProviderEvent != null)
			{
				FaxProviderEvent(message);
			}
		}
		#endregion

		#region IDisposable Members

		/// <summary>
		/// Releases only the service; the service's own Dispose closes the session if one is still
		/// open.
		/// </summary>
		public void Dispose()
		{
			if(_rfSvc != null)
				_rfSvc.Dispose();
		}

		#endregion
	}
}
