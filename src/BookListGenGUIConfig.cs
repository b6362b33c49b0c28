using System;
using System.IO;
using System.Xml;

namespace PelmeVan
{
	/// <summary>
	/// The settings file of BookListGen: a BookListGen/Preferences element holding one "set"
	/// element per setting, keyed by its "key" attribute. Values are read and written by XPath.
	/// </summary>
	public class BookListGenGUIConfig
	{
		private string path;
		private XmlDocument doc = new XmlDocument();

		/// <summary>
		/// The file may not exist yet; then Create writes it.
		/// </summary>
		public BookListGenGUIConfig(string path)
		{
			this.path = path;
			if (File.Exists(path))
			{
				doc.Load(path);
			}
		}

		/// <summary>
		/// Writes a new settings file, and its directory, with the default settings.
		/// </summary>
		public void Create()
		{
			doc.LoadXml("<BookListGen><Preferences>" +
				"<set key=\"rootdir\"></set>" +
				"<set key=\"sortorder\">0</set>" +
				"</Preferences></BookListGen>");
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			doc.Save(path);
		}

		public string GetString(string xpath)
		{
			return doc.SelectSingleNode(xpath).InnerText;
		}

		public int GetInt(string xpath)
		{
			return Convert.ToInt32(GetString(xpath));
		}

		/// <summary>
		/// Sets the value of the setting found by xpath and saves the file.
		/// </summary>
		public void SetValue(string xpath, string value)
		{
			doc.SelectSingleNode(xpath).InnerText = value;
			doc.Save(path);
		}
	}
}
