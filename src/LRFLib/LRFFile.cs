/*
 * Loads an LRF file fully into memory and splits it into an 84-byte header, a compressed XML info
 * block, a thumbnail image and the remaining object data, and can write it back out as bytes. The
 * constructor parses the header, inflates the XML block and at once deflates it again, so the
 * compressed size may differ from the file's. Setting XMLInfoBlock or GIFData changes the sizes of
 * the blocks in front of the object data. getAsBytes then rebuilds the header and shifts the
 * object index offset, the TOC offset and every object-index entry by the difference between the
 * new and the read start of the object data.
 */
using System;
using System.IO;
using System.Text;

using ICSharpCode.SharpZipLib.Zip.Compression;

namespace PelmeVan.LRFLib
{
    /// <summary>
    /// This class is an interface to LRF-files
    /// </summary>
    internal class LRFFile
    {
	
	/// <summary>
	/// Field widths in bytes, used when reading and writing header values; each object-index entry
	/// takes 16 bytes, with its offset in the second DWORD.
	/// </summary>
	public const int WORD_SIZE = 2;
	public const int DWORD_SIZE = 4; // sizeof(DWORD)
	public const int QWORD_SIZE = 8; // sizeof(QWORD)
	public const int LRF_OBJECTINDEX_ENTRY_SIZE = 16;

	/// <summary>
	/// The header is 84 bytes long. The 4 bytes at 84 hold the uncompressed XML size and the
	/// deflate stream starts at 88, so the header's compressed-size field counts those 4 bytes too.
	/// </summary>
	public const int LRF_OFFSET_UNCOMXML_SIZE = 84;
	public const int LRF_OFFSET_COMXML_DATA = 88;
	public const int LRF_OFFSET_HEADER_SIGNATURE = 0;
	public const int LRF_OFFSET_HEADER_VERSION = 8;
	public const int LRF_OFFSET_HEADER_PSEUDOENCRYPTION = 10;
	public const int LRF_OFFSET_HEADER_ROOTOBJECTID = 12;
	public const int LRF_OFFSET_HEADER_NUMOBJECTS = 16;
	public const int LRF_OFFSET_HEADER_OBJECTINDEXOFFSET = 24;
	public const int LRF_OFFSET_HEADER_UNKNOWN1 = 32;
	public const int LRF_OFFSET_HEADER_FLAGS = 36;
	public const int LRF_OFFSET_HEADER_UNKNOWN2 = 37;
	public const int LRF_OFFSET_HEADER_UNKNOWN3 = 38;
	public const int LRF_OFFSET_HEADER_UNKNOWN4 = 40;
	public const int LRF_OFFSET_HEADER_HEIGHT = 42;
	public const int LRF_OFFSET_HEADER_WIDTH = 44;
	public const int LRF_OFFSET_HEADER_UNKNOWN5 = 46;
	public const int LRF_OFFSET_HEADER_UNKNOWN6 = 47;
	public const int LRF_OFFSET_HEADER_UNKNOWN7 = 48;
	public const int LRF_OFFSET_HEADER_TOCOBJECTID = 68;
	public const int LRF_OFFSET_HEADER_TOCOBJECTOFFSET = 72;
	public const int LRF_OFFSET_HEADER_COMXMLSIZE = 76;
	public const int LRF_OFFSET_HEADER_THUMBIMAGETYPE = 78;
	public const int LRF_OFFSET_HEADER_GIFSIZE = 80;

