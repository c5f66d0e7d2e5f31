/*
 * Carries a fax job's status between the job and a provider. ConvertFrom copies the job's
 * reference, status, description and billing id, adding RightFax credentials only when that
 * service is configured. ConvertTo writes status, info and reference back through UpdateStatus.
 */
using System;

namespace GalraNo.Faxing.FaxInterface
{
	[Serializable]
	public class ItemStatus
	{

		public string ServerRefId;
		public FaxStatus Status;
		public string StatusInfo;
		public string BillingCode;
		public string UserId;
		public string Password;

		#region Constructors
		public void ConvertFrom(FaxJob job)
		{
			ServerRefId = job.ServerRefId;
			Status = job.StatusCode;
			StatusInfo = job.StatusDescription;
			BillingCode = job.FMIFileInfo.NgFaxId;
			if (ServerParams.FaxService == ServerType.RightFax)
			{
                // When all queues share authentication and NT authentication is on, UserId and
                // Password keep whatever values they already had.
                if (RightFaxParams.UseSameAuthenticationForAllQueues)
                {
                    if (!RightFaxParams.NTAuthentication)
                    {
                        UserId = RightFaxParams.AuthorizationUserID;
                        Password = RightFaxParams.AuthorizationUserPassword;
                    }
                }
                else
                {
                    UserId = job.FaxQueue.RightFaxUserId;
                    Password = job.FaxQueue.RightFaxPassword;
                }
			}
		}

		public void ConvertTo(FaxJob job)
		{
			job.UpdateStatus(Status, StatusInfo, ServerRefId);
		}
		#endregion
	}
}
