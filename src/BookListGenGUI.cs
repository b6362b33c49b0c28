/*
 * Keeps a BookList index file on a memory stick in step with the LRF books stored there, through a
 * GTK# interface loaded from a Glade file. The constructor either asks for a root directory on
 * first run or loads the list, then hands control to the GTK main loop, where the handlers below
 * run. Each book is one ListStore row whose fourth column holds its BookListItem. updateBookList
 * writes the rows back to the index in their displayed order, and initializeList reads the index,
 * sorts it and refills the rows. The metadata editor and the raw XML editor both rewrite the XML
 * block inside an LRF file and work on the row chosen by activation.
 */
using System;
using Gdk;
using Gtk;
using Glade;

using System.Collections;
using System.Text;
using System.IO;
using PelmeVan.BookList;
using PelmeVan.LRFLib;
using PelmeVan.Utils;


namespace PelmeVan
{
	/// <summary>
	/// Holds every window as a Glade-bound field, plus the state the handlers share: the current
	/// root, the sort choice, the last activated row and the corrupt-XML mode.
	/// </summary>
	public class BookListGenGUI
	{
		/// <summary>
		/// Every field marked Glade.Widget is set by Autoconnect in the constructor from the widget
		/// of the same name in the Glade file. Until then each one is null, so no method here may
		/// run before Autoconnect.
		/// </summary>
		[Glade.Widget] private Gtk.Window preferencesWindow = null;
		[Glade.Widget] private Gtk.Window bookListWindow = null;
		[Glade.Widget] private Gtk.Button closeButton = null;
		[Glade.Widget] private Gtk.Button addButton = null;
		[Glade.Widget] private Gtk.Button removeButton = null;
		[Glade.Widget] private Gtk.Button refreshButton = null;
		[Glade.Widget] private Gtk.Button preferencesButton = null;
		[Glade.Widget] private Gtk.Label bookListLocationLabel = null;
		[Glade.Widget] private Gtk.TreeView booklist = null;
		[Glade.Widget] private Gtk.Entry librieRootEntry = null;
		[Glade.Widget] private Gtk.Button browseRootDirButton = null;
		[Glade.Widget] private Gtk.Button createFilesystemButton = null;
		[Glade.Widget] private Gtk.Button preferencesCancelButton = null;
		[Glade.Widget] private Gtk.Button preferencesOkButton = null;
		[Glade.Widget] private Gtk.OptionMenu bookListSortOrder = null;
		[Glade.Widget] private Gtk.Window editLRFWindow = null;
		[Glade.Widget] private Gtk.Entry thumbnailEditEntry = null;
		[Glade.Widget] private Gtk.Entry authorEditEntry = null;
		[Glade.Widget] private Gtk.Entry authorReadingEditEntry = null;
		[Glade.Widget] private Gtk.Entry titleEditEntry = null;
		[Glade.Widget] private Gtk.Entry titleReadingEditEntry = null;
		[Glade.Widget] private Gtk.Entry descriptionEditEntry = null;
		[Glade.Widget] private Gtk.Entry creationDateEditEntry = null;
		[Glade.Widget] private Gtk.Entry publisherEditEntry = null;
		[Glade.Widget] private Gtk.Entry bookIDEditEntry = null;
		[Glade.Widget] private Gtk.Button browseEditButton = null;
		[Glade.Widget] private Gtk.Button cancelEditButton = null;
		[Glade.Widget] private Gtk.Button okEditButton = null;
		[Glade.Widget] private Gtk.Label descriptionEditLabel = null;
		[Glade.Widget] private Gtk.Window xmlEditWindow = null;
		[Glade.Widget] private Gtk.Button cancelXMLEditButton = null;
		[Glade.Widget] private Gtk.Button okXMLEditButton = null;
		[Glade.Widget] private Gtk.TextView xmlEditTextView = null;
		[Glade.Widget] private Gtk.Button editFullXMLButton = null;
		/// <summary>
		/// Paths of the chosen memory stick root. On a first run this stays null until the
		/// preferences are accepted, and it is replaced whenever a new root is saved.
		/// </summary>
		private PelmeVan.Utils.LibrieFileStructure librieFileStructure = null;
		/// <summary>
		/// Gates the RowDeleted and RowsReordered handlers. It is false while initializeList clears
		/// or refills the store, so those bulk changes don't each rewrite the index file.
		/// </summary>
		private bool realTimeUpdate = false;
		/// <summary>
		/// Sort choice shared with the option menu and the config: 0 keeps the index file's own
		/// order, 1 sorts by title, 2 by author.
		/// </summary>
		private uint sortType = 0;
		private string librieRootDir = null;
		private BookListGenGUIConfig config = null;
		/// <summary>
		/// False until a config file exists. While it is false, cancelling or closing the
		/// preferences ends the program, because there is no list to return to.
		/// </summary>
		private bool configSaved = false;
		/// <summary>
		/// Set while the XML editor is repairing a file that failed to parse during an add. It
		/// makes OK and Cancel call Application.Quit, which ends the nested loop in
		/// OnAddButtonClicked.
		/// </summary>
		private bool editingCorruptXML = false;
		/// <summary>
		/// The copy in the book folder and the file the user picked. In corrupt-XML mode, OK writes
		/// the edited XML block into both files.
		/// </summary>
		private string corruptDestXMLFile = null;
		private string corruptXMLFile = null;
		/// <summary>
		/// Row last activated in the list; the metadata and XML editors read and replace column 3
		/// of this row. A ListStore iterator stays usable only while its row exists, and
		/// initializeList clears every row.
		/// </summary>
		private Gtk.TreeIter selectedBookIterator;

		
		/// <summary>
		/// The whole program, including the main loop, runs inside the constructor, so Main returns
		/// only after Application.Quit.
		/// </summary>
		public static void Main(string[] args)
		{
			new BookListGenGUI(args);
		}

		public BookListGenGUI(string[] args)
		{
			/* Create config, autoconnect the widgets, and setup the BookList */
			Application.Init();
			// The config path is ApplicationData, then a folder and a file both named after the
			// entry assembly. For an assembly named Gen this gives ApplicationData/Gen/Gen.xml.
			string librieConfig = (System.Environment.GetFolderPath(
				System.Environment.SpecialFolder.ApplicationData) +
				System.IO.Path.DirectorySeparatorChar +
				System.Reflection.Assembly.GetEntryAssembly().GetName().Name +
				System.IO.Path.DirectorySeparatorChar +
				System.Reflection.Assembly.GetEntryAssembly().GetName().Name + ".xml");
			config = new BookListGenGUIConfig(librieConfig);
			Glade.XML gxml = new Glade.XML(null, "booklistgengui.glade", null, null);
			// Autoconnect fills the Widget fields and binds the signal handlers named in the Glade
			// file to the methods below, so setupBookList, which uses booklist and removeButton,
			// must come after it.
			gxml.Autoconnect(this);
			setupBookList();
			
			/* Check for the files existance, then setup stuff */
			if (! File.Exists(librieConfig))
			{
				// No config file means first run: the list window stays hidden and the preferences
				// window is the only way on. librieFileStructure stays null until OK is pressed
				// there.
				configSaved = false;
				MessageDialog messageDialog = new MessageDialog(bookListWindow,
					DialogFlags.DestroyWithParent,
					MessageType.Info,
					ButtonsType.Close,
					"It looks like this is the first time that you've run BookListGen. Please configure the root directory for the memory stick.");
				messageDialog.Run();
				messageDialog.Destroy();
				preferencesWindow.Show();
				bookListWindow.Hide();
			}
			else
			{
				configSaved = true;
				// The stored preferences are read back under the same keys that
				// OnPreferencesOkButtonClicked writes.
				librieRootDir = config.GetString("//BookListGen//Preferences//set[@key='rootdir']");
				sortType = (uint)config.GetInt("//BookListGen//Preferences//set[@key='sortorder']");
				// As in OnPreferencesOkButtonClicked, rows can be dragged only in the stored order.
				booklist.Reorderable = (sortType == 0);
				// initializeList reads the index through librieFileStructure, so the structure has
				// to be built before the list is loaded.
				librieFileStructure = new PelmeVan.Utils.LibrieFileStructure(librieRootDir);
				initializeList();
				preferencesWindow.Hide();
				bookListWindow.ShowAll();
			}
			
			/* Start main GUI */
			Application.Run();
		}