	// lrf header entries
	private byte[] lrfSignature;
	/// <summary>
	/// Start of the object data in the file as read (84 + compressed XML size + thumbnail size);
	/// every shift in getAsBytes and generateHeader is measured from it.
	/// </summary>
	private int originalLRFObjectOffset;
	private int version;
	private int pseudoEncryption;
	private int rootObjectID;
	private long numObjects;
	private long objectIndexOffset;
	private int unknown1;
	private byte flags;
	private byte unknown2;
	private int unknown3;
	private int unknown4;
	private int height;
	private int width;
	private byte unknown5;
	private byte unknown6;
	private byte[] unknown7;
	private int tocObjectID;
	private int tocObjectOffset;
	/// <summary>
	/// Length of bytesCompXMLInfoBlock including its 4-byte size prefix; it is read as an unsigned
	/// 16-bit value and written back as 2 bytes.
	/// </summary>
	private int xmlCompSize;
	private int thumbImageType;
	private int gifSize;
			
	private string location;
	
	/// <summary>
	/// Everything from the end of the thumbnail to the end of the file, object index included; it
	/// stays unchanged, and only the output copy gets its offsets relocated.
	/// </summary>
	private byte[] bytesLRFObjectData;
	private byte[] bytesXMLInfoBlock;
	/// <summary>
	/// A 4-byte uncompressed length followed by the deflate stream, in the same layout it has from
	/// offset 84 in the output.
	/// </summary>
	private byte[] bytesCompXMLInfoBlock;
	private byte[] bytesGIFData;
	private long fileSize;
	
	// Properties below
        public string Location {
		get {
			return location;
		}
		set {
			location = value;
		}
	}

	public byte[] GIFData {
		get {
			return bytesGIFData;
		}
		// Also updates gifSize, so the next getAsBytes shifts the object data by the size change;
		// an empty array sets gifSize to 0 and leaves thumbImageType as it was.
		set {
			bytesGIFData = value;
			
			// Determine new thumbnail size
			gifSize = bytesGIFData.Length;
			
			// Determine thumbnail type
			if ( gifSize > 0 ) {
				// The type code is chosen from magic bytes: PNG at bytes 1-3 gives 0x12, 'BM'
				// gives 0x13, JFIF at bytes 6-9 gives 0x11, and both 'GIF8' and anything unmatched
				// give 0x14.
				if ( bytesGIFData[1] == 'P' && bytesGIFData[2] == 'N' && bytesGIFData[3] == 'G' )
					thumbImageType = 0x12;
				else if ( bytesGIFData[0] == 'B' && bytesGIFData[1] == 'M' )
					thumbImageType = 0x13;
				else if ( bytesGIFData[6] == 'J' && bytesGIFData[7] == 'F' && bytesGIFData[8] == 'I' && bytesGIFData[9] == 'F' )
					thumbImageType = 0x11;
				else if ( bytesGIFData[0] == 'G' && bytesGIFData[1] == 'I' && bytesGIFData[2] == 'F' && bytesGIFData[3] == '8' )
					thumbImageType = 0x14;
				else
					thumbImageType = 0x14;
			}
		}
	}
	
	public long FileSize {
		get {
			return fileSize;
		}
	}
		
	public byte[] XMLInfoBlock {
		get {
			return bytesXMLInfoBlock;
		}
		set {
			bytesXMLInfoBlock = value;
			// Recompresses at once, so xmlCompSize, and with it the header and the relocation
			// diff, match the new XML.
			updateCompXMLInfoBlock();
		}
	}
	
	private void updateCompXMLInfoBlock()
	{
		// Deflate is called once into a buffer twice the input size, and its return value is taken
		// as the whole compressed length.
		byte[] tempBuffer = new byte[bytesXMLInfoBlock.Length * 2]; // Maximum size required is doubled untill defalte() is done
		Deflater defl = new Deflater();
		defl.SetInput(bytesXMLInfoBlock);
		defl.Finish();
		int compSize = defl.Deflate(tempBuffer);
		// Prefixes the stream with the uncompressed length, the same value the constructor reads
		// from offset 84.
		bytesCompXMLInfoBlock = new byte[compSize + DWORD_SIZE];
		byte[] bytesBuffer = BitConverter.GetBytes(bytesXMLInfoBlock.Length);
		Buffer.BlockCopy(bytesBuffer, 0, bytesCompXMLInfoBlock, 0, DWORD_SIZE);
		Buffer.BlockCopy(tempBuffer, 0, bytesCompXMLInfoBlock, DWORD_SIZE, compSize);
		xmlCompSize = bytesCompXMLInfoBlock.Length;
	}

