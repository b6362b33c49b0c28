using System;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip.Compression;

namespace PelmeVan.Tests
{
	/// <summary>
	/// Makes small LRF files for the tests: the 84-byte header, the compressed XML info block
	/// (UTF-16 with a byte order mark, as in the reader's own books), the thumbnail, two objects
	/// and their object index.
	/// </summary>
	internal class TestLRF
	{
		public static readonly byte[][] Objects = {
			Encoding.ASCII.GetBytes("first object"),
			Encoding.ASCII.GetBytes("second object data")
		};

		public static string InfoXML(string title, string author)
		{
			return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n<Info version=\"1.0\">\r\n<BookInfo>\r\n" +
				"<Title reading=\"title reading\">" + title + "</Title>\r\n" +
				"<Author reading=\"author reading\">" + author + "</Author>\r\n" +
				"<BookID>FB0123456789</BookID>\r\n<Publisher>Publisher</Publisher>\r\n" +
				"<FreeText>Description</FreeText>\r\n</BookInfo>\r\n" +
				"<DocInfo>\r\n<CreationDate>2004-10-26</CreationDate>\r\n</DocInfo>\r\n</Info>\r\n";
		}

		public static byte[] Build(string xml, byte[] thumbnail)
		{
			byte[] info = Encoding.Unicode.GetBytes("\uFEFF" + xml);
			Deflater deflater = new Deflater();
			deflater.SetInput(info);
			deflater.Finish();
			byte[] deflated = new byte[info.Length * 2 + 64];
			int deflatedSize = deflater.Deflate(deflated);

			int objectStart = 84 + 4 + deflatedSize + thumbnail.Length;
			int indexOffset = objectStart;
			foreach (byte[] obj in Objects)
			{
				indexOffset += obj.Length;
			}
			MemoryStream stream = new MemoryStream();
			BinaryWriter w = new BinaryWriter(stream);
			w.Write(Encoding.Unicode.GetBytes("LRF\0"));
			w.Write((short)1000);
			w.Write((short)0);
			w.Write(1);
			w.Write((long)Objects.Length);
			w.Write((long)indexOffset);
			w.Write(new byte[36]);
			w.Write(2);
			w.Write(objectStart);
			w.Write((short)(4 + deflatedSize));
			w.Write((short)0x14);
			w.Write(thumbnail.Length);
			w.Write(info.Length);
			w.Write(deflated, 0, deflatedSize);
			w.Write(thumbnail);
			foreach (byte[] obj in Objects)
			{
				w.Write(obj);
			}
			int offset = objectStart;
			for (int i = 0; i < Objects.Length; i++)
			{
				w.Write(i + 1);
				w.Write(offset);
				w.Write(Objects[i].Length);
				w.Write(0);
				offset += Objects[i].Length;
			}
			w.Close();
			return stream.ToArray();
		}

		/// <summary>
		/// The bytes of object i, found through the file's own object index.
		/// </summary>
		public static byte[] ReadObject(byte[] lrf, int i)
		{
			int entry = (int)BitConverter.ToInt64(lrf, 24) + 16 * i;
			byte[] obj = new byte[BitConverter.ToInt32(lrf, entry + 8)];
			Buffer.BlockCopy(lrf, BitConverter.ToInt32(lrf, entry + 4), obj, 0, obj.Length);
			return obj;
		}
	}
}