		/// <summary>
		/// Writes the store back to the index file. Every row's BookListItem from column 3 is added
		/// in display order, so a drag or a sort changes the saved order. A write error is shown in
		/// a dialog, and the store is left as it is.
		/// </summary>
		private void updateBookList()
		{
			Gtk.TreeIter iter;

			ListStore model = (ListStore)booklist.Model;
			PelmeVan.BookList.BookList bookList = new PelmeVan.BookList.BookList();
			bool valid = model.GetIterFirst(out iter);
			BookListItem item;

			while (valid)
			{
				item = (BookListItem)model.GetValue(iter, 3);
				bookList.AddItem(item);
				valid = model.IterNext(ref iter);
			}
			try
			{
				bookList.SaveToFile(librieFileStructure.IndexFilename, false, false);
			}
			catch (Exception e)
			{
				MessageDialog errorDialog = new MessageDialog(bookListWindow,
					DialogFlags.DestroyWithParent,
					MessageType.Error,
					ButtonsType.Close,
					"Error occurred while trying to write BookList: " + e.Message);
				errorDialog.Run();
				errorDialog.Destroy();
			}
		}

		/// <summary>
		/// Reloads the store from the index file, applies the chosen sort and saves the result at
		/// once, so the index file ends up in the displayed order. If the index can't be read, the
		/// error is shown and the store is left empty.
		/// </summary>
		private void initializeList()
		{
			// The path is escaped because the label takes Pango markup, where a bare & or < would
			// break parsing.
			bookListLocationLabel.Markup = DisplayString("<b>BookList on " + System.Security.SecurityElement.Escape(librieFileStructure.BasePath) + "</b>");
			ListStore prevModel = (ListStore)booklist.Model;
			// Clearing fires RowDeleted for each row. With realTimeUpdate off, those events don't
			// rewrite the index while it is being emptied.
			realTimeUpdate = false;
			prevModel.Clear();
			realTimeUpdate = true;
			PelmeVan.BookList.BookList bookList;
			try
			{
				bookList = new PelmeVan.BookList.BookList(librieFileStructure.IndexFilename);
			}
			catch (Exception e)
			{
				MessageDialog errorDialog = new MessageDialog(bookListWindow,
					DialogFlags.DestroyWithParent,
					MessageType.Error,
					ButtonsType.Close,
					"Error occurred while trying to read BookList: " + e.Message);
				errorDialog.Run();
				errorDialog.Destroy();
				return;
			}
			// This stays off while rows are appended. The single updateBookList call at the end
			// then writes the sorted order once.
			realTimeUpdate = false;
			switch (sortType)
			{
				// Case 0 keeps the order the index file holds. Any other value not listed here
				// also leaves the order unsorted, since the switch has no default.
				case 0:
					/* Do nothing, this is the default */
					break;
				case 1:
					IComparer titleComp = new BookListAlphabeticalTitleSort();
					bookList.Books.Sort(titleComp);
					break;
				case 2:
					IComparer authorComp = new BookListAlphabeticalAuthorSort();
					bookList.Books.Sort(authorComp);
					break;
			}
			foreach (BookListItem curBook in bookList.Books)
			{
				Gdk.Pixbuf img = null;
				// An empty GIF array gives a row with no thumbnail.
				if (curBook.GIFData.Length > 0)
				{
					img = new Gdk.Pixbuf(new MemoryStream(curBook.GIFData));
				}
				long fileSize = curBook.FileSize;
				string friendlySize;
				// Below 1 MiB the size is shown in whole KB by integer division, so 500000 bytes
				// shows as 488 KB. From 1048576 bytes up it is shown with two decimals, so 3145728
				// bytes shows as 3.00 MB.
				if (fileSize < 1048576)
				{
					fileSize /= 1024;
					friendlySize = fileSize.ToString() + " KB";
				}
				else
				{
					friendlySize = String.Format("{0:F2} MB", ((float)fileSize) / 1024d / 1024d);
				}
				string location = curBook.Location;
				// The location is shown without a leading a: prefix. The item in column 3 keeps
				// the full location.
				if (location.StartsWith("a:"))
				{
					location = location.Substring(2);
				}
				// The values are the thumbnail, the escaped markup of the title in bold with the
				// author and location below it, the size text, and the item itself. They match the
				// ListStore column types set in setupBookList.
				prevModel.AppendValues(img,
					DisplayString("<b>" +
					System.Security.SecurityElement.Escape(curBook.Title) +
					"</b>\n" +
					System.Security.SecurityElement.Escape(curBook.Author) +
					"\n" +
					System.Security.SecurityElement.Escape(location)),
					friendlySize, curBook);
			}
			realTimeUpdate = true;
			updateBookList();
		}