	/// <summary>
	/// Adds diff in place to the offset stored at bytes 4-7 of each 16-byte index entry;
	/// objectIndexOffset must already be the index position within lrfData. For example, entry 2 of
	/// an index at 5000 is patched at 5000 + 32 + 4 = 5036.
	/// </summary>
	private void relocateOffsets(byte[] lrfData, long numObjects, long objectIndexOffset, int diff) 
	{
		int relOffset;
		byte[] outOffset;
		for ( int i = 0; i < numObjects; i++ ) 
		{
			relOffset = BitConverter.ToInt32(lrfData, (int)(objectIndexOffset + LRF_OBJECTINDEX_ENTRY_SIZE * i + DWORD_SIZE));
			outOffset = BitConverter.GetBytes(relOffset + diff);
			Buffer.BlockCopy(outOffset, 0, lrfData, (int)(objectIndexOffset + LRF_OBJECTINDEX_ENTRY_SIZE * i + DWORD_SIZE), DWORD_SIZE);
		}
	}
	
	public byte[] getAsBytes()
	{
		byte[] outHeader = generateHeader();
		byte[] lrfData = new byte[outHeader.Length + bytesCompXMLInfoBlock.Length + bytesGIFData.Length + bytesLRFObjectData.Length];
		Buffer.BlockCopy(outHeader, 0, lrfData, 0, outHeader.Length);
		Buffer.BlockCopy(bytesCompXMLInfoBlock, 0, lrfData, outHeader.Length, bytesCompXMLInfoBlock.Length);
		Buffer.BlockCopy(bytesGIFData, 0, lrfData, outHeader.Length + bytesCompXMLInfoBlock.Length, bytesGIFData.Length);
		Buffer.BlockCopy(bytesLRFObjectData, 0, lrfData, outHeader.Length + bytesCompXMLInfoBlock.Length + bytesGIFData.Length, bytesLRFObjectData.Length);
		
		// Example: a file read with xmlCompSize 500 and gifSize 1000 had its objects at 84 + 500 +
		// 1000 = 1584; if recompression gives 480, they now start at 1564 and diff is -20.
		int newObjectDataOffset = xmlCompSize + gifSize + outHeader.Length; 
		int diff = newObjectDataOffset - originalLRFObjectOffset;
		// The index offset is taken from the freshly built header, which already includes diff,
		// because the index sits inside the object data and has moved with it.
		relocateOffsets(lrfData, numObjects, BitConverter.ToInt64(outHeader, LRF_OFFSET_HEADER_OBJECTINDEXOFFSET), diff);

		return lrfData;
	}

