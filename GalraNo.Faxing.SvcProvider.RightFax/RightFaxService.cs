/*
 * Wraps the RightFax COM server object: opening and closing sessions, building a fax with
 * addressing fields, cover notes and attachments, submitting it, and polling its state by handle.
 * A submit stores the returned handle in _FaxHandle, and IsFaxDone reads that handle back to fetch
 * the fax and cache its status and description. DisconnectFromServer resets both handle and cached
 * status through Initialize, so FaxHandle must be read before disconnecting. RightFaxCoverPage
 * carries the recipient and sender fields copied from a SentItem onto the fax.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using RFCOMAPILib;
using GalraNo.Faxing.FaxInterface;

namespace GalraNo.Faxing.SvcProvider.RightFax
{
	internal class RightFaxService : IDisposable
	{
        /// <summary>
        /// COM server object created once in the constructor and reused for every session;
        /// ServerName, authentication mode and credentials are reassigned on each connect.
        /// </summary>
        private FaxServerClass _faxRFServer;
        /// <summary>
        /// Last fax status seen by IsFaxDone; it and _currentStatusDetail change only when the
        /// server reports a different status.
        /// </summary>
        private FaxStatusType _currentStatus;
        private string _currentStatusDetail = string.Empty;
        /// <summary>
        /// Handle of the tracked fax, set by SubmitFax or IsFaxDone(int) and reset to 0 by
        /// Initialize.
        /// </summary>
        private int _FaxHandle;
        /// <summary>
        /// Guards CloseServer, so disconnecting twice, or before any connect, does nothing.
        /// </summary>
        private bool _fConnected;

        public RightFaxService()
        {
            lock (this)
            {
                RightFaxParams.Initialize(true);
                _faxRFServer = new FaxServerClass();
                NgDiags.Debug(MethodInfo.GetCurrentMethod(), "Version=" + _faxRFServer.Version);
            }
        }

        /// <summary>
        /// Closes any open session but keeps the COM object; DisconnectFromServer does nothing when
        /// not connected.
        /// </summary>
        public void Dispose()
        {
            lock(this)
            {
                if(_faxRFServer != null)
                    this.DisconnectFromServer();
            }
        }
		
        public FaxStatusType Status
        {
            get { return _currentStatus; }
        }

        public string StatusDetail
        {
            get { return _currentStatusDetail; }
        }

        public int FaxHandle
        {
            get { return _FaxHandle; }
        }

        /// <summary>
        /// Fetches the fax for the current handle from the server on every read instead of using a
        /// cached value.
        /// </summary>
        public FaxErrorCodeType Error
        {
            get
            {
                Fax fax = _faxRFServer.get_Fax(_FaxHandle);
                return fax.FaxErrorCode;
            }
        }

        /// <summary>
        /// Takes the user id and password from RightFaxParams, whereas the overload below takes
        /// them from the caller. Both close any prior session first, and both set credentials only
        /// when NT authentication is off.
        /// </summary>
        public void ConnectToServer()
        {
            lock (this)
            {
                DisconnectFromServer();
                _faxRFServer.ServerName = RightFaxParams.ServerName;

                if (RightFaxParams.NTAuthentication)
                {
                    _faxRFServer.UseNTAuthentication = BoolType.True;
                }
                else
                {
                    _faxRFServer.UseNTAuthentication = BoolType.False;
                    _faxRFServer.AuthorizationUserID = RightFaxParams.AuthorizationUserID;
                    _faxRFServer.AuthorizationUserPassword = RightFaxParams.AuthorizationUserPassword;
                }

                _faxRFServer.Protocol = CommunicationProtocolType.cpTCPIP;
                _faxRFServer.OpenServer();
                _fConnected = true;
            }
        }

        public void ConnectToServer(string userId, string password)
        {
            lock (this)
            {
                DisconnectFromServer();

                _faxRFServer.ServerName = RightFaxParams.ServerName;
                if (RightFaxParams.NTAuthentication)
                {
                    _faxRFServer.UseNTAuthentication = BoolType.True;
                }
                else
                {
                    _faxRFServer.UseNTAuthentication = BoolType.False;
                    _faxRFServer.AuthorizationUserID = userId;
                    _faxRFServer.AuthorizationUserPassword = password;
                }
                _faxRFServer.Protocol = CommunicationProtocolType.cpTCPIP;
                _faxRFServer.OpenServer();
                _fConnected = true;
            }
        }

        /// <summary>
        /// Also calls Initialize, so after a disconnect FaxHandle reads 0 and the cached status is
        /// cleared.
        /// </summary>
        public void DisconnectFromServer()
        {
            if (_fConnected)
            {
                _faxRFServer.CloseServer();
                Initialize();
                _fConnected = false;
            }
        }

        public Fax CreateFax()
        {
            lock (this)
            {
                Fax fax = (Fax)_faxRFServer.get_CreateObject(CreateObjectType.coFax);
                return fax;
            }
        }

        public void AddFaxPage(Fax fax, string sDocument)
        {
            lock (this)
            {
                // The extension check ignores case, so .pdf and .PDF alike need the server's PDF
                // module licence; without it a DocCov error is thrown before anything is attached.
                if (Path.GetExtension(sDocument).ToUpper() == ".PDF" &&
                    _faxRFServer.ServerInfo.IsPDFModuleLicensed == BoolType.False)
                {
                    throw FaxErrors.NewErr("DocCov", "RightFax PDF Module is NOT Licensed !!");
                }

                NgDiags.Debug(MethodInfo.GetCurrentMethod(), sDocument);
                fax.Attachments.Add(sDocument, BoolType.False);
            }
        }

        /// <summary>
        /// Copies addressing fields only; whether the cover sheet is used is set by the caller
        /// through HasCoversheet.
        /// </summary>
        public void AddFaxCoversheet(Fax fax, RightFaxCoverPage cover)
        {
            lock (this)
            {
                fax.ToName = cover.ToName;
                fax.ToFaxNumber = cover.ToFaxNumber;
                fax.ToCompany = cover.ToCompany;
                fax.FromName = cover.FromName;
                fax.FromFaxNumber = cover.FromFaxNumber;
                fax.FromVoiceNumber = cover.FromPhoneNumber;
                int i = 1;

                // Notes are wrapped into segments near 69 characters and stored as cover sheet
                // note lines numbered from 1.
                object[] covNotes = DivideStringIntoLineSegments(cover.Notes, 69);
                foreach (String covNote in covNotes)
                {
                    fax.set_CoverSheetNotes(i, covNote);
                    i++;
                }

                fax.UserComments = cover.NgFaxId;
            }
        }

        /// <summary>
        /// Stores the handle from Send in _FaxHandle as well as returning it, so FaxHandle and the
        /// parameterless IsFaxDone refer to this fax.
        /// </summary>
        public int SubmitFax(Fax fax)
        {
            int nFaxHandle = 0;

            lock (this)
            {
                fax.Send();
                nFaxHandle = fax.Handle;
                _FaxHandle = nFaxHandle;
            }
            return nFaxHandle;
        }

        /// <summary>
        /// Returns true only for an acknowledged or received-success status whose error code is OK.
        /// In-progress statuses return false; a deleted fax, or any other status with an error code
        /// other than OK, throws from ProcessErrors; remaining statuses with an OK error code
        /// return false.
        /// </summary>
        public bool IsFaxDone()
        {
            bool isFaxDone = false;
            lock (this)
            {
                NgDiags.Debug(MethodInfo.GetCurrentMethod(), ">> FaxHandle = {0}", _FaxHandle);
                Fax fax = _faxRFServer.get_Fax(_FaxHandle);
                // Status and description are cached only on a change, so StatusDetail keeps the
                // description from the last change.
                if (_currentStatus != fax.FaxStatus)
                {
                    Logger.Internal(MethodInfo.GetCurrentMethod(), "ID = " + fax.Handle + " STATUS = " + fax.FaxStatus + " ERR = " + fax.FaxErrorCode);
                    _currentStatus = fax.FaxStatus;
                    _currentStatusDetail = fax.StatusDescription;
                }

                if (fax.IsDeleted == BoolType.True)
                {
                    isFaxDone = true;
                    ProcessErrors(fax);
                }
                else
                {
                    switch (fax.FaxStatus)
                    {
                        case FaxStatusType.cmFaxSendInProgress:
                        case FaxStatusType.cmFaxReceiveInProgress:
                            break;

                        case FaxStatusType.cmFaxStatusAck:
                        case FaxStatusType.cmFaxReceiveSuccess:
                            // Indicates acknowledgment receipt (succeeded).
                            isFaxDone = true;
                            ProcessErrors(fax);
                            break;

                        case FaxStatusType.cmFaxStatusNotAck:
                        default:
                            NgDiags.Debug(MethodInfo.GetCurrentMethod(), ">> Status = {0}   Error={1}", fax.FaxStatus, fax.FaxErrorCode);
                            ProcessErrors(fax);
                            break;
                     }
                }
            }
            return isFaxDone;
        }

        /// <summary>
        /// Throws ApplicationException, with the message "Fax deleted by user." for a deleted fax
        /// or the error code's name when it is not cmFaxOk; otherwise returns normally.
        /// </summary>
        private void ProcessErrors(Fax fax)
        {
            if (fax.IsDeleted == BoolType.True)
            {
                throw new System.ApplicationException("Fax deleted by user.");
            }

            if (fax.FaxErrorCode != FaxErrorCodeType.cmFaxOk)
            {
                throw new System.ApplicationException(fax.FaxErrorCode.ToString());
            }
        }

        /// <summary>
        /// Replaces the tracked handle before polling, so a check still works after
        /// DisconnectFromServer has reset the handle to 0.
        /// </summary>
        public bool IsFaxDone(int faxHandle)
        {
            _FaxHandle = faxHandle;
            return IsFaxDone();
        }

        /// <summary>
        /// Setting cmFaxNone makes the next IsFaxDone treat whatever status the server reports,
        /// other than cmFaxNone, as a change and cache it.
        /// </summary>
        public void Initialize()
        {
            _currentStatus = FaxStatusType.cmFaxNone;
            _FaxHandle = 0;
        }

        /// <summary>
        /// Greedy word wrap: a word joins the current line unless line length plus word length
        /// reaches nThreshold, with the joining space not counted. With 69, a 60-character line and
        /// a 9-character word give 69, so the word starts a new line; an 8-character word gives 68
        /// and is appended after a space, making a 69-character line. Empty notes give an empty
        /// array, and null notes throw on Split.
        /// </summary>
        private object[] DivideStringIntoLineSegments(string sNotes, int nThreshold)
        {
            //I just assume, for now, that no single word is longer than 69 characters long
            string[] theWords = sNotes.Split(' ');
            string sBuffer = "";
            ArrayList arBuffers = new ArrayList();
            foreach (string theWord in theWords)
            {
                if ((sBuffer.Length + theWord.Length) >= nThreshold)
                {
                    arBuffers.Add(sBuffer);
                    sBuffer = theWord;
                }
                else
                {
                    if (sBuffer.Length > 0)
                    {
                        sBuffer += " ";
                    }
                    sBuffer += theWord;
                }
            }
            if (sBuffer.Length > 0)
            {
                arBuffers.Add(sBuffer);
            }
            return arBuffers.ToArray();
        }
    }

    /// <summary>
    /// Holder of cover sheet fields, filled once from a SentItem; AddFaxCoversheet copies them onto
    /// a fax.
    /// </summary>
    internal class RightFaxCoverPage
    {
        string _ToFaxNumber;
        string _FromFaxNumber;
        string _ToName;
        string _ToCompany;
        string _FromPhoneNumber;
        string _FromName;
        string _Notes;
        string _NgFaxId;

        #region Properties

        public string ToFaxNumber
        {
            set { _ToFaxNumber = value; }
            get { return _ToFaxNumber; }
        }

        public string FromFaxNumber
        {
            set { _FromFaxNumber = value; }
            get { return _FromFaxNumber; }
        }

        public string FromPhoneNumber
        {
            set { _FromPhoneNumber = value; }
            get { return _FromPhoneNumber; }
        }

        public string ToName
        {
            set { _ToName = value; }
            get { return _ToName; }
        }

        public string ToCompany
        {
            set { _ToCompany = value; }
            get { return _ToCompany; }
        }

        public string FromName
        {
            set { _FromName = value; }
            get { return _FromName; }
        }

        public string Notes
        {
            set { _Notes = value; }
            get { return _Notes; }
        }

        public string NgFaxId
        {
            set { _NgFaxId = value; }
            get { return _NgFaxId; }
        }
        #endregion

        /// <summary>
        /// Recipient fields, notes and id come from the item, while both sender numbers come from
        /// ServerParams: FaxFromPhoneNumber becomes the fax number and FromTelephoneNumber the
        /// voice number.
        /// </summary>
        public RightFaxCoverPage(SentItem item)
        {
            _ToFaxNumber = item.FaxNo;
            _ToName = item.SentTo;
            _ToCompany = item.SentToCompany;
            _FromFaxNumber = ServerParams.FaxFromPhoneNumber;
            _FromPhoneNumber = ServerParams.FromTelephoneNumber;
            _FromName = item.SentFrom;
            _Notes = item.CoverSheetNotes;
            _NgFaxId = item.NgFaxId;
        }
    }
}