		/// <summary>
		/// Builds the three visible columns and the four-column store: pixbuf, markup text, size
		/// text, and the BookListItem behind the row, which is the only column saved to the index.
		/// The store's delete and reorder signals are wired here so that row changes reach the
		/// index file.
		/// </summary>
		private void setupBookList()
		{
			removeButton.Sensitive = false;			
			// Multiple selection lets Remove delete several books at once.
			booklist.Selection.Mode = SelectionMode.Multiple;
			TreeViewColumn thumbnailColumn = new TreeViewColumn();
			CellRenderer thumbnailRenderer = new CellRendererPixbuf();
			thumbnailColumn.Title = "Thumbnail";
			thumbnailColumn.PackStart(thumbnailRenderer, true);
			thumbnailColumn.AddAttribute(thumbnailRenderer, "pixbuf", 0);
			thumbnailColumn.MinWidth = 70;
			thumbnailColumn.SortOrder = Gtk.SortType.Ascending;
			TreeViewColumn bookInfoColumn = new TreeViewColumn();
			CellRenderer bookInfoRenderer = new CellRendererText();
			bookInfoColumn.Title = "Book Info";
			bookInfoColumn.PackStart(bookInfoRenderer, true);
			bookInfoColumn.AddAttribute(bookInfoRenderer, "markup", 1);
			bookInfoColumn.Sizing = TreeViewColumnSizing.Autosize;
			bookInfoColumn.SortOrder = Gtk.SortType.Ascending;
			TreeViewColumn fileSizeColumn = new TreeViewColumn();
			CellRenderer fileSizeRenderer = new CellRendererText();
			CellRenderer heightRetardRenderer = new CellRendererText();
			// An extra empty text renderer with height 90 is packed into the size column. It gives
			// every row a fixed minimum height for the thumbnails.
			heightRetardRenderer.Height = 90;
			fileSizeColumn.Title = "File Size";
			fileSizeColumn.PackStart(heightRetardRenderer, true);
			fileSizeColumn.PackStart(fileSizeRenderer, false);
			fileSizeColumn.AddAttribute(fileSizeRenderer, "text", 2);
			fileSizeColumn.Alignment = 1.00F;
			booklist.AppendColumn(thumbnailColumn);
			booklist.AppendColumn(bookInfoColumn);
			booklist.AppendColumn(fileSizeColumn);
			ListStore newModel = new ListStore(typeof (Gdk.Pixbuf),
				typeof (string),
				typeof (string),
				typeof (BookListItem));
			booklist.Model = newModel;
			// Remove is enabled only while rows are selected.
			booklist.Selection.Changed += new EventHandler(OnSelectionChanged);
			// Reorder and delete signals save through updateBookList, but only while
			// realTimeUpdate is set.
			booklist.Model.RowsReordered += new Gtk.RowsReorderedHandler(OnBookListOrderChanged);
			booklist.Model.RowDeleted += new Gtk.RowDeletedHandler(OnBookListRowDeleted);
		}

		/// <summary>
		/// Prepares text for GTK. If the OS version string contains Unix, the input comes back
		/// unchanged. Elsewhere it is encoded to UTF-8 bytes and those bytes are decoded with the
		/// default code page, so each UTF-8 byte becomes one character of that code page.
		/// </summary>
		public string DisplayString(string InputString)
		{
			/* Only do anything on Windows */
			if (Environment.OSVersion.ToString().IndexOf("Unix") != -1)
			{
				return InputString;
			}
			/* We need to convert from UTF-8 to whatever the default encoding is. */
			byte[] utfAsString = Encoding.UTF8.GetBytes(InputString);
			return Encoding.Default.GetString(utfAsString);
		}

		/// <summary>
		/// Reverse of DisplayString, for text read from entries. Off Unix, the string is encoded in
		/// the default code page, those bytes are converted from UTF-8 to UTF-16 and decoded as
		/// UTF-16. Unchanged text that came through DisplayString comes back as the original string
		/// when the code page maps each byte value back to itself.
		/// </summary>
		public string AcceptString(string InputString)
		{
			/* Only do anything on Windows */
			if (Environment.OSVersion.ToString().IndexOf("Unix") != -1)
			{
				return InputString;
			}
			/* Get byte-data of string as it's currently encoded, but as "ANSI". Convert
			from ANSI encoding to UTF-8 encoding. We can now claim that we're working
			with UTF-8. */
			byte[] ansiString = Encoding.Default.GetBytes(InputString);
			byte[] utfAsString = Encoding.Convert(Encoding.UTF8, Encoding.Unicode, ansiString);
			return Encoding.Unicode.GetString(utfAsString);
		}

		/// <summary>
		/// Opens the raw XML editor for the row last activated. The LRF file is looked up in the
		/// book folder by the part of the location after the last slash, so a:/x/book.lrf gives
		/// book.lrf; a location with no slash is used whole. Clearing editingCorruptXML makes OK
		/// write only this one file.
		/// </summary>
		public void OnEditFullXMLButtonClicked(object o, EventArgs args)
		{
			TreeModel model = booklist.Model;
			BookListItem item = (BookListItem)model.GetValue(selectedBookIterator, 3);
			int locationStart = item.Location.LastIndexOf("/");
			string fileName = item.Location.Substring((locationStart + 1));
			if (!File.Exists(librieFileStructure.LRFDirectory + System.IO.Path.DirectorySeparatorChar + fileName))
			{
				MessageDialog errorDialog = new MessageDialog(editLRFWindow,
					DialogFlags.DestroyWithParent ,
					MessageType.Error,
					ButtonsType.Close,
					"Could not locate the LRF file for the selected book. Unable to edit XML information.");
				errorDialog.Run();
				errorDialog.Destroy();
			}
			else
			{
				LRFFile lrf = new LRFFile(librieFileStructure.LRFDirectory +
					System.IO.Path.DirectorySeparatorChar +
					fileName);
				TextBuffer newBuffer = new TextBuffer(null);
				if (Environment.OSVersion.ToString().IndexOf("Unix") != -1)
				{
					newBuffer.Text = DisplayString(Encoding.Unicode.GetString(lrf.XMLInfoBlock));
				}
				else
				{
					// The decoded block starts with the byte order mark as its first character,
					// and here it is cut off before display. On the Unix branch above it is left
					// in the text, and OnOKXMLEditButtonClicked drops it before saving.
					newBuffer.Text = DisplayString(Encoding.Unicode.GetString(lrf.XMLInfoBlock).Substring(1));
            	}
				xmlEditTextView.Buffer = newBuffer;
				editingCorruptXML = false;
				xmlEditWindow.Show();
			}
		}

		public void OnXMLEditWindowDeleteEvent(object o, DeleteEventArgs args)
		{
			// Closing the window is Cancel, so in corrupt-XML mode it also ends the nested main
			// loop in OnAddButtonClicked.
			OnCancelXMLEditButtonClicked(o, args);
			// RetVal true stops GTK from destroying the window, so it can be shown again later.
			args.RetVal = true;
		}

		/// <summary>
		/// In corrupt-XML mode, leaving needs a Yes. No keeps the editor open and the nested loop
		/// running.
		/// </summary>
		public void OnCancelXMLEditButtonClicked(object o, EventArgs args)
		{
			if (editingCorruptXML)
			{
				MessageDialog errorDialog = new MessageDialog(xmlEditWindow,
					DialogFlags.DestroyWithParent,
					MessageType.Warning,
					ButtonsType.YesNo,
					DisplayString("This LRF file has corrupt XML. Are you sure you want to quit without fixing it?"));
				ResponseType response = (ResponseType)errorDialog.Run();
				errorDialog.Destroy();
				if (response != ResponseType.Yes)
				{
					return;
				}
				else
				{
					xmlEditWindow.Hide();
					Application.Quit();
				}
			}
			else
			{
				xmlEditWindow.Hide();
			}
		}

