/*
 * Takes a snapshot of a fax job as a serializable item for a provider and works out the number to
 * dial along the way. When EMR area-code rules are on, the number is cleaned and may get a leading
 * 1 and area-code resolution; in every case it then passes through the server's dialing rules. Any
 * final difference from the job's number is logged. Documents starts with the job's single
 * attachment path, which MachineUtils.PrepareFaxDoc later replaces with the file to send.
 */
using System;
using System.Collections;
using System.Reflection;

namespace GalraNo.Faxing.FaxInterface
{
    [Serializable]
    public class SentItem
    {
        public string NgFaxId;
        public string FaxQueueFolder;
        public string SentFrom;
        public string FaxNo;
        public string SentTo;
        public string SentToCompany;
        public string SentFromCompany;
        public string Subject;
        public string CoverSheetNotes;
        public string CoverPage;
        public string[] Documents;
        public string BillingCode;
        public PracticeData PracticeData;
        public LocationData LocationData;
        public int NumberOfPages;

        #region Constructors
        public SentItem(FaxJob job)
        {
            NgFaxId = job.FMIFileInfo.NgFaxId;
            FaxQueueFolder = job.QueueFolder;
            SentFrom = job.FMIFileInfo.FromName;
            if (ServerParams.ProcessEMRAreaCodeRules)
            {
                FaxNo = FaxUtils.CleanPhoneNumber(job.FMIFileInfo.ToFaxNumber);
                //Check if the calling code requested that we simply add a 1 to the beginning of the number.
                if (job.FMIFileInfo.DialAreaCode)
                {
                    //Only add 1 if we have a phone number, and the phone number does not already begin with a 1.
                    if (FaxNo.Length < 10)
                        NgDiags.Debug(MethodBase.GetCurrentMethod(), "Dial area code is true but the number is less then 10 digits");
                    else if (FaxNo[0] == '1')
                        NgDiags.Debug(MethodBase.GetCurrentMethod(), "Dial area code is true but the number already begins with 1");
                    else
                    {
                        // For example, the ten-digit 5551234567 becomes 15551234567. Writing it
                        // back to the job keeps the later comparison from treating the added 1
                        // alone as a change.
                        FaxNo = "1" + FaxNo;
                        job.FMIFileInfo.ToFaxNumber = FaxNo;
                        NgDiags.Debug(MethodBase.GetCurrentMethod(), "Dial area code is true so 1 was added at the beginning of the number");
                    }
                }
                if (job.FMIFileInfo.UserAreaCodeRules)
                {
                    // FaxNo is replaced outright by the number FaxJob resolves, so any earlier
                    // value is discarded.
                    FaxNo = job.ResolvedToFaxNumber();
                    NgDiags.Debug(MethodBase.GetCurrentMethod(), "Fax number " + job.FMIFileInfo.ToFaxNumber + ", resolved to number {0} after applying area code rules", FaxNo);
                }
            }
            else
            {
                FaxNo = FaxUtils.CleanPhoneNumber(job.FMIFileInfo.ToFaxNumber);
            }

            //Now see if number should be changed by a dialing rule.
            int ruleId = ServerParams.EvaluateDialingRule(FaxNo);

            // EvaluateDialingRule returns the matching rule id, where 0 or less means no rule
            // matched, and leaves the rewritten number in the shared
            // ServerParams.RuleEvaluatedNumber. That value is read right after, so no other
            // evaluation may run in between.
            if (ruleId > 0)
            {
                string previousNumber = FaxNo;
                FaxNo = ServerParams.RuleEvaluatedNumber;
                NgDiags.Debug(MethodBase.GetCurrentMethod(), "Fax number " + previousNumber + ", resolved number after dialing rule id {0} was applied is {1}", ruleId, FaxNo);
            }
            else
                NgDiags.Debug(MethodBase.GetCurrentMethod(), "Dialing rules did not apply to fax number {0}", FaxNo);

            // Compares against the job's stored number, so a change from cleaning, area-code rules
            // or a dialing rule is logged with the job id.
            if (FaxNo != job.FMIFileInfo.ToFaxNumber)
                Logger.Log(MethodBase.GetCurrentMethod(), "Fax number changed - Job # {0} number to be dialed is {1}", job.JobId, FaxNo);
            SentTo = job.FMIFileInfo.ToName;
            SentToCompany = job.FMIFileInfo.ToCompany;
            SentFromCompany = job.FMIFileInfo.FromCompany;
            Subject = string.Empty;
            CoverSheetNotes = job.FMIFileInfo.ToFaxComments;
            CoverPage = job.FMIFileInfo.CoverPage;
            // The billing code reuses NgFaxId, and the document list starts with a single entry:
            // the job's full attachment name.
            BillingCode = NgFaxId;
            ArrayList docs = new ArrayList();
            docs.Add(job.GetFullAttachmentName);
            Documents = (string[])docs.ToArray(typeof(string));
            PracticeData = job.PracticeData;
            LocationData = job.LocationData;
        }
        #endregion
    }
}
