/**
 * Settings.cs: The shared settings read from CookerSync.xml, and a game's own settings
 */
using System.Xml.Serialization;

namespace ConsoleInterface
{
	public class PlatformDescription
	{
		[XmlAttribute]
		public string Name;
	}

	public class LanguageDescription
	{
		[XmlAttribute]
		public string ThreeLetterCode;
	}

	public class Tag
	{
		[XmlAttribute]
		public string Name;
	}

	/// <summary>
	/// Named by the tag set argument of GenerateTOC; per the tests, only groups whose Tag is in the
	/// set are kept.
	/// </summary>
	public class TagSet
	{
		[XmlAttribute]
		public string Name;
		public Tag[] Tags;
	}

	public class FileFilter
	{
		[XmlAttribute]
		public string Name;
		[XmlAttribute]
		public bool bIsForFilename;
		[XmlAttribute]
		public bool bIsForDirectory;
	}

	public class FileSet
	{
		/// <summary>
		/// A folder and a wildcard, relative to the root folder; may hold %GAME%, %PLATFORM%, %LANGUAGE%, %TEXEXTENSION% and the generic vars.
		/// </summary>
		[XmlAttribute]
		public string Path;
		[XmlAttribute]
		public bool bIsRecursive;
		public FileFilter[] FileFilters;
	}

	public class FileGroup
	{
		/// <summary>
		/// "include!exclude!exclude", e.g. "all!android"
		/// </summary>
		[XmlAttribute]
		public string Platform;
		[XmlAttribute]
		public string Tag;
		/// <summary>
		/// Copied into each TOCInfo of the group; the devkit test expects files of a group with
		/// this false to stay uncopied.
		/// </summary>
		[XmlAttribute]
		public bool bIsForSync;
		[XmlAttribute]
		public bool bIsForTOC;
		public FileSet[] Files;
	}

	public class GameSettings
	{
		public FileGroup[] FileGroups;
	}

	public class SharedSettings
	{
		public PlatformDescription[] KnownPlatforms;
		public LanguageDescription[] KnownLanguages;
		public TagSet[] TagSets;
		public FileGroup[] FileGroups;
	}
}
