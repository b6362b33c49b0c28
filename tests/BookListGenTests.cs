using System;
using System.IO;
using System.Text;
using NUnit.Framework;
using PelmeVan.BookList;
using PelmeVan.LRFLib;
using PelmeVan.Utils;

namespace PelmeVan.Tests
{
	[TestFixture]
	public class BookListGenTests
	{
		private static readonly byte[] Thumbnail = Encoding.ASCII.GetBytes("GIF89a thumbnail bytes");
		private string stickRoot;
		private LibrieFileStructure fs;

		[SetUp]
		public void SetUp()
		{
			stickRoot = Path.Combine(Path.GetTempPath(), "booklistgen-" + Guid.NewGuid());
			Directory.CreateDirectory(stickRoot);
			fs = new LibrieFileStructure(stickRoot);
			fs.CreateDirStructure(false);
		}

		[TearDown]
		public void TearDown()
		{
			Directory.Delete(stickRoot, true);
		}

		private string putBook(string fileName, string title, string author)
		{
			string path = Path.Combine(fs.LRFDirectory, fileName);
			File.WriteAllBytes(path, TestLRF.Build(TestLRF.InfoXML(title, author), Thumbnail));
			return path;
		}

		private BookListItem itemFor(string path)
		{
			return new BookListItem(new LRFFile(path), fs.GetRelativeLocation(path), false);
		}

		private static string[] titles(BookList.BookList list)
		{
			string[] result = new string[list.Books.Count];
			for (int i = 0; i < result.Length; i++)
			{
				result[i] = ((BookListItem)list.Books[i]).Title;
			}
			return result;
		}

		// The settings saved by Preferences are there on the next start.
		[Test]
		public void SettingsWrittenByPreferencesAreReadOnTheNextStart()
		{
			string path = Path.Combine(Path.Combine(stickRoot, "config"), "BookListGen.xml");
			BookListGenGUIConfig config = new BookListGenGUIConfig(path);
			config.Create();
			config.SetValue("//BookListGen//Preferences//set[@key='sortorder']", "2");
			config.SetValue("//BookListGen//Preferences//set[@key='rootdir']", stickRoot);

			BookListGenGUIConfig next = new BookListGenGUIConfig(path);
			Assert.AreEqual(stickRoot, next.GetString("//BookListGen//Preferences//set[@key='rootdir']"));
			Assert.AreEqual(2, next.GetInt("//BookListGen//Preferences//set[@key='sortorder']"));
		}

		// The reader's folders are laid out under the root; the list file itself is
		// offered later by Preferences.
		[Test]
		public void CreateDirStructureLaysOutTheStick()
		{
			Assert.AreEqual(Path.Combine(stickRoot, "EBOOK/BBEB"), fs.LRFDirectory);
			Assert.AreEqual(Path.Combine(stickRoot, "mssony/librie/booklist/MgrTbl.dat"), fs.IndexFilename);
			Assert.IsTrue(Directory.Exists(fs.LRFDirectory));
			Assert.IsTrue(Directory.Exists(Path.GetDirectoryName(fs.IndexFilename)));
			Assert.IsFalse(File.Exists(fs.IndexFilename));
		}

		// An added book is listed with its metadata, thumbnail, location and size, and
		// reads back the same from the list file.
		[Test]
		public void AddedBookReadsBackFromTheListFile()
		{
			string path = putBook("book.lrf", "A Title", "An Author");
			BookList.BookList list = new BookList.BookList();
			list.AddItem(itemFor(path));
			list.SaveToFile(fs.IndexFilename, false, false);

			BookListItem item = (BookListItem)new BookList.BookList(fs.IndexFilename).Books[0];
			Assert.AreEqual("A Title", item.Title);
			Assert.AreEqual("title reading", item.TitleReading);
			Assert.AreEqual("An Author", item.Author);
			Assert.AreEqual("author reading", item.AuthorReading);
			Assert.AreEqual("Publisher", item.Publisher);
			Assert.AreEqual("FB0123456789", item.ID);
			Assert.AreEqual("2004-10-26", item.Date);
			Assert.AreEqual("a:/EBOOK/BBEB/book.lrf", item.Location);
			Assert.AreEqual(new FileInfo(path).Length, item.FileSize);
			Assert.AreEqual(Thumbnail, item.GIFData);
		}

		// The list is shown by title or by author when Preferences say so.
		[Test]
		public void SortsOrderByTitleAndByAuthorIgnoringCase()
		{
			BookList.BookList list = new BookList.BookList();
			list.AddItem(itemFor(putBook("1.lrf", "b title", "A author")));
			list.AddItem(itemFor(putBook("2.lrf", "C title", "c author")));
			list.AddItem(itemFor(putBook("3.lrf", "A title", "B author")));

			list.Books.Sort(new BookListAlphabeticalTitleSort());
			Assert.AreEqual(new string[] { "A title", "b title", "C title" }, titles(list));
			list.Books.Sort(new BookListAlphabeticalAuthorSort());
			Assert.AreEqual(new string[] { "b title", "A title", "C title" }, titles(list));
		}

		// After a remove or a drag the list file holds the rows as shown, and
		// nothing of the longer list before.
		[Test]
		public void SavingReplacesTheListFileInTheNewOrder()
		{
			BookListItem first = itemFor(putBook("1.lrf", "First", "Author"));
			BookListItem second = itemFor(putBook("2.lrf", "Second", "Author"));
			BookListItem third = itemFor(putBook("3.lrf", "Third", "Author"));
			BookList.BookList list = new BookList.BookList();
			list.AddItem(first);
			list.AddItem(second);
			list.AddItem(third);
			list.SaveToFile(fs.IndexFilename, false, false);

			BookList.BookList shown = new BookList.BookList();
			shown.AddItem(third);
			shown.AddItem(first);
			shown.SaveToFile(fs.IndexFilename, false, false);
			Assert.AreEqual(new string[] { "Third", "First" }, titles(new BookList.BookList(fs.IndexFilename)));
		}

