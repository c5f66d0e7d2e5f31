/*
 * Exception type for stopping the service, with the usual constructors, including the
 * serialization one that lets it be rebuilt after it is serialized.
 */
using System;

namespace GalraNo.Faxing.FaxInterface
{
	[Serializable()]
	public class ServiceStopException : Exception
	{
		public ServiceStopException(String sMessage) : base(sMessage) { }
    
		public ServiceStopException() : base() { }

		public ServiceStopException(String message, Exception innerException) : base(message, innerException) { }

		public ServiceStopException(System.Runtime.Serialization.SerializationInfo info, 
			System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
	}
}
