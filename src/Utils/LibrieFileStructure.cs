using System;
using System.Collections;
using System.IO;

namespace PelmeVan.Utils
{
	/// <summary>
	/// The layout of the reader's memory stick under a root directory: the books sit in
	/// EBOOK/BBEB and the BookList in mssony/librie/booklist/MgrTbl.dat.
	/// </summary>
	public class LibrieFileStructure
	{
		private string basePath;

		public LibrieFileStructure(string rootDir)
		{
			basePath = rootDir;
		}

		public string BasePath
		{
			get { return basePath; }
		}

		public string LRFDirectory
		{
			get { return Path.Combine(Path.Combine(basePath, "EBOOK"), "BBEB"); }
		}

		private string IndexDirectory
		{
			get { return Path.Combine(Path.Combine(Path.Combine(basePath, "mssony"), "librie"), "booklist"); }
		}

		public string IndexFilename
		{
			get { return Path.Combine(IndexDirectory, "MgrTbl.dat"); }
		}

		/// <summary>
		/// The location of a book as the BookList names it. Books are always kept in LRFDirectory,
		/// so only the file name is taken from the path.
		/// </summary>
		public string GetRelativeLocation(string fullPath)
		{
			return "a:/EBOOK/BBEB/" + Path.GetFileName(fullPath);
		}

		/// <summary>
		/// The full paths of the LRF files in LRFDirectory, sorted by name.
		/// </summary>
		public ArrayList GetLRFFiles()
		{
			string[] files = Directory.GetFiles(LRFDirectory);
			Array.Sort(files);
			ArrayList lrfFiles = new ArrayList();
			foreach (string curFile in files)
			{
				// The stick is usually FAT, where the extension may be upper case.
				if (Path.GetExtension(curFile).ToLower() == ".lrf")
				{
					lrfFiles.Add(curFile);
				}
			}
			return lrfFiles;
		}

		/// <summary>
		/// Creates the book and BookList directories. With createIndex an empty BookList is
		/// created too, unless one is already there.
		/// </summary>
		public void CreateDirStructure(bool createIndex)
		{
			Directory.CreateDirectory(LRFDirectory);
			Directory.CreateDirectory(IndexDirectory);
			if (createIndex && !File.Exists(IndexFilename))
			{
				File.Create(IndexFilename).Close();
			}
		}
	}
}
