using System;
using System.Collections;
using System.IO;
using System.Text;

namespace PelmeVan.BookList
{
	/// <summary>
	/// The BookList file of the memory stick (MgrTbl.dat): one record per book, back to back.
	/// A record starts with a 33-byte header of 16-bit lengths (whole record, title, title
	/// reading, author, author reading, publisher, location, thumbnail; then a 16-bit value and
	/// 15 bytes of unknown use). Then come the book ID (32 bytes, UTF-16), the creation date (15
	/// bytes, ASCII), the five texts in UTF-16, the location in ASCII, 21 bytes of unknown use
	/// and the thumbnail. The first 4 of those 21 bytes keep the LRF file's size.
	/// </summary>
	public class BookList
	{
		private const int HEADER_SIZE = 0x21;
		private const int ID_SIZE = 32;
		private const int DATE_SIZE = 15;
		private const int UNKNOWN_SIZE = 21;
		private const int FIXED_SIZE = HEADER_SIZE + ID_SIZE + DATE_SIZE + UNKNOWN_SIZE;

		private ArrayList books = new ArrayList();

		public BookList()
		{
		}

		/// <summary>
		/// Reads the list file. A zero-length file is an empty list; a missing file or a record
		/// that runs past the end of the file throws.
		/// </summary>
		public BookList(string file)
		{
			byte[] data = File.ReadAllBytes(file);
			int pos = 0;
			while (pos < data.Length)
			{
				pos = readRecord(data, pos);
			}
		}

		public ArrayList Books
		{
			get { return books; }
		}

		public void AddItem(BookListItem item)
		{
			books.Add(item);
		}

		/// <summary>
		/// Writes the books as records, in list order. With append they are added after the
		/// records already in the file, else the file is replaced; withoutThumbnails leaves the
		/// thumbnails out of the records.
		/// </summary>
		public void SaveToFile(string file, bool append, bool withoutThumbnails)
		{
			// All records are built before the file is opened, so a book that can't be written
			// leaves the file as it was.
			MemoryStream records = new MemoryStream();
			foreach (BookListItem item in books)
			{
				writeRecord(records, item, withoutThumbnails);
			}
			FileStream stream = new FileStream(file, append ? FileMode.Append : FileMode.Create);
			records.WriteTo(stream);
			stream.Close();
		}

		/// <summary>
		/// Reads the record at pos into a new item and returns where the next record starts.
		/// </summary>
		private int readRecord(byte[] data, int pos)
		{
			string cutShort = "BookList record at offset " + pos + " runs past the end of the file";
			if (pos + HEADER_SIZE > data.Length)
			{
				throw new PelmeVanException(cutShort);
			}
			int[] lengths = new int[8];
			int fieldsEnd = pos + FIXED_SIZE;
			for (int i = 0; i < lengths.Length; i++)
			{
				lengths[i] = BitConverter.ToUInt16(data, pos + 2 * i);
				fieldsEnd += (i > 0) ? lengths[i] : 0;
			}
			int end = pos + lengths[0];
			if (fieldsEnd > end || end > data.Length)
			{
				throw new PelmeVanException(cutShort);
			}
			int p = pos + HEADER_SIZE;
			string id = Encoding.Unicode.GetString(data, p, ID_SIZE).TrimEnd('\0');
			p += ID_SIZE;
			string date = Encoding.ASCII.GetString(data, p, DATE_SIZE).TrimEnd('\0');
			p += DATE_SIZE;
			string[] texts = new string[5];
			for (int i = 0; i < texts.Length; i++)
			{
				texts[i] = Encoding.Unicode.GetString(data, p, lengths[i + 1]);
				p += lengths[i + 1];
			}
			string location = Encoding.ASCII.GetString(data, p, lengths[6]);
			p += lengths[6];
			long fileSize = BitConverter.ToUInt32(data, p);
			p += UNKNOWN_SIZE;
			byte[] gifData = new byte[lengths[7]];
			Buffer.BlockCopy(data, p, gifData, 0, gifData.Length);

			BookListItem item = new BookListItem(location, fileSize);
			item.ID = id;
			item.Date = date;
			item.Title = texts[0];
			item.TitleReading = texts[1];
			item.Author = texts[2];
			item.AuthorReading = texts[3];
			item.Publisher = texts[4];
			item.GIFData = gifData;
			books.Add(item);
			return end;
		}

		private void writeRecord(Stream output, BookListItem item, bool withoutThumbnail)
		{
			byte[][] fields = new byte[][] {
				Encoding.Unicode.GetBytes(item.Title),
				Encoding.Unicode.GetBytes(item.TitleReading),
				Encoding.Unicode.GetBytes(item.Author),
				Encoding.Unicode.GetBytes(item.AuthorReading),
				Encoding.Unicode.GetBytes(item.Publisher),
				Encoding.ASCII.GetBytes(item.Location),
				withoutThumbnail ? new byte[0] : item.GIFData
			};
			int length = FIXED_SIZE;
			foreach (byte[] field in fields)
			{
				length += field.Length;
			}
			// Every length in the header is 16 bits wide.
			if (length > UInt16.MaxValue)
			{
				throw new PelmeVanException("The BookList record of '" + item.Title + "' is too large; its thumbnail may be too big");
			}
			byte[] header = new byte[HEADER_SIZE];
			Buffer.BlockCopy(BitConverter.GetBytes((ushort)length), 0, header, 0, 2);
			for (int i = 0; i < fields.Length; i++)
			{
				Buffer.BlockCopy(BitConverter.GetBytes((ushort)fields[i].Length), 0, header, 2 * (i + 1), 2);
			}
			output.Write(header, 0, header.Length);
			writePadded(output, Encoding.Unicode.GetBytes(item.ID), ID_SIZE);
			writePadded(output, Encoding.ASCII.GetBytes(item.Date), DATE_SIZE);
			for (int i = 0; i < 6; i++)
			{
				output.Write(fields[i], 0, fields[i].Length);
			}
			writePadded(output, BitConverter.GetBytes((uint)item.FileSize), UNKNOWN_SIZE);
			output.Write(fields[6], 0, fields[6].Length);
		}

		/// <summary>
		/// Writes bytes into a field of the given size, cut to it or padded with zeros.
		/// </summary>
		private void writePadded(Stream output, byte[] bytes, int size)
		{
			byte[] field = new byte[size];
			Buffer.BlockCopy(bytes, 0, field, 0, Math.Min(bytes.Length, size));
			output.Write(field, 0, size);
		}
	}
}
