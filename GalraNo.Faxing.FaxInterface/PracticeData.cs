/*
 * Holds a practice's or a location's id, name, address and phone numbers, with PracticeData keyed
 * by a string id and LocationData by a Guid. Both constructors turn null or empty text into
 * string.Empty. FullAddress and CityStateZip join only the parts that are not empty into one line.
 * The setters store values as given, so null can come back in through them; the two builders skip
 * null parts the same as empty ones.
 */
namespace
			GalraNo.Faxing.FaxInterface
{
#region Imports
using System;
using System.Text;
#endregion
#region Summary
/// <summary>
/// Summary for PracticeData
/// </summary>
#endregion
[Serializable]
public class PracticeData
{
    #region DataMembers
    /// <summary>
    /// Not normalised by the constructor, unlike the other fields, so it keeps whatever string the
    /// caller passed, null included.
    /// </summary>
    private string m_practiceId;
    private string m_Name;
    private string m_Address1;
    private string m_Address2;
    private string m_City;
    private string m_State;
    private string m_Zip;
    /// <summary>
    /// Voice and fax numbers are stored as text exactly as given; nothing here checks or reformats
    /// them.
    /// </summary>
    private string m_Voice;
    private string m_Fax;
    #endregion
    #region Constructor
    #region PracticeData
    #region Summary
    /// <summary>
    /// Initializes a new instance of the PracticeData class.
    /// </summary>
    #endregion
    public PracticeData(string practiceId, string name, string address1, string address2, string city, string state, string zip, string voice, string fax)
    {
        m_practiceId   = practiceId;
        // A null or empty argument becomes string.Empty, so right after construction no text field
        // except the id is null.
        m_Name = string.IsNullOrEmpty(name) ? string.Empty : name;
        m_Address1 = string.IsNullOrEmpty(address1) ? string.Empty : address1;
        m_Address2 = string.IsNullOrEmpty(address2) ? string.Empty : address2;
        m_City = string.IsNullOrEmpty(city) ? string.Empty : city;
        m_State = string.IsNullOrEmpty(state) ? string.Empty : state;

        m_Zip = string.IsNullOrEmpty(zip) ? string.Empty : zip;
        m_Voice = string.IsNullOrEmpty(voice) ? string.Empty : voice;
        m_Fax = string.IsNullOrEmpty(fax) ? string.Empty : fax;
    }
    #endregion

    #region Public
    #region PracticeId
    #region Summary
    /// <summary>
    /// Gets or sets the practice id.
    /// </summary>
    #endregion
    public string PracticeId
    {
        get
        {
            return this.m_practiceId;
        }
        // Changing the id does not re-key a dictionary that already holds this object under the
        // old id, such as Cache's practice table.
        set
        {
            this.m_practiceId = value;
        }
    }

    #endregion
    #region Name
    #region Summary
    /// <summary>
    /// Gets or sets the Name.
    /// </summary>
    #endregion
    public string Name
    {
        get
        {
            // Returns string.Empty rather than null when the constructor was given no name, unless
            // the setter stored null later.
            return m_Name;
        }
        set
        {
            m_Name = value;
        }
    }
    #endregion
    #region FullAddress
    #region Summary
    /// <summary>
    /// Gets the full address.
    /// </summary>
    #endregion
    public string FullAddress
    {
        // Built fresh on each read from the current fields, so setter changes show up at once.
        get
        {
            StringBuilder text = new StringBuilder();

            // Each part is tested with IsNullOrEmpty, so null values stored through setters are
            // skipped rather than printed.
            if (!string.IsNullOrEmpty(m_Address1))
            {
                text.Append(m_Address1);
            }

            // Address2 follows Address1 after a single space, not a comma; with Address1 "12 Main
            // St" and Address2 "Suite 4" this gives "12 Main St Suite 4".
            if (!string.IsNullOrEmpty(m_Address2))
            {
                if (text.Length > 0)
                    text.Append(" ");
                text.Append(m_Address2);
            }

            // City and State are each preceded by ", " only when something was already written, so
            // the text never starts with a separator.
            if (!string.IsNullOrEmpty(m_City))
            {
                if (text.Length > 0)
                    text.Append(", ");
                text.Append(m_City);
            }

            if (!string.IsNullOrEmpty(m_State))
            {
                if (text.Length > 0)
                    text.Append(", ");
                text.Append(m_State);
            }
            // Zip follows after a space; tracing "12 Main St", empty Address2, "Springfield",
            // "IL", "62701" gives "12 Main St, Springfield, IL 62701".
            if (!string.IsNullOrEmpty(m_Zip))
            {
                if (text.Length > 0)
                    text.Append(" ");
                text.Append(m_Zip);
            }
            // Returns an empty string when all five parts are empty or null.
            return text.ToString();
        }
    }
    #endregion
    #region CityStateZip
    #region Summary
    /// <summary>
    /// Gets the City, State, Zip address.
    /// </summary>
    #endregion
    public string CityStateZip
    {
        // Same joining rules as FullAddress without the street lines; with City empty, State "IL"
        // and Zip "62701" the result is "IL 62701", with no leading comma.
        get
        {
            StringBuilder text = new StringBuilder();

            if (!string.IsNullOrEmpty(m_City))
            {
                text.Append(m_City);
            }

            // State follows City with ", "; if City is empty, State starts the text.
            if (!string.IsNullOrEmpty(m_State))
            {
                if (text.Length > 0)
                    text.Append(", ");
                text.Append(m_State);
            }
            if (!string.IsNullOrEmpty(m_Zip))
            {
                if (text.Length > 0)
                    text.Append(" ");
                text.Append(m_Zip);
            }
            return text.ToString();
        }
    }
    #endregion
    #region Address1
    #region Summary
    /// <summary>
    /// Gets or sets the first address line.
    /// </summary>
    #endregion
    public string Address1
    {
        get
        {
            return m_Address1;
        }
        set
        {
            // Unlike the constructor, the setter accepts null as is; Address1 then reads back
            // null, though FullAddress skips it.
            m_Address1 = value;
        }
    }
    #endregion
    #region Address2
    #region Summary
    /// <summary>
    /// Gets or sets the second address line.
    /// </summary>
    #endregion
    public string Address2
    {
        get
        {
            return m_Address2;
        }
        set
        {
            m_Address2 = value;
        }
    }
    #endregion
    #region City
    #region Summary
    /// <summary>
    /// Gets or sets the city.
    /// </summary>
    #endregion
    public string City
    {
        get
        {
            return m_City;
        }
        set
        {
            m_City = value;
        }
    }
    #endregion
    #region State
    #region Summary
    /// <summary>
    /// Gets or sets the state.
    /// </summary>
    #endregion
    public string State
    {
        get
        {
            return m_State;
        }
        set
        {
            m_State = value;
        }
    }
    #endregion
    #region Zip
    #region Summary
    /// <summary>
    /// Gets or sets the zip code.
    /// </summary>
    #endregion
    public string Zip
    {
        get
        {
            return m_Zip;
        }
        set
        {
            m_Zip = value;
        }
    }
    #endregion
    #region Voice
    #region Summary
    /// <summary>
    /// Gets or sets the voice phone number.
    /// </summary>
    #endregion
    public string Voice
    {
        get
        {
            return m_Voice;
        }
        set
        {
            m_Voice = value;
        }
    }
    #endregion
    #region Fax
    #region Summary
    /// <summary>
    /// Gets or sets the fax number.
    /// </summary>
    #endregion
    public string Fax
    {
        get
        {
            return m_Fax;
        }
        set
        {
            m_Fax = value;
        }
    }
    #endregion
    #endregion
    #endregion
}
}