		/// <summary>
		/// Checks that the edited text parses, asks for confirmation, then stores it as the XML
		/// block, either into the two files of an add in progress or into the activated row's file.
		/// </summary>
		public void OnOKXMLEditButtonClicked(object o, EventArgs args)
		{
			// A U+FEFF byte order mark goes in front of the text so that XmlTextReader reads the
			// bytes as UTF-16. A mark the text still holds (on Unix it is left in for display) is
			// dropped first, so the bytes stored back into the LRF file carry exactly one.
			byte[] utfEncodedBytes = Encoding.Unicode.GetBytes("\uFEFF" + AcceptString(xmlEditTextView.Buffer.Text).TrimStart('\uFEFF'));
			MemoryStream memStream = new MemoryStream(utfEncodedBytes);
			System.Xml.XmlTextReader reader;
			try
			{
				// Reading every node to the end is the whole check: any parse error throws, is
				// shown, and leaves the editor open with its text. With XmlResolver null, the
				// reader fetches no external DTD or entity.
				reader = new System.Xml.XmlTextReader(memStream);
				reader.XmlResolver = null;
				reader.MoveToContent();
				do {} while (reader.Read());
			}
			catch (Exception e)
			{
				MessageDialog errorDialog = new MessageDialog(xmlEditWindow,
					DialogFlags.DestroyWithParent,
					MessageType.Error,
					ButtonsType.Cancel,
					DisplayString("XML could not be validated: " + System.Security.SecurityElement.Escape(e.Message)));
				errorDialog.Run();
				errorDialog.Destroy();
				return;
			}
			MessageDialog questionDialog = new MessageDialog(xmlEditWindow,
				DialogFlags.DestroyWithParent,
				MessageType.Warning,
				ButtonsType.YesNo,
				DisplayString("Are you sure you want to update the LRF file with this XML Meta-Information?"));
			ResponseType qresp = (ResponseType)questionDialog.Run();
			questionDialog.Destroy();
			if (qresp != ResponseType.Yes)
			{
				return;
			}
			// Corrupt mode writes the new block into both the copy and the picked original, then
			// ends the nested loop so that OnAddButtonClicked retries the parse.
			if (editingCorruptXML)
			{
				LRFFile destLRF = new LRFFile(corruptDestXMLFile);
				LRFFile srcLRF = new LRFFile(corruptXMLFile);
				destLRF.XMLInfoBlock = utfEncodedBytes;
				srcLRF.XMLInfoBlock = utfEncodedBytes;
				byte[] srcArray = srcLRF.getAsBytes();
				byte[] destArray = destLRF.getAsBytes();
				// File.Create truncates each file before the whole re-serialized LRF is written
				// into it.
				System.IO.FileStream streamOne = System.IO.File.Create(corruptXMLFile);
				streamOne.Write(srcArray, 0, srcArray.Length);
				streamOne.Close();
				System.IO.FileStream streamTwo = System.IO.File.Create(corruptDestXMLFile);
				streamTwo.Write(destArray, 0, destArray.Length);
				streamTwo.Close();
				xmlEditWindow.Hide();
				Application.Quit();
			}
			else
			{
				TreeModel model = booklist.Model;
				BookListItem item = (BookListItem)model.GetValue(selectedBookIterator, 3);
				int locationStart = item.Location.LastIndexOf("/");
				string fileName = item.Location.Substring((locationStart + 1));
				string destPath = librieFileStructure.LRFDirectory + System.IO.Path.DirectorySeparatorChar + fileName;
				if (!File.Exists(destPath))
				{
					MessageDialog errorDialog = new MessageDialog(editLRFWindow,
						DialogFlags.DestroyWithParent ,
						MessageType.Warning,
						ButtonsType.Close,
						"Could not locate the LRF file for the selected book. Unable to save XML information.");
					errorDialog.Run();
					errorDialog.Destroy();
				}
				else
				{
					LRFFile lrf = new LRFFile(librieFileStructure.LRFDirectory +
						System.IO.Path.DirectorySeparatorChar +
						fileName);
					lrf.XMLInfoBlock = utfEncodedBytes;
					System.IO.FileStream stream = System.IO.File.Create(destPath);
					byte[] lrfArray = lrf.getAsBytes();
					stream.Write(lrfArray, 0, lrfArray.Length);
					stream.Close();
					/* Update item in book list! */
					BookListItem newItem = new BookListItem(new LRFFile(destPath), librieFileStructure.GetRelativeLocation(destPath), false);
					model.SetValue(selectedBookIterator, 3, newItem);
					// The metadata fields are refreshed from the new item because the metadata
					// window may still be showing this book.
					thumbnailEditEntry.Text = DisplayString("");
					authorEditEntry.Text = DisplayString(newItem.Author);
					authorReadingEditEntry.Text = DisplayString(newItem.AuthorReading);
					titleEditEntry.Text = DisplayString(newItem.Title);
					titleReadingEditEntry.Text = DisplayString(newItem.TitleReading);
					descriptionEditEntry.Text = DisplayString("");
					creationDateEditEntry.Text = DisplayString(newItem.Date);
					publisherEditEntry.Text = DisplayString(newItem.Publisher);
					bookIDEditEntry.Text = DisplayString(newItem.ID);
					/* Find the description in the XML data */
					MemoryStream xmlStream = new MemoryStream(lrf.XMLInfoBlock);
					reader = new System.Xml.XmlTextReader(xmlStream);
					reader.XmlResolver = null;
					reader.MoveToContent();
					while (reader.Read())
					{
						if (reader.NodeType == System.Xml.XmlNodeType.Element)
						{
							if (reader.IsEmptyElement)
							{
								/* This means the XML is in the format <Element /> */
								continue;
							}
							switch (reader.Name)
							{
								case "FreeText":
									descriptionEditEntry.Text = DisplayString(reader.ReadElementString().Trim());
									break;
								default:
									break;
							}
						}
					}
					// Saves the index so that it holds the rebuilt item.
					updateBookList();
					xmlEditWindow.Hide();
				}
			}
		}

		/// <summary>
		/// Only Cancel leaves the entry unchanged. Any other response, including closing the
		/// dialog, puts the selected file name in.
		/// </summary>
		public void OnBrowseEditButtonClicked(object o, EventArgs args)
		{
			FileSelection fileSelector = new FileSelection("Select Thumbnail Image");
			fileSelector.SelectMultiple = false;
			fileSelector.Show();
			ResponseType response = (ResponseType)fileSelector.Run();
			fileSelector.Hide();
			if (response == ResponseType.Cancel)
			{
				return;
			}
			thumbnailEditEntry.Text = DisplayString(fileSelector.Filename);
		}

		/// <summary>
		/// Reloading from the index rebuilds every display row, so changes the XML editor has
		/// already saved become visible.
		/// </summary>
		public void OnCancelEditButtonClicked(object o, EventArgs args)
		{
			initializeList();
			editLRFWindow.Hide();
		}