	private byte[] generateHeader()
	{
		// Only the 84 header bytes are built here; the XML size prefix at 84 comes from
		// bytesCompXMLInfoBlock.
		byte[] outHeader = new byte[LRF_OFFSET_UNCOMXML_SIZE];
		Buffer.BlockCopy(lrfSignature, 0, outHeader, LRF_OFFSET_HEADER_SIGNATURE, 8);
		byte[] bytesBuffer = BitConverter.GetBytes(version);
		Buffer.BlockCopy(bytesBuffer, 0, outHeader, LRF_OFFSET_HEADER_VERSION, WORD_SIZE);
		bytesBuffer = BitConverter.GetBytes(pseudoEncryption);
		Buffer.BlockCopy(bytesBuffer, 0, outHeader, LRF_OFFSET_HEADER_PSEUDOENCRYPTION, WORD_SIZE);
		bytesBuffer = BitConverter.GetBytes(rootObjectID);
		Buffer.BlockCopy(bytesBuffer, 0, outHeader, LRF_OFFSET_HEADER_ROOTOBJECTID, DWORD_SIZE);
		bytesBuffer = BitConverter.GetBytes(numObjects);
		Buffer.BlockCopy(bytesBuffer, 0, outHeader, LRF_OFFSET_HEADER_NUMOBJECTS, QWORD_SIZE);
		bytesBuffer = BitConverter.GetBytes(unknown1);
		Buffer.BlockCopy(bytesBuffer, 0, outHeader, LRF_OFFSET_HEADER_UNKNOWN1, DWORD_SIZE);
		outHeader[LRF_OFFSET_HEADER_FLAGS] = flags;
		outHeader[LRF_OFFSET_HEADER_UNKNOWN2] = unknown2;
		bytesBuffer = BitConverter.GetBytes(unknown3);
		Buffer.BlockCopy(bytesBuffer, 0, outHeader, LRF_OFFSET_HEADER_UNKNOWN3, WORD_SIZE);
		bytesBuffer = BitConverter.GetBytes(unknown4);
		Buffer.BlockCopy(bytesBuffer, 0, outHeader, LRF_OFFSET_HEADER_UNKNOWN4, WORD_SIZE);
		bytesBuffer = BitConverter.GetBytes(height);
		Buffer.BlockCopy(bytesBuffer, 0, outHeader, LRF_OFFSET_HEADER_HEIGHT, WORD_SIZE);
		bytesBuffer = BitConverter.GetBytes(width);
		Buffer.BlockCopy(bytesBuffer, 0, outHeader, LRF_OFFSET_HEADER_WIDTH, WORD_SIZE);
		outHeader[LRF_OFFSET_HEADER_UNKNOWN5] = unknown5;
		outHeader[LRF_OFFSET_HEADER_UNKNOWN6] = unknown6;
		Buffer.BlockCopy(unknown7, 0, outHeader, LRF_OFFSET_HEADER_UNKNOWN7, 20);
		bytesBuffer = BitConverter.GetBytes(tocObjectID);
		Buffer.BlockCopy(bytesBuffer, 0, outHeader, LRF_OFFSET_HEADER_TOCOBJECTID, DWORD_SIZE);
		bytesBuffer = BitConverter.GetBytes(xmlCompSize);
		// Only the low 2 bytes of xmlCompSize are written, matching the 16-bit read in
		// parseHeader.
		Buffer.BlockCopy(bytesBuffer, 0, outHeader, LRF_OFFSET_HEADER_COMXMLSIZE, WORD_SIZE);
		bytesBuffer = BitConverter.GetBytes(thumbImageType);
		Buffer.BlockCopy(bytesBuffer, 0, outHeader, LRF_OFFSET_HEADER_THUMBIMAGETYPE, WORD_SIZE);
		bytesBuffer = BitConverter.GetBytes(gifSize);
		Buffer.BlockCopy(bytesBuffer, 0, outHeader, LRF_OFFSET_HEADER_GIFSIZE, DWORD_SIZE);
				
		// Correct file offsets
		int newObjectDataOffset = xmlCompSize + gifSize + outHeader.Length;
		int diff = newObjectDataOffset - originalLRFObjectOffset;
		// The stored fields keep the offsets as read, so every call shifts them by the same diff.
		bytesBuffer = BitConverter.GetBytes(objectIndexOffset + diff);
		Buffer.BlockCopy(bytesBuffer, 0, outHeader, LRF_OFFSET_HEADER_OBJECTINDEXOFFSET, QWORD_SIZE);
		bytesBuffer = BitConverter.GetBytes(tocObjectOffset + diff);
		Buffer.BlockCopy(bytesBuffer, 0, outHeader, LRF_OFFSET_HEADER_TOCOBJECTOFFSET, DWORD_SIZE);
		
		return(outHeader);
	}
	