namespace GalraNo.Faxing.FaxInterface
{
#region Imports
using System;
using System.Text;
#endregion
#region Summary
/// <summary>
/// Summary for LocationData
/// </summary>
#endregion
[Serializable]
public class LocationData
{
    #region DataMembers
    /// <summary>
    /// A Guid is a value type, so this id can never be null; an id that was never set reads as
    /// Guid.Empty.
    /// </summary>
    private Guid m_locationId;
    private string m_Name;
    private string m_Address1;
    private string m_Address2;
    private string m_City;
    private string m_State;
    private string m_Zip;
    private string m_Voice;
    private string m_Fax;
    #endregion
    #region Constructor
    #region LocationData
    #region Summary
    /// <summary>
    /// Initializes a new instance of the LocationData class.
    /// </summary>
    #endregion
    public LocationData(Guid locationId, string name, string address1, string address2, string city, string state, string zip, string voice, string fax)
    {
        // Same normalisation as PracticeData: each text argument that is null or empty becomes
        // string.Empty, while the id is stored unchanged.
        m_locationId = locationId;
        m_Name = string.IsNullOrEmpty(name) ? string.Empty : name;
        m_Address1 = string.IsNullOrEmpty(address1) ? string.Empty : address1;
        m_Address2 = string.IsNullOrEmpty(address2) ? string.Empty : address2;
        m_City = string.IsNullOrEmpty(city) ? string.Empty : city;
        m_State = string.IsNullOrEmpty(state) ? string.Empty : state;
        m_Zip = string.IsNullOrEmpty(zip) ? string.Empty : zip;
        m_Voice = string.IsNullOrEmpty(voice) ? string.Empty : voice;
        m_Fax = string.IsNullOrEmpty(fax) ? string.Empty : fax;
    }
    #endregion