		/// <summary>
		/// Copies the edit fields into the row's BookListItem in place and loads a new thumbnail if
		/// one was chosen. It then rebuilds the LRF file's XML block from the old one and rewrites
		/// the file. The index is saved and reloaded even when the LRF file is missing, so the list
		/// keeps the edits either way.
		/// </summary>
		public void OnOKEditButtonClicked(object o, EventArgs args)
		{
			TreeModel model = booklist.Model;
			BookListItem item = (BookListItem)model.GetValue(selectedBookIterator, 3);
			item.Author = AcceptString(authorEditEntry.Text);
			item.AuthorReading = AcceptString(authorReadingEditEntry.Text);
			item.Title = AcceptString(titleEditEntry.Text);
			item.TitleReading = AcceptString(titleReadingEditEntry.Text);
			item.Date = creationDateEditEntry.Text;
			item.Publisher = AcceptString(publisherEditEntry.Text);
			item.ID = bookIDEditEntry.Text;
			byte[] imageBytes = null;
			string thumbnailPath = thumbnailEditEntry.Text;
			// An empty thumbnail path keeps the existing image. A path to a missing file is
			// reported, cleared and then treated as empty.
			if (thumbnailPath != "")
			{
				if (!System.IO.File.Exists(thumbnailPath))
				{
					MessageDialog errorDialog = new MessageDialog(editLRFWindow,
						DialogFlags.DestroyWithParent ,
						MessageType.Error,
						ButtonsType.Close,
						"Thumbnail file does not exist");
					errorDialog.Run();
					errorDialog.Destroy();
					thumbnailEditEntry.Text = DisplayString("");
					thumbnailPath = "";
				}
				else
				{
					// The array is sized from the file length and filled in 4096-byte chunks at a
					// running offset.
					imageBytes = new byte[new System.IO.FileInfo(thumbnailPath).Length];
					byte[] buffer = new byte[4096];
					System.IO.FileStream infile = new System.IO.FileStream(thumbnailPath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
					int bytesRead;
					int byteOffset;
					byteOffset = 0;
					while ((bytesRead=infile.Read(buffer,0,4096))!=0)
					{
						Buffer.BlockCopy(buffer, 0, imageBytes, byteOffset, bytesRead);
						byteOffset += bytesRead;
					}
					infile.Close();
					buffer=null;
					item.GIFData = imageBytes;
				}
			}
			int locationStart = item.Location.LastIndexOf("/");
			string fileName = item.Location.Substring((locationStart + 1));
			string destPath = librieFileStructure.LRFDirectory + System.IO.Path.DirectorySeparatorChar + fileName;
			if (!File.Exists(destPath))
			{
				MessageDialog errorDialog = new MessageDialog(editLRFWindow,
					DialogFlags.DestroyWithParent ,
					MessageType.Warning,
					ButtonsType.Close,
					"Could not locate the LRF file for the selected book. LRF file will not be updated.");
				errorDialog.Run();
				errorDialog.Destroy();
			}
			else
			{
				LRFFile lrf = new LRFFile(librieFileStructure.LRFDirectory +
					System.IO.Path.DirectorySeparatorChar +
					fileName);
				/* Only replace image data if a new file was found */
				if (thumbnailPath != "")
				{
					lrf.GIFData = imageBytes;
				}
				/* Create new XML data */
				MemoryStream theStream = new MemoryStream();
				// UnicodeEncoding gives UTF-16 output, the encoding the XML editor uses to decode
				// and store the block.
				System.Xml.XmlTextWriter writer = new System.Xml.XmlTextWriter(theStream, new System.Text.UnicodeEncoding());
				writer.Formatting = System.Xml.Formatting.Indented;
				writer.WriteStartDocument();
				/* Create main XML element */
				writer.WriteStartElement("Info");
				writer.WriteAttributeString("version", "1.0");
				/* Find other elements in the XML data */
				System.Xml.XmlTextReader reader;
				MemoryStream xmlStream = new MemoryStream(lrf.XMLInfoBlock);
				reader = new System.Xml.XmlTextReader(xmlStream);
				reader.XmlResolver = null;
				reader.MoveToContent();
				// The old XML is walked element by element. Known fields are written from the
				// edited item, and any other element is copied unchanged. So only elements already
				// present in the file appear in the output, and a field that is missing stays
				// missing. WriteNode leaves the reader on the node after the one it copied, and that
				// node is taken next instead of being read past.
				bool copied = false;
				while (copied || reader.Read())
				{
					copied = false;
					// An empty element such as <Title /> does not take this branch, so it is not
					// rewritten from the item.
					if (reader.NodeType == System.Xml.XmlNodeType.Element && !reader.IsEmptyElement)
					{
						// BookInfo and DocInfo get only a start tag here; the loop then handles
						// their children one by one.
						if (reader.Name == "BookInfo")
						{
							writer.WriteStartElement("BookInfo");
						}
						else if (reader.Name == "DocInfo")
						{
							writer.WriteStartElement("DocInfo");
						}
						else {
							switch (reader.Name)
							{
								// Each known field becomes a new element built from the item. The
								// old element's text and end tag match no branch on the following
								// reads, so they are dropped.
								case "BookID":
									writer.WriteStartElement("BookID");
									writer.WriteString(item.ID);
									writer.WriteEndElement();
									break;
								case "Author":
									writer.WriteStartElement("Author");
									writer.WriteAttributeString("reading", item.AuthorReading);
									writer.WriteString(item.Author);
									writer.WriteEndElement();
									break;
								case "Title":
									writer.WriteStartElement("Title");
									writer.WriteAttributeString("reading", item.TitleReading);
									writer.WriteString(item.Title);
									writer.WriteEndElement();
									break;
								case "Publisher":
									writer.WriteStartElement("Publisher");
									writer.WriteString(item.Publisher);
									writer.WriteEndElement();
									break;
								case "CreationDate":
									writer.WriteStartElement("CreationDate");
									writer.WriteString(item.Date);
									writer.WriteEndElement();
									break;
								case "FreeText":
									writer.WriteStartElement("FreeText");
									writer.WriteString(AcceptString(descriptionEditEntry.Text));
									writer.WriteEndElement();
									break;
								// Any other element is copied with all its content unchanged.
								default:
									writer.WriteNode(reader, false);
									copied = true;
									break;
							}
						}
					}
					else if ((reader.NodeType == System.Xml.XmlNodeType.EndElement && reader.Name == "BookInfo") || reader.Name == "DocInfo")
					{
						writer.WriteNode(reader, false);
						copied = true;
					}
				}
				// WriteEndDocument closes any element still open, including the root Info.
				writer.WriteEndDocument();
				writer.Close();
				reader.Close();
				// The new block replaces the old one, and the whole LRF file is serialized and
				// written over the file on disk.
				lrf.XMLInfoBlock = theStream.ToArray();
				System.IO.FileStream stream = System.IO.File.Create(destPath);
				byte[] lrfArray = lrf.getAsBytes();
				stream.Write(lrfArray, 0, lrfArray.Length);
				stream.Close();
			}
			// Saving and then reloading makes the display column show the edited title and author,
			// with the chosen sort applied.
			updateBookList();
			initializeList();
			editLRFWindow.Hide();
		}

		/// <summary>
		/// Closing the metadata window acts like Cancel. RetVal true keeps the window for reuse.
		/// </summary>
		public void OnEditLRFWindowDeleteEvent(object o, DeleteEventArgs args)
		{
			initializeList();
			editLRFWindow.Hide();
			args.RetVal = true;
		}

		/// <summary>
		/// Runs on a double-click or Enter on a row. It records the row for both editors and fills
		/// the edit fields from its item. The thumbnail entry starts empty, which OK reads as
		/// keeping the current image.
		/// </summary>
		public void OnBooklistRowActivated(object o, RowActivatedArgs args)
		{
			TreeModel model = booklist.Model;
			TreeIter iter;
			model.GetIter(out iter, args.Path);
			selectedBookIterator = iter;
			BookListItem item = (BookListItem)model.GetValue(iter, 3);
			thumbnailEditEntry.Text = DisplayString("");
			authorEditEntry.Text = DisplayString(item.Author);
			authorReadingEditEntry.Text = DisplayString(item.AuthorReading);
			titleEditEntry.Text = DisplayString(item.Title);
			titleReadingEditEntry.Text = DisplayString(item.TitleReading);
			descriptionEditEntry.Text = DisplayString("");
			creationDateEditEntry.Text = DisplayString(item.Date);
			publisherEditEntry.Text = DisplayString(item.Publisher);
			bookIDEditEntry.Text = DisplayString(item.ID);
			int locationStart = item.Location.LastIndexOf("/");
			string fileName = item.Location.Substring((locationStart + 1));
			// Without the LRF file the description can't be read or written back, so its entry and
			// label are hidden.
			if (!File.Exists(librieFileStructure.LRFDirectory + System.IO.Path.DirectorySeparatorChar + fileName))
			{
				MessageDialog errorDialog = new MessageDialog(editLRFWindow,
					DialogFlags.DestroyWithParent ,
					MessageType.Warning,
					ButtonsType.Close,
					"Could not locate the LRF file for the selected book. LRF file will not be updated.");
				errorDialog.Run();
				errorDialog.Destroy();
				descriptionEditEntry.Hide();
				descriptionEditLabel.Hide();
			}
			else
			{
				LRFFile lrf = new LRFFile(librieFileStructure.LRFDirectory +
					System.IO.Path.DirectorySeparatorChar +
					fileName);
				/* Find the description in the data */
				System.Xml.XmlTextReader reader;
				MemoryStream xmlStream = new MemoryStream(lrf.XMLInfoBlock);
				reader = new System.Xml.XmlTextReader(xmlStream);
				reader.XmlResolver = null;
				reader.MoveToContent();
				while (reader.Read())
				{
					if (reader.NodeType == System.Xml.XmlNodeType.Element)
					{
						if (reader.IsEmptyElement)
						{
							/* This means the XML is in the format <Element /> */
							continue;
						}
						switch (reader.Name)
						{
							case "FreeText":
								descriptionEditEntry.Text = DisplayString(reader.ReadElementString().Trim());
								break;
							default:
								break;
						}
					}
				}
				descriptionEditEntry.Show();
				descriptionEditLabel.Show();
			}
			editLRFWindow.Show();
		}

		/// <summary>
		/// Closing the main window ends the main loop. RetVal true stops GTK from destroying the
		/// window first.
		/// </summary>
		public void OnBookListWindowDeleteEvent(object o, DeleteEventArgs args)
		{
			Application.Quit();
			args.RetVal = true;
		}

		/// <summary>
		/// Copies each picked LRF file into the book folder, reads it into a new row, and at the
		/// end saves and reloads the list. A file whose XML block fails to parse opens the XML
		/// editor and waits for it before trying again.
		/// </summary>
		public void OnAddButtonClicked(object o, EventArgs args)
		{
			FileSelection fileSelector = new FileSelection("Select LRF file(s) to add to the memory stick/BookList");
			fileSelector.SelectMultiple = true;
			fileSelector.ShowAll();
			// Complete with a pattern makes the file list show only names matching *.lrf.
			fileSelector.Complete("*.lrf");
			ResponseType response = (ResponseType)fileSelector.Run();
			fileSelector.Hide();
			if (response == ResponseType.Cancel)
			{
				return;
			}
			foreach (string curFile in fileSelector.Selections)
			{
				string destFile = librieFileStructure.LRFDirectory + System.IO.Path.DirectorySeparatorChar +
					System.IO.Path.GetFileName(curFile);
				// A file picked from the book folder itself is already in place: it is listed, not
				// copied onto itself.
				bool inPlace = System.IO.Path.GetFullPath(curFile) == System.IO.Path.GetFullPath(destFile);
				// An existing file of the same name is replaced only after a Yes; No skips just
				// this file. A file picked from the book folder itself is neither asked about nor
				// copied.
				if (File.Exists(destFile) && !inPlace)
				{
					MessageDialog questionDialog = new MessageDialog(bookListWindow,
						DialogFlags.DestroyWithParent ,
						MessageType.Warning,
						ButtonsType.YesNo,
						DisplayString(System.Security.SecurityElement.Escape(destFile) + " already exists. Do you want to overwrite?"));
					ResponseType response2 = (ResponseType)questionDialog.Run();
					questionDialog.Destroy();
					if (response2 != ResponseType.Yes)
					{
						continue;
					}
					File.Delete(destFile);
				}
				try
				{
					if (!inPlace)
					{
						File.Copy(curFile, destFile);
					}
				}
				catch (Exception e)
				{
					MessageDialog errorDialog = new MessageDialog(bookListWindow,
						DialogFlags.DestroyWithParent ,
						MessageType.Error,
						ButtonsType.Close,
						"Error Adding File: " + e.Message);
					errorDialog.Run();
					errorDialog.Destroy();
					// A copy failure ends the whole add: the files after this one are skipped, and
					// the list is neither saved nor reloaded.
					return;
				}
				BookListItem item;
				try
				{
					item = new BookListItem(new LRFFile(destFile), librieFileStructure.GetRelativeLocation(destFile), false);
				}
				catch (XMLInfoParseException e)
				{
					MessageDialog errorDialog = new MessageDialog(bookListWindow,
						DialogFlags.DestroyWithParent ,
						MessageType.Error,
						ButtonsType.Close,
						DisplayString("Error occurred while parsing XML block in LRF file '" + curFile + "'\n\nReason: " +
							System.Security.SecurityElement.Escape(e.Message) + "\n\n The XML Editor will be opened so that the file can be corrected."));
					errorDialog.Run();
					errorDialog.Destroy();
					// The editor gets the copy's XML block, and the corrupt fields tell OK which
					// two files to write it into.
					LRFFile lrf = new LRFFile(destFile);
					TextBuffer newBuffer = new TextBuffer(null);
					if (Environment.OSVersion.ToString().IndexOf("Unix") != -1)
					{
						newBuffer.Text = DisplayString(Encoding.Unicode.GetString(lrf.XMLInfoBlock));
					}
					else
					{
						newBuffer.Text = DisplayString(Encoding.Unicode.GetString(lrf.XMLInfoBlock).Substring(1));
	            	}
					xmlEditTextView.Buffer = newBuffer;
					editingCorruptXML = true;
					corruptDestXMLFile = destFile;
					corruptXMLFile = curFile;
					xmlEditWindow.Show();
					// A nested main loop blocks this foreach until the XML editor calls
					// Application.Quit, on OK, Cancel or closing the window. Parsing is then
					// retried on the file as it now is.
					Gtk.Application.Run();
					// Retries after the editor closes. If the user left without repairing the
					// block, or the new text still fails, the file is reported and skipped, though
					// its copy stays in the book folder.
					try
					{
						item = new BookListItem(new LRFFile(destFile), librieFileStructure.GetRelativeLocation(destFile), false);
					}
					catch (Exception e2)
					{
						MessageDialog errorDialog2 = new MessageDialog(bookListWindow,
							DialogFlags.DestroyWithParent ,
							MessageType.Error,
							ButtonsType.Close,
							DisplayString("Failed to add LRF file '" + curFile + "'\n\nReason: " + System.Security.SecurityElement.Escape(e2.Message)));
						errorDialog2.Run();
						errorDialog2.Destroy();
						continue;
					}
				}
				catch (Exception e)
				{
					MessageDialog errorDialog = new MessageDialog(bookListWindow,
						DialogFlags.DestroyWithParent ,
						MessageType.Error,
						ButtonsType.Close,
						DisplayString("Error occurred while loading '" + curFile + "': " + e.Message));
					errorDialog.Run();
					errorDialog.Destroy();
					continue;
				}
				Gdk.Pixbuf img = null;
				if (item.GIFData.Length > 0)
				{
					img = new Gdk.Pixbuf(new MemoryStream(item.GIFData));
				}
				long fileSize = item.FileSize;
				string friendlySize;
				if (fileSize < 1048576)
				{
					fileSize /= 1024;
					friendlySize = fileSize.ToString() + " KB";
				}
				else
				{
					friendlySize = String.Format("{0:F2} MB", ((float)fileSize) / 1024d / 1024d);
				}
				string location = item.Location;
				if (location.StartsWith("a:"))
				{
					location = location.Substring(2);
				}
				ListStore model = (ListStore)booklist.Model;
				// Appends at the end of the store. The updateBookList and initializeList calls
				// after the loop save this order and then re-sort it.
				model.AppendValues(img,
					DisplayString("<b>" +
					System.Security.SecurityElement.Escape(item.Title) +
					"</b>\n" +
					System.Security.SecurityElement.Escape(item.Author) +
					"\n" +
					System.Security.SecurityElement.Escape(location)),
					friendlySize, item);
			}
			updateBookList();
			initializeList();
		}

		/// <summary>
		/// SetHistory selects the option-menu item at index sortType, so the order of the menu
		/// items must match the meanings 0, 1 and 2.
		/// </summary>
		public void OnPreferencesButtonClicked(object o, EventArgs args)
		{
			bookListSortOrder.SetHistory(sortType);
			librieRootEntry.Text = librieRootDir;
			preferencesWindow.Show();
		}

		/// <summary>
		/// Before the first save there is no list to return to, so Cancel offers to quit; No keeps
		/// the preferences open.
		/// </summary>
		public void OnPreferencesCancelButtonClicked(object o, EventArgs args)
		{
			if (configSaved)
			{
				preferencesWindow.Hide();
			}
			else
			{
				MessageDialog errorDialog = new MessageDialog(bookListWindow,
					DialogFlags.DestroyWithParent,
					MessageType.Warning,
					ButtonsType.YesNo,
					"Preferences have not been saved. If you close this window, BookListGen will exit. Are you sure you want to quit without saving?");
				ResponseType response = (ResponseType)errorDialog.Run();
				errorDialog.Destroy();
				if (response == ResponseType.Yes)
				{
					Application.Quit();
				}
			}
		}

		/// <summary>
		/// Before the first save, closing the preferences quits the program.
		/// </summary>
		public void OnPreferencesWindowDeleteEvent(object o, DeleteEventArgs args)
		{
			if (configSaved)
			{
				preferencesWindow.Hide();
				args.RetVal = true;
			}
			else
			{
				Application.Quit();
			}
		}

		public void OnCloseButtonClicked(object o, EventArgs args)
		{
			Application.Quit();
		}

		/// <summary>
		/// Deletes the LRF files of all selected rows and removes those rows. Each Remove fires
		/// RowDeleted, so the index is rewritten after every removed row.
		/// </summary>
		public void OnRemoveButtonClicked(object o, EventArgs args)
		{
			TreeIter iter;
			TreeModel model;
			MessageDialog errorDialog = new MessageDialog(bookListWindow,
				DialogFlags.DestroyWithParent,
				MessageType.Question,
				ButtonsType.YesNo,
				"Really delete the " + booklist.Selection.CountSelectedRows() + " selected LRF file(s)? They will be deleted from the memory stick and removed from the BookList.");
			ResponseType response = (ResponseType)errorDialog.Run();
			errorDialog.Destroy();
			// Only Yes deletes: closing the dialog or pressing Escape keeps the files.
			if (response != ResponseType.Yes)
			{
				return;
			}
			// Iterators are collected before any removal because removing a row shifts the paths
			// of the rows after it. ListStore iterators stay valid while other rows are removed.
			TreePath[] selectedRows = booklist.Selection.GetSelectedRows(out model);
			System.Collections.ArrayList dupArray = new System.Collections.ArrayList();
			foreach (TreePath curTree in selectedRows)
			{
				model.GetIter(out iter, curTree);
				dupArray.Add(iter);
			}
			foreach (TreeIter curTree in dupArray)
			{
				iter = curTree;
				BookListItem item = (BookListItem)model.GetValue(iter, 3);
				int locationStart = item.Location.LastIndexOf("/");
				string fileName = item.Location.Substring((locationStart + 1));
				// A missing file is reported, but its row is still removed. A failed delete keeps
				// the row.
				if (!File.Exists(librieFileStructure.LRFDirectory + System.IO.Path.DirectorySeparatorChar + fileName))
				{
					MessageDialog questionDialog = new MessageDialog(bookListWindow,
						DialogFlags.DestroyWithParent ,
						MessageType.Warning,
						ButtonsType.Close,
						DisplayString("LRF File does not exist: " + System.Security.SecurityElement.Escape(librieFileStructure.LRFDirectory +
							System.IO.Path.DirectorySeparatorChar +
							fileName)));
					questionDialog.Run();
					questionDialog.Destroy();
				}
				else
				{
					try
					{
						File.Delete(librieFileStructure.LRFDirectory + System.IO.Path.DirectorySeparatorChar + fileName);
					}
					catch (Exception e)
					{
						MessageDialog errorDialog2 = new MessageDialog(bookListWindow,
							DialogFlags.DestroyWithParent ,
							MessageType.Error,
							ButtonsType.Close,
							"Error Deleting LRF File: " + e.Message);
						errorDialog2.Run();
						errorDialog2.Destroy();
						continue;
					}
				}
				((ListStore)model).Remove(ref iter);
			}
		}

		private void OnSelectionChanged(object o, EventArgs args)
		{
			// Enables Remove while at least one row is selected and disables it otherwise.
			if (((TreeSelection)o).CountSelectedRows() > 0)
			{
				removeButton.Sensitive = true;
			}
			else
			{
				removeButton.Sensitive = false;
			}
		}

		/// <summary>
		/// Dragging in a reorderable list inserts the row at its new place and deletes the old one,
		/// so this handler is what saves a dragged order.
		/// </summary>
		private void OnBookListRowDeleted(object o, RowDeletedArgs args)
		{
			if (realTimeUpdate)
			{
				updateBookList();
			}
		}

		private void OnBookListOrderChanged(object o, RowsReorderedArgs args)
		{
			if (realTimeUpdate)
			{
				updateBookList();
			}
		}

		/// <summary>
		/// Yes rebuilds the index from every LRF file the folder structure reports, then reloads.
		/// No only reloads the existing index. A failed save returns before the reload.
		/// </summary>
		private void OnRefreshButtonClicked(object o, EventArgs args)
		{
			MessageDialog errorDialog = new MessageDialog(bookListWindow,
				DialogFlags.DestroyWithParent,
				MessageType.Question,
				ButtonsType.YesNo,
				"Do you want to add all LRF files on the memory stick to the BookList? Selecting " +
				"Yes will recreate the BookList from files on the memory stick. " +
				"Selecting No will reload the current BookList from the memory stick.");
			ResponseType response = (ResponseType)errorDialog.Run();
			errorDialog.Destroy();
			if (response == ResponseType.Yes)
			{
				PelmeVan.BookList.BookList newBookList = new PelmeVan.BookList.BookList();
				System.Collections.ArrayList lrfFiles = librieFileStructure.GetLRFFiles();
				foreach (string curFile in lrfFiles)
				{
					// A file that can't be read is reported and left out of the rebuilt list.
					try
					{
						newBookList.AddItem(new BookListItem(new LRFFile(curFile), librieFileStructure.GetRelativeLocation(curFile), false));
					}
					catch (Exception e)
					{
						MessageDialog errorDialog2 = new MessageDialog(bookListWindow,
							DialogFlags.DestroyWithParent ,
							MessageType.Error,
							ButtonsType.Close,
							DisplayString("Error occurred while loading '" + System.Security.SecurityElement.Escape(curFile) + "': " +
								System.Security.SecurityElement.Escape(e.Message)));
						errorDialog2.Run();
						errorDialog2.Destroy();
					}
				}
				try
				{
					newBookList.SaveToFile(librieFileStructure.IndexFilename, false, false);
				}
				catch (Exception e)
				{
					MessageDialog errorDialog2 = new MessageDialog(bookListWindow,
						DialogFlags.DestroyWithParent,
						MessageType.Error,
						ButtonsType.Close,
						"Error occurred while trying to write BookList: " + e.Message);
					errorDialog2.Run();
					errorDialog2.Destroy();
					return;
				}
			}
			initializeList();
		}

		private void OnBrowseRootDirButtonClicked(object o, EventArgs args)
		{
			FileSelection fileSelector = new FileSelection("Select root directory of the memory stick");
			fileSelector.SelectMultiple = false;
			// Hiding the file list, the name entry and the file operation buttons leaves only the
			// directory tree, so the chosen value is the directory the user browsed to.
			fileSelector.FileList.Parent.Hide();
			fileSelector.SelectionEntry.Hide();
			fileSelector.HideFileopButtons();
			fileSelector.Show();
			ResponseType response = (ResponseType)fileSelector.Run();
			fileSelector.Hide();
			if (response == ResponseType.Cancel)
			{
				return;
			}
			librieRootEntry.Text = DisplayString(fileSelector.Filename);
		}

		/// <summary>
		/// Builds the folder layout under the typed root through
		/// LibrieFileStructure.CreateDirStructure. The typed root itself must already exist, and
		/// the preferences are not saved here.
		/// </summary>
		private void OnCreateFilesystemButtonClicked(object o, EventArgs args)
		{
			if (!System.IO.Directory.Exists(librieRootEntry.Text))
			{
				MessageDialog errorDialog = new MessageDialog(bookListWindow,
					DialogFlags.DestroyWithParent ,
					MessageType.Error,
					ButtonsType.Close,
					"The specified directory does not exist.");
				errorDialog.Run();
				errorDialog.Destroy();
				librieRootEntry.GrabFocus();
				return;
			}
			MessageDialog createDirDialog = new MessageDialog(bookListWindow,
				DialogFlags.DestroyWithParent ,
				MessageType.Warning,
				ButtonsType.YesNo,
				"Are you sure that you want to create a filesystem on the memory stick?");
			ResponseType createResponse = (ResponseType)createDirDialog.Run();
			createDirDialog.Destroy();
			if (createResponse == ResponseType.Yes)
			{
				try
				{
					PelmeVan.Utils.LibrieFileStructure fs = new PelmeVan.Utils.LibrieFileStructure(librieRootEntry.Text);
					fs.CreateDirStructure(false);
					MessageDialog infoDialog = new MessageDialog(bookListWindow,
						DialogFlags.DestroyWithParent ,
						MessageType.Info,
						ButtonsType.Ok,
						"Filesystem created.");
					infoDialog.Run();
					infoDialog.Destroy();
					return;
				}
				catch (Exception e)
				{
					MessageDialog errorDialog = new MessageDialog(bookListWindow,
						DialogFlags.DestroyWithParent ,
						MessageType.Error,
						ButtonsType.Close,
						"An error occurred while creating filesystem: " + e.Message);
					errorDialog.Run();
					errorDialog.Destroy();
					return;
				}
			}
		}

		/// <summary>
		/// Accepts the preferences only if the root exists and holds an index file, or an empty one
		/// can be created. On the first save it creates the config and shows the list window. It
		/// then stores the new root and sort, saves both keys and reloads the list.
		/// </summary>
		private void OnPreferencesOkButtonClicked(object o, EventArgs args)
		{
			string newRootDir = librieRootEntry.Text;
			if (!System.IO.Directory.Exists(newRootDir))
			{
				MessageDialog errorDialog = new MessageDialog(bookListWindow,
					DialogFlags.DestroyWithParent ,
					MessageType.Error,
					ButtonsType.Close,
					"The specified directory does not exist.");
				errorDialog.Run();
				errorDialog.Destroy();
				librieRootEntry.GrabFocus();
				return;
			}
			PelmeVan.Utils.LibrieFileStructure newFileStructure = new PelmeVan.Utils.LibrieFileStructure(newRootDir);
			if (!System.IO.File.Exists(newFileStructure.IndexFilename))
			{
				MessageDialog questionDialog = new MessageDialog(bookListWindow,
					DialogFlags.DestroyWithParent,
					MessageType.Warning,
					ButtonsType.YesNo,
					"BookList file is missing. Do you want to create an empty BookList?");
				ResponseType response = (ResponseType)questionDialog.Run();
				questionDialog.Destroy();
				if (response != ResponseType.Yes)
				{
					librieRootEntry.GrabFocus();
					return;
				}
				try
				{
					// Creates a zero-length index file. If that fails, for example because the
					// folder for the index is missing, the error is reported and the preferences
					// stay open.
					System.IO.FileStream bookListFile = System.IO.File.Create(newFileStructure.IndexFilename);
					bookListFile.Close();
				}
				catch (Exception)
				{
					MessageDialog errorDialog = new MessageDialog(bookListWindow,
						DialogFlags.DestroyWithParent ,
						MessageType.Error,
						ButtonsType.Close,
						"Couldn't create the BookList (Maybe you need to create the filesystem first?)");
					errorDialog.Run();
					errorDialog.Destroy();
					librieRootEntry.GrabFocus();
					return;
				}
			}
			if (!configSaved) {
				config.Create();
				configSaved = true;
				bookListWindow.Show();
			}
			librieRootDir = newRootDir;
			librieFileStructure = newFileStructure;
			// History is the index of the chosen menu item. Dragging is allowed only for stored
			// order, because a title or author sort is applied again on every reload and would
			// undo a drag.
			switch (bookListSortOrder.History)
			{
				case 0:
					booklist.Reorderable = true;
					sortType = 0;
					break;
				case 1:
					booklist.Reorderable = false;
					sortType = 1;
					break;
				case 2:
					booklist.Reorderable = false;
					sortType = 2;
					break;
			}
			// Both values are stored as text under the keys the constructor reads back on the next
			// start.
			config.SetValue("//BookListGen//Preferences//set[@key='sortorder']", Convert.ToString(sortType));
			config.SetValue("//BookListGen//Preferences//set[@key='rootdir']", librieRootDir);
			initializeList();
			preferencesWindow.Hide();
		}
	}
}