	/// <summary>
	/// Reads each header field from its fixed offset with BitConverter; the last field ends at byte
	/// 84, so the caller must supply at least that many bytes.
	/// </summary>
	private void parseHeader(byte[] lrfBytes)
	{
		lrfSignature = new byte[8];
		Buffer.BlockCopy(lrfBytes, LRF_OFFSET_HEADER_SIGNATURE, lrfSignature, 0, 8);
		version = BitConverter.ToInt16(lrfBytes, LRF_OFFSET_HEADER_VERSION);
		pseudoEncryption = BitConverter.ToInt16(lrfBytes, LRF_OFFSET_HEADER_PSEUDOENCRYPTION);
		rootObjectID = BitConverter.ToInt32(lrfBytes, LRF_OFFSET_HEADER_ROOTOBJECTID);
		numObjects = BitConverter.ToInt64(lrfBytes, LRF_OFFSET_HEADER_NUMOBJECTS);
		objectIndexOffset = BitConverter.ToInt64(lrfBytes, LRF_OFFSET_HEADER_OBJECTINDEXOFFSET);
		unknown1 = BitConverter.ToInt32(lrfBytes, LRF_OFFSET_HEADER_UNKNOWN1);
		flags = lrfBytes[LRF_OFFSET_HEADER_FLAGS];
		unknown2 = lrfBytes[LRF_OFFSET_HEADER_UNKNOWN2];
		unknown3 = BitConverter.ToInt16(lrfBytes, LRF_OFFSET_HEADER_UNKNOWN3);				
		unknown4 = BitConverter.ToInt16(lrfBytes, LRF_OFFSET_HEADER_UNKNOWN4);
		height = BitConverter.ToInt16(lrfBytes, LRF_OFFSET_HEADER_HEIGHT);
		width = BitConverter.ToInt16(lrfBytes, LRF_OFFSET_HEADER_WIDTH);
		unknown5 = lrfBytes[LRF_OFFSET_HEADER_UNKNOWN5];
		unknown6 = lrfBytes[LRF_OFFSET_HEADER_UNKNOWN6];
		unknown7 = new byte[20];
		Buffer.BlockCopy(lrfBytes, LRF_OFFSET_HEADER_UNKNOWN7, unknown7, 0, 20);
		tocObjectID = BitConverter.ToInt32(lrfBytes, LRF_OFFSET_HEADER_TOCOBJECTID);
		tocObjectOffset = BitConverter.ToInt32(lrfBytes, LRF_OFFSET_HEADER_TOCOBJECTOFFSET);
		// Read as unsigned so sizes up to 65535 stay positive.
		xmlCompSize = BitConverter.ToUInt16(lrfBytes, LRF_OFFSET_HEADER_COMXMLSIZE);
		thumbImageType = BitConverter.ToInt16(lrfBytes, LRF_OFFSET_HEADER_THUMBIMAGETYPE);
		gifSize = BitConverter.ToInt32(lrfBytes, LRF_OFFSET_HEADER_GIFSIZE);
	}
	
