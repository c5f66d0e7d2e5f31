/*
 * Declares the enums shared by the fax interface: log categories and levels, inbound fax and modem
 * states, fax server kinds, outbound fax status codes and the override target.
 */
namespace GalraNo.Faxing.FaxInterface
{
#region Imports
using System;
#endregion
#region Summary
/// <summary>
/// Enums for fax
/// </summary>
#endregion
#region LogInfo
public enum LogInfo : byte
{
	/// <summary>
	/// Values 1 to 4 match LogLevel's numbers; LOG is 0 and has no LogLevel counterpart.
	/// </summary>
	LOG = 0,
	ERR = 1,
	KEY = 2,
	INT = 3,
	DBG = 4
}
#endregion
#region LogLevel
public enum LogLevel : byte
{
	ErrorOnly = 1,
	KeyEvents = 2,
	Everything = 3,
	Debug = 4
}
#endregion

#region InboundFaxStatus
public enum InboundFaxStatus : int
{
	/// <summary>
	/// Later members take the next values, so Downloaded is 1, Processed 2 and Error 3.
	/// </summary>
	New = 0,
	Downloaded,
	Processed,
	Error
}
#endregion

#region ServerType
public enum ServerType : byte
	{
		MyFax = 0,
		RightFax = 1,
		FaxMan = 2
	}
#endregion

#region FaxStatus
[Serializable]
public enum FaxStatus : byte
{
	scheduled = 0,
	request = 1,
	submitted = 2,
	submission_failure = 3,
	document_error = 4,
	fatal = 5,
	delivered = 6,
	deliver_failure = 7
}
#endregion

#region OverrideType
public enum OverrideType : int
{
    Location = 0,
    Practice
}
#endregion

#region ModemStatusEnum
public enum ModemStatusEnum : int
{
    /// <summary>
    /// Numbered 0 to 5 in order, with Unknown last at 5.
    /// </summary>
    Disabled = 0,
    Initializing,
    Ready,
    Sending,
    Receiving,
    Unknown,
}
#endregion
}
