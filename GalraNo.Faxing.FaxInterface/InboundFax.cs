/*
 * Carries the data of one received fax as a plain value object: each property only stores and
 * returns its backing field, with no validation, conversion or change notification. Nothing here
 * assigns values, so each field keeps its type's default until a caller sets it.
 */
using System;

namespace GalraNo.Faxing.FaxInterface
{
  /// <summary>
  /// Inbound fax value object
  /// </summary>
  public class InboundFax
  {
    #region Variable declaration

    /// <summary>
    /// Guid.Empty until assigned; the class never generates an ID.
    /// </summary>
    private Guid m_faxId;
    /// <summary>
    /// The string fields are null, not empty, until assigned.
    /// </summary>
    private string m_providerFaxId;
    private string m_portNumber;
    private string m_senderId;
    /// <summary>
    /// Both timestamps stay DateTime.MinValue until set.
    /// </summary>
    private DateTime m_receivedDateTime;
    private DateTime m_processedDateTime;
    /// <summary>
    /// Duration and page count start at 0 and store any value given, negatives included.
    /// </summary>
    private int m_duration;
    private int m_numberOfPages;
    /// <summary>
    /// Holds the enum's zero value until a status is assigned.
    /// </summary>
    private InboundFaxStatus m_status;
    private string m_description;
    /// <summary>
    /// Kept as given; nothing here checks that the file exists.
    /// </summary>
    private string m_fileName;

    #endregion Variable Declarations

    #region Property Definition
    /// <summary>
    /// Unique ID
    /// </summary>
    public Guid FaxId
    {
      get
      {
        return m_faxId;
      }
      set
      {
        m_faxId = value;
      }
    }
    /// <summary>
    /// provider generated tracking Id.
    /// </summary>
    public string ProviderFaxId
    {
      get
      {
        return m_providerFaxId;
      }
      set
      {
        m_providerFaxId = value;
      }
    }
    public string PortNumber
    {
      get
      {
        return m_portNumber;
      }
      set
      {
        m_portNumber = value;
      }
    }
    public string SenderId
    {
      get
      {
        return m_senderId;
      }
      set
      {
        m_senderId = value;
      }
    }
    /// <summary>
    /// Received Datetime
    /// </summary>
    public DateTime ReceivedDateTime
    {
      get
      {
        return m_receivedDateTime;
      }
      set
      {
        m_receivedDateTime = value;
      }
    }
    /// <summary>
    /// Processed Date time
    /// </summary>
    public DateTime ProcessedDateTime
    {
      get
      {
        return m_processedDateTime;
      }
      set
      {
        m_processedDateTime = value;
      }
    }
    /// <summary>
    /// Fax time duration in minutes
    /// </summary>
    public int Duration
    {
      get
      {
        return m_duration;
      }
      set
      {
        m_duration = value;
      }
    }
    /// <summary>
    /// Number of fax pages
    /// </summary>
    public int NumberOfPages
    {
      get
      {
        return m_numberOfPages;
      }
      set
      {
        m_numberOfPages = value;
      }
    }
    /// <summary>
    /// Inbound fax status
    /// </summary>
    public InboundFaxStatus Status
    {
      get
      {
        return m_status;
      }
      set
      {
        m_status = value;
      }
    }
    public string Description
    {
      get
      {
        return m_description;
      }
      set
      {
        m_description = value;
      }
    }
    public string FileName
    {
      get
      {
        return m_fileName;
      }
      set
      {
        m_fileName = value;
      }
    }
    #endregion Property Definition
  }
}