	public LRFFile(string filename)
	{
		location = filename;
		FileInfo tstfile = new FileInfo(filename);

		// Read entire file in memory, then close the filestream.
		fileSize = tstfile.Length;
		// The whole file is held in one array of fileSize bytes.
		byte[] lrfData = new byte[fileSize];
		byte[] readBuffer = new byte[4096];
		FileStream readStream = new FileStream(filename, FileMode.Open, FileAccess.Read);
		
		int bytesRead=0, idx=0;
		
		// Appends each chunk at the running index idx until Read returns 0 at end of file.
		while( (bytesRead = readStream.Read(readBuffer, 0, 4096)) != 0 )
		{
			Buffer.BlockCopy(readBuffer, 0, lrfData, idx, bytesRead);
			idx += bytesRead;
		}
		readStream.Close();
		readBuffer = null;
		
		// Checked before parsing so parseHeader and the read of the XML size at 84 stay inside the
		// array.
		if ( fileSize < LRF_OFFSET_COMXML_DATA )
			throw new PelmeVanException("File is too small to hold an LRF header");
		
		parseHeader(lrfData);
		
		// xmlCompSize must at least cover the 4-byte size prefix, and the block must end inside
		// the file.
		if ( xmlCompSize < DWORD_SIZE || LRF_OFFSET_UNCOMXML_SIZE + xmlCompSize > fileSize )
			throw new PelmeVanException("Invalid compressed XML info size in LRF header");
		// This local shadows the field and holds only the deflate stream without its prefix; the
		// field itself is set later by updateCompXMLInfoBlock.
		byte[] bytesCompXMLInfoBlock = new byte[xmlCompSize-DWORD_SIZE];
		Buffer.BlockCopy(lrfData, LRF_OFFSET_COMXML_DATA, bytesCompXMLInfoBlock, 0, xmlCompSize-DWORD_SIZE);

		// The long cast keeps the sum from overflowing int for a large gifSize.
		if ( gifSize < 0 || (long)LRF_OFFSET_UNCOMXML_SIZE + xmlCompSize + gifSize > fileSize )
			throw new PelmeVanException("Invalid thumbnail size in LRF header");
		bytesGIFData = new byte[gifSize];
		Buffer.BlockCopy(lrfData, LRF_OFFSET_UNCOMXML_SIZE+xmlCompSize, bytesGIFData, 0, gifSize);
		originalLRFObjectOffset = LRF_OFFSET_UNCOMXML_SIZE+xmlCompSize+gifSize;
		
		// The index must lie within the object data, and all numObjects 16-byte entries must end
		// by the end of the file, so that relocateOffsets stays in range.
		if ( numObjects < 0 || objectIndexOffset < originalLRFObjectOffset || objectIndexOffset > fileSize
		     || numObjects > (fileSize - objectIndexOffset) / LRF_OBJECTINDEX_ENTRY_SIZE )
			throw new PelmeVanException("Invalid object index in LRF header");
		
		int binaryBufferStart = LRF_OFFSET_UNCOMXML_SIZE+xmlCompSize+gifSize;
		long binaryBufferEnd = fileSize-1;
		// Example: a 10000-byte file with its object data at 1584 gives 9999 - 1584 + 1 = 8416
		// bytes.
		int binaryBufferMaxSize = (int)(binaryBufferEnd-binaryBufferStart+1);
		bytesLRFObjectData = new byte[binaryBufferMaxSize];
		Buffer.BlockCopy(lrfData, binaryBufferStart, bytesLRFObjectData, 0, binaryBufferMaxSize);

		int xmlInfoSize = BitConverter.ToInt32(lrfData, LRF_OFFSET_UNCOMXML_SIZE);
		if ( xmlInfoSize < 0 )
			throw new PelmeVanException("Invalid XML info size in LRF header");

		Inflater inf = new Inflater();
		inf.SetInput(bytesCompXMLInfoBlock);
		MemoryStream xmlStream = new MemoryStream();
		byte[] inflateBuffer = new byte[4096];
		// Each Inflate call asks for no more than the bytes still missing, so the stream never
		// grows past xmlInfoSize. A call that yields nothing ends the loop, as does the end of the
		// deflate stream.
		while ( xmlStream.Length < xmlInfoSize && !inf.IsFinished )
		{
			int inflated = inf.Inflate(inflateBuffer, 0, (int)Math.Min(inflateBuffer.Length, xmlInfoSize - xmlStream.Length));
			if ( inflated == 0 )
				break;
			xmlStream.Write(inflateBuffer, 0, inflated);
		}
		if ( xmlStream.Length < xmlInfoSize )
			throw new PelmeVanException("XML info block is shorter than the size given in the LRF header");
		bytesXMLInfoBlock = xmlStream.ToArray();
		// Recompressing here sets the field bytesCompXMLInfoBlock and may change xmlCompSize, so
		// even an unchanged file can be written back with a nonzero diff.
		updateCompXMLInfoBlock();
	}
    }
}
