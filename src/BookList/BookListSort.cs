using System;
using System.Collections;

namespace PelmeVan.BookList
{
	/// <summary>
	/// Orders BookListItems alphabetically by title, ignoring case.
	/// </summary>
	public class BookListAlphabeticalTitleSort : IComparer
	{
		public int Compare(object x, object y)
		{
			return String.Compare(((BookListItem)x).Title, ((BookListItem)y).Title, true);
		}
	}

	/// <summary>
	/// Orders BookListItems alphabetically by author, ignoring case.
	/// </summary>
	public class BookListAlphabeticalAuthorSort : IComparer
	{
		public int Compare(object x, object y)
		{
			return String.Compare(((BookListItem)x).Author, ((BookListItem)y).Author, true);
		}
	}
}
