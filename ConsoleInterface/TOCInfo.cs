/**
 * TOCInfo.cs: One file of a table of contents
 */
using System;

namespace ConsoleInterface
{
	/// <summary>
	/// A TOC text line holds two sizes, the name and the CRC, e.g. "3 0
	/// ..\ExampleGame\CookedPC\Startup_INT.upk &lt;md5&gt;" for a 3-byte file.
	/// </summary>
	public class TOCInfo
	{
		public string FileName;
		public string CRC;
		public DateTime LastWriteTime;
		public int Size;
		public int CompressedSize;
		public bool bIsForSync;
		public bool bIsForTOC;
		/// <summary>
		/// True for the entry of the TOC file itself, the one added without a group.
		/// </summary>
		public bool bIsTOC;

		public TOCInfo(string FileName, string CRC, DateTime LastWriteTime, int Size, int CompressedSize, FileGroup Group)
		{
			this.FileName = FileName;
			this.CRC = CRC;
			this.LastWriteTime = LastWriteTime;
			this.Size = Size;
			this.CompressedSize = CompressedSize;
			// If no group is known, the file is syncable and in the TOC
			bIsForSync = (Group != null) ? Group.bIsForSync : true;
			bIsForTOC = (Group != null) ? Group.bIsForTOC : true;
			bIsTOC = (Group == null);
		}
	}
}