    #region Public
    #region LocationId
    #region Summary
    /// <summary>
    /// Gets or sets the location id.
    /// </summary>
    #endregion
    public Guid LocationId
    {
        get
        {
            return this.m_locationId;
        }
        set
        {
            // Changing the id does not move the object in Cache's location table, which stays
            // keyed by the Guid it was added under.
            this.m_locationId = value;
        }
    }

    #endregion
    #region Name
    #region Summary
    /// <summary>
    /// Gets or sets the Name.
    /// </summary>
    #endregion
    public string Name
    {
        get
        {
            return m_Name;
        }
        set
        {
            m_Name = value;
        }
    }
    #endregion
    #region FullAddress
    #region Summary
    /// <summary>
    /// Gets the full address.
    /// </summary>
    #endregion
    public string FullAddress
    {
        // Follows the same steps as PracticeData.FullAddress, so both kinds of record render their
        // addresses identically.
        get
        {
            StringBuilder text = new StringBuilder();

            if (!string.IsNullOrEmpty(m_Address1))
            {
                text.Append(m_Address1);
            }

            if (!string.IsNullOrEmpty(m_Address2))
            {
                // A second address line joins the first with a space; if Address1 is empty it
                // starts the text with no separator.
                if (text.Length > 0)
                    text.Append(" ");
                text.Append(m_Address2);
            }

            if (!string.IsNullOrEmpty(m_City))
            {
                if (text.Length > 0)
                    text.Append(", ");
                text.Append(m_City);
            }

            if (!string.IsNullOrEmpty(m_State))
            {
                if (text.Length > 0)
                    text.Append(", ");
                text.Append(m_State);
            }
            // With only Zip "62701" set, the earlier checks append nothing and the result is
            // "62701" alone.
            if (!string.IsNullOrEmpty(m_Zip))
            {
                if (text.Length > 0)
                    text.Append(" ");
                text.Append(m_Zip);
            }
            return text.ToString();
        }
    }
    #endregion
    #region CityStateZip
    #region Summary
    /// <summary>
    /// Gets the City, State, Zip address.
    /// </summary>
    #endregion
    public string CityStateZip
    {
        // City, then ", " and State, then a space and Zip, each only if non-empty; "Springfield",
        // "IL", "62701" gives "Springfield, IL 62701".
        get
        {
            StringBuilder text = new StringBuilder();

            if (!string.IsNullOrEmpty(m_City))
            {
                text.Append(m_City);
            }

            if (!string.IsNullOrEmpty(m_State))
            {
                if (text.Length > 0)
                    text.Append(", ");
                text.Append(m_State);
            }
            // With City and State both empty, the zip stands alone, since the space is only
            // written after earlier text.
            if (!string.IsNullOrEmpty(m_Zip))
            {
                if (text.Length > 0)
                    text.Append(" ");
                text.Append(m_Zip);
            }
            return text.ToString();
        }
    }
    #endregion
    #region Address1
    #region Summary
    /// <summary>
    /// Gets or sets the first address line.
    /// </summary>
    #endregion
    public string Address1
    {
        get
        {
            return m_Address1;
        }
        set
        {
            m_Address1 = value;
        }
    }
    #endregion
    #region Address2
    #region Summary
    /// <summary>
    /// Gets or sets the second address line.
    /// </summary>
    #endregion
    public string Address2
    {
        get
        {
            return m_Address2;
        }
        set
        {
            m_Address2 = value;
        }
    }
    #endregion
    #region City
    #region Summary
    /// <summary>
    /// Gets or sets the city.
    /// </summary>
    #endregion
    public string City
    {
        get
        {
            return m_City;
        }
        set
        {
            m_City = value;
        }
    }
    #endregion
    #region State
    #region Summary
    /// <summary>
    /// Gets or sets the state.
    /// </summary>
    #endregion
    public string State
    {
        get
        {
            return m_State;
        }
        set
        {
            m_State = value;
        }
    }
    #endregion
    #region Zip
    #region Summary
    /// <summary>
    /// Gets or sets the zip code.
    /// </summary>
    #endregion
    public string Zip
    {
        get
        {
            return m_Zip;
        }
        set
        {
            m_Zip = value;
        }
    }
    #endregion
    #region Voice
    #region Summary
    /// <summary>
    /// Gets or sets the voice phone number.
    /// </summary>
    #endregion
    public string Voice
    {
        get
        {
            return m_Voice;
        }
        set
        {
            m_Voice = value;
        }
    }
    #endregion
    #region Fax
    #region Summary
    /// <summary>
    /// Gets or sets the fax number.
    /// </summary>
    #endregion
    public string Fax
    {
        get
        {
            // Returns string.Empty, not null, for a record built with no fax number and not set
            // since.
            return m_Fax;
        }
        set
        {
            m_Fax = value;
        }
    }
    #endregion
    #endregion
    #endregion
}
}