		// Refresh rebuilds the list from every LRF file in the book folder.
		[Test]
		public void GetLRFFilesListsEveryLRFFileInTheBookFolder()
		{
			string lower = putBook("a.lrf", "A", "Author");
			string upper = putBook("B.LRF", "B", "Author");
			File.WriteAllText(Path.Combine(fs.LRFDirectory, "notes.txt"), "not a book");

			Assert.AreEqual(new string[] { lower, upper }, fs.GetLRFFiles().ToArray(typeof(string)));
		}

		// New XML info and a new thumbnail are written into the LRF file, its
		// objects stay reachable through the moved object index (the same bytes however often
		// they are asked for), and the book reads the new values.
		[Test]
		public void EditedInfoAndThumbnailAreWrittenIntoTheLRFFile()
		{
			string path = putBook("book.lrf", "Old Title", "Author");
			byte[] newThumbnail = new byte[500];
			newThumbnail[0] = (byte)'B';
			newThumbnail[1] = (byte)'M';
			LRFFile lrf = new LRFFile(path);
			lrf.XMLInfoBlock = Encoding.Unicode.GetBytes("\uFEFF" + TestLRF.InfoXML("A Much Longer New Title", "New Author"));
			lrf.GIFData = newThumbnail;
			File.WriteAllBytes(path, lrf.getAsBytes());

			byte[] written = File.ReadAllBytes(path);
			Assert.AreEqual(written, lrf.getAsBytes());
			Assert.AreEqual(TestLRF.Objects[0], TestLRF.ReadObject(written, 0));
			Assert.AreEqual(TestLRF.Objects[1], TestLRF.ReadObject(written, 1));
			BookListItem item = itemFor(path);
			Assert.AreEqual("A Much Longer New Title", item.Title);
			Assert.AreEqual("New Author", item.Author);
			Assert.AreEqual(newThumbnail, item.GIFData);
		}

		// Adding a book opens the XML editor on exactly this exception; a field that is missing
		// reads as empty.
		[Test]
		public void XMLInfoRules()
		{
			string broken = Path.Combine(fs.LRFDirectory, "broken.lrf");
			File.WriteAllBytes(broken, TestLRF.Build(TestLRF.InfoXML("Title", "Author").Replace("</Author>", "</Autor>"), Thumbnail));
			Assert.Throws<XMLInfoParseException>(() => itemFor(broken));

			string sparse = Path.Combine(fs.LRFDirectory, "sparse.lrf");
			File.WriteAllBytes(sparse, TestLRF.Build("<Info version=\"1.0\"><BookInfo><Title>Only</Title></BookInfo></Info>", new byte[0]));
			BookListItem item = itemFor(sparse);
			Assert.AreEqual("Only", item.Title);
			Assert.AreEqual("", item.TitleReading);
			Assert.AreEqual("", item.Author);
			Assert.AreEqual("", item.Date);
			Assert.AreEqual(0, item.GIFData.Length);
		}

		[Test]
		public void FileTooSmallForAnLRFHeaderIsRefused()
		{
			string path = Path.Combine(fs.LRFDirectory, "small.lrf");
			File.WriteAllBytes(path, new byte[50]);
			Assert.Throws<PelmeVanException>(() => new LRFFile(path));
		}

		// The GUI reports these when it loads the list; a zero-length file is the empty list
		// that Preferences creates.
		[Test]
		public void ListFileThatIsEmptyMissingOrCutShort()
		{
			File.WriteAllBytes(fs.IndexFilename, new byte[0]);
			Assert.AreEqual(0, new BookList.BookList(fs.IndexFilename).Books.Count);

			BookList.BookList list = new BookList.BookList();
			list.AddItem(itemFor(putBook("book.lrf", "Title", "Author")));
			list.SaveToFile(fs.IndexFilename, false, false);
			byte[] whole = File.ReadAllBytes(fs.IndexFilename);
			byte[] cut = new byte[whole.Length - 1];
			Buffer.BlockCopy(whole, 0, cut, 0, cut.Length);
			File.WriteAllBytes(fs.IndexFilename, cut);
			Assert.Throws<PelmeVanException>(() => new BookList.BookList(fs.IndexFilename));

			File.Delete(fs.IndexFilename);
			Assert.Throws<FileNotFoundException>(() => new BookList.BookList(fs.IndexFilename));
		}

		// A record's lengths are 16 bits wide: a book whose thumbnail does not fit is refused,
		// and the list file is left as it was.
		[Test]
		public void BookTooLargeForARecordLeavesTheListFileAlone()
		{
			BookListItem item = itemFor(putBook("book.lrf", "Title", "Author"));
			BookList.BookList list = new BookList.BookList();
			list.AddItem(item);
			list.SaveToFile(fs.IndexFilename, false, false);
			byte[] before = File.ReadAllBytes(fs.IndexFilename);

			item.GIFData = new byte[70000];
			Assert.Throws<PelmeVanException>(() => list.SaveToFile(fs.IndexFilename, false, false));
			Assert.AreEqual(before, File.ReadAllBytes(fs.IndexFilename));
		}
	}
}
