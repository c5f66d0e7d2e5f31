/*
 * Reads the add key/value entries of one named section of an XML config file into an in-memory
 * collection, lets callers read, change, add and remove them, and writes the whole collection back
 * to that section on SaveFile. The constructor loads the file at once, and nothing reaches disk
 * until SaveFile rewrites the section from the collection.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Specialized;

namespace GalraNo.Faxing.FaxInterface
{
	public class AppConfigFile
	{
		string m_cfgFilePath;
		string m_section;
		NameValueCollection m_settings = new NameValueCollection();

		public AppConfigFile( string filePath, string section)
		{   
			try
			{
				m_cfgFilePath = filePath;
				m_section = section;
				LoadFile();
			}
			catch(Exception err)
			{
				// Any load failure, including a missing file, is rethrown as a plain Exception
				// carrying the message, section, file path and the inner stack trace as text.
				throw FileError(err);
			}
		}

		public void LoadFile()
		{
			XmlDocument cfgFile = new XmlDocument();
			cfgFile.XmlResolver = null;
			cfgFile.Load(m_cfgFilePath);
			// The XPath matches add elements under an element with the section name at any depth,
			// so two such sections would both be read.
			XmlNodeList nodes = cfgFile.SelectNodes("//"+m_section+"/add");
			foreach( XmlNode node in nodes )
			{
				XmlElement element = (XmlElement)node;
				// Add appends rather than replaces, so a key repeated in the file, or a second
				// LoadFile call, leaves its values joined with commas when read back.
				m_settings.Add(element.GetAttribute("key"), element.GetAttribute("value"));
			}

			cfgFile.RemoveAll();
			cfgFile = null;
		}

		public string this [string key]
		{
			get
			{ 
				if( m_settings[key] == null )
				{
					// A missing key is stored with an empty value, so the first read returns null,
					// later reads return the empty string, and SaveFile will write the key.
					m_settings.Add(key, string.Empty);
					return null;
				}
				return m_settings[key];
			}
			set{m_settings[key] = value;}
		}

		public void RemoveItem(string key)
		{
			m_settings.Remove(key);
		}

		public void SaveFile()
		{
			try
			{
				string backupFile = m_cfgFilePath + ".bak";
				// Copy overwrites any earlier .bak, and if a step fails after the delete below,
				// the .bak holds the last saved content.
				File.Copy(m_cfgFilePath, backupFile, true);

				XmlDocument cfgFile = new XmlDocument();
				cfgFile.XmlResolver = null;
				cfgFile.Load(m_cfgFilePath);
				File.Delete(m_cfgFilePath);
            
				XmlNode node = cfgFile.SelectSingleNode("//"+m_section);
				if (node == null)
				{
					// Creating the section needs a configuration element; if there is none,
					// AppendChild throws and the catch wraps the error.
					node = cfgFile.SelectSingleNode("//configuration");
					XmlElement newSection = cfgFile.CreateElement(m_section);
					node.AppendChild(newSection);

					node = cfgFile.SelectSingleNode("//"+m_section);
				}
				else
				{
					// RemoveAll drops the section's children and attributes, so entries removed by
					// RemoveItem also disappear from the file.
					node.RemoveAll();
				}
           
				foreach( string key in m_settings.AllKeys )
				{
					XmlElement element = cfgFile.CreateElement("add");
					element.SetAttribute("key",   key );
					element.SetAttribute("value", m_settings[key]);
					node.AppendChild(element);
				}
           
				cfgFile.Save(m_cfgFilePath);
				cfgFile.RemoveAll();
				cfgFile = null;
			}
			catch(Exception err)
			{
				throw FileError(err);
			}
		}

		public void AddNode(string key, string value)
		{
			m_settings.Add(key, value);
		}

		Exception FileError( Exception e)
		{
			return new Exception(
				string.Format("Configuration failure [{0}]\r\nSection [{1}] of file [{2}]\r\n{3}"
				, e.Message, m_section, m_cfgFilePath, e.StackTrace ));
		}
	}
}
