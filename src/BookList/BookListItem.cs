using System;
using System.IO;
using System.Xml;
using PelmeVan.LRFLib;

namespace PelmeVan.BookList
{
	/// <summary>
	/// One book of the BookList: its metadata, thumbnail, location on the stick and file size.
	/// </summary>
	public class BookListItem
	{
		private string title = "";
		private string titleReading = "";
		private string author = "";
		private string authorReading = "";
		private string publisher = "";
		private string date = "";
		private string id = "";
		private byte[] gifData = new byte[0];
		private string location;
		private long fileSize;

		/// <summary>
		/// An item with empty metadata, filled in by BookList from a record of the list file.
		/// </summary>
		internal BookListItem(string location, long fileSize)
		{
			this.location = location;
			this.fileSize = fileSize;
		}

		/// <summary>
		/// Reads the item from the LRF file's XML info block; a field that is missing reads as
		/// empty. XML that is not well-formed throws XMLInfoParseException, unless
		/// ignoreXMLErrors is set: then the fields that could not be read stay empty.
		/// </summary>
		internal BookListItem(LRFFile lrf, string location, bool ignoreXMLErrors) : this(location, lrf.FileSize)
		{
			gifData = lrf.GIFData;
			XmlTextReader reader = new XmlTextReader(new MemoryStream(lrf.XMLInfoBlock));
			reader.XmlResolver = null;
			XmlDocument doc = new XmlDocument();
			try
			{
				doc.Load(reader);
			}
			catch (XmlException e)
			{
				if (!ignoreXMLErrors)
				{
					throw new XMLInfoParseException(e.Message);
				}
			}
			title = readField(doc, "//BookInfo/Title");
			titleReading = readField(doc, "//BookInfo/Title/@reading");
			author = readField(doc, "//BookInfo/Author");
			authorReading = readField(doc, "//BookInfo/Author/@reading");
			publisher = readField(doc, "//BookInfo/Publisher");
			id = readField(doc, "//BookInfo/BookID");
			date = readField(doc, "//DocInfo/CreationDate");
		}

		private static string readField(XmlDocument doc, string xpath)
		{
			XmlNode node = doc.SelectSingleNode(xpath);
			return (node == null) ? "" : node.InnerText.Trim();
		}

		public string Title
		{
			get { return title; }
			set { title = value; }
		}

		public string TitleReading
		{
			get { return titleReading; }
			set { titleReading = value; }
		}

		public string Author
		{
			get { return author; }
			set { author = value; }
		}

		public string AuthorReading
		{
			get { return authorReading; }
			set { authorReading = value; }
		}

		public string Publisher
		{
			get { return publisher; }
			set { publisher = value; }
		}

		public string Date
		{
			get { return date; }
			set { date = value; }
		}

		public string ID
		{
			get { return id; }
			set { id = value; }
		}

		public byte[] GIFData
		{
			get { return gifData; }
			set { gifData = value; }
		}

		public string Location
		{
			get { return location; }
		}

		public long FileSize
		{
			get { return fileSize; }
		}
	}
}
