/**
 * Platform.cs: Main interface for publishing to consoles
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using UnrealControls;

namespace ConsoleInterface
{
	public partial class Platform : IDisposable
	{
		#region Constants, Enums

		/// <summary>
		/// TocAddFile appends this suffix to a file's full path. When that sibling file exists, its
		/// first line is parsed as an int and stored as the entry's compressed size. Without it the
		/// size stays 0. Text that int.Parse rejects throws out of TocAddFile.
		/// </summary>
		private const string MANIFEST_EXTENSION = ".uncompressed_size";
		/// <summary>
		/// The array index is the switch case in TocIncludeFiles: index 0 is %GAME% and index 7 is
		/// %TEXEXTENSION%. Reordering or inserting entries changes which expansion a filter gets.
		/// No entry is a substring of another, so one variable in a filter name never also counts
		/// as a second one.
		/// </summary>
		private static readonly string[] ValidExpansions = new string[]{
			"%GAME%",
			"%NOTGAME%",
			"%NOTROOTGAME%",
			"%LANGUAGE%",
			"%NOTLANGUAGE%",
			"%PLATFORM%",
			"%NOTPLATFORM%",
			"%TEXEXTENSION%"};

		#endregion Constants, Enums

		#region HwndWrapper Class

		/// <summary>
		/// Wraps a raw window handle so it can be passed wherever an IWin32Window is expected.
		/// Handle returns the pointer given to the constructor unchanged.
		/// </summary>
		private class HwndWrapper : IWin32Window
		{
			// Properties
			public virtual IntPtr Handle
			{
				get
				{
					return mHandle;
				}
			}
			// Primitives
			private IntPtr mHandle;

			// Constructors
			public HwndWrapper(IntPtr hWnd)
			{
				mHandle = hWnd;
			}
		}

		#endregion HwndWrapper Class

		#region Variables
		/// <summary>
		/// The constructor rejects null here. The ConsoleSupport accessor checks again on every
		/// read and throws InvalidOperationException if it finds null.
		/// </summary>
		private unsafe FConsoleSupport* mConsoleSupport = null;

		private Dictionary<string, PlatformTarget> mTargets;

		/// <summary>
		/// Supplies the known platforms, known languages, shared file groups and tag sets that
		/// TocBuild and GenerateTOC read. The constructor stores it without a null check.
		/// </summary>
		private SharedSettings mSharedSettings;

		private PlatformType mType;

		private int mTargetEnumerationCount = 0;

		#endregion Variables


		#region General Implementation

		/// <summary>
		/// Gets a copy of the targets of this platform.
		/// </summary>
		public PlatformTarget[] Targets
		{
			get
			{
				// Each call builds a new array in dictionary enumeration order, so callers can
				// hold or change it without touching mTargets.
				var Values = mTargets.Values;
				var Ret = new PlatformTarget[Values.Count];
				Values.CopyTo(Ret, 0);
				return Ret;
			}
		}

		/// <summary>
		/// Gets the name of the platform
		/// </summary>
		public string Name
		{
			get { return mType.ToString(); }
		}

		/// <summary>
		/// Gets this entries platform.
		/// </summary>
		public PlatformType Type
		{
			get { return mType; }
		}

		public int TargetEnumerationCount
		{
			get { return mTargetEnumerationCount; }
		}

		#endregion General Implementation


		#region Main Implementation
		/// <summary>
		/// Throws instead of returning null, so callers can dereference the result directly.
		/// </summary>
		internal unsafe FConsoleSupport* ConsoleSupport
		{
			get
			{
				FConsoleSupport* Ret = mConsoleSupport;
				if (Ret == null)
				{
					throw new InvalidOperationException("Invalid platform!");
				}
				return Ret;
			}
		}

		internal unsafe Platform(PlatformType PlatType, FConsoleSupport* Support, SharedSettings Shared)
		{
			if (Support == null)
			{
				throw new ArgumentNullException("Support");
			}
			mSharedSettings = Shared;
			mType = PlatType;
			mConsoleSupport = Support;
			mTargets = new Dictionary<string, PlatformTarget>();
		}

		private void GetPathAndPattern(string FullName, ref string Path, ref string Pattern)
		{
			int LastSlash = FullName.LastIndexOfAny(new char[] { '/', '\\' });
			if (LastSlash == -1)
			{
				Pattern = FullName;
			}
			else
			{
				int Offset = LastSlash + 1;
				Path = FullName.Substring(0, Offset);
				Pattern = FullName.Substring(Offset);
			}
		}

		/// <summary>
		/// Builds the exclusion lists for other platforms, other languages and other games. It then
		/// runs the shared file groups, followed by the game's own groups, once per texture
		/// extension. Last it adds an entry for the TOC file itself. Because TocAddFile keeps the
		/// first entry for a name, a file listed by both shared and game groups keeps its shared
		/// group.
		/// </summary>
		private List<TOCInfo> TocBuild(string TOCName, TOCSettings BuildSettings, Tag[] SyncTags, string Language)
		{
			if (BuildSettings == null)
			{
				throw new ArgumentNullException("BuildSettings");
			}

			BuildSettings.WriteLine(Color.Black, "Generating {0}...", new object[] { TOCName });

			List<TOCInfo> TOC = new List<TOCInfo>();

			List<string> NotLanguages = new List<string>();
			List<string> NotPlatforms = new List<string>();
			List<string> NotGames = new List<string>();

			// Exclude current platform name
			string CurrentPlatformName = mType.ToString();
			int StartTicks = Environment.TickCount;

			// A platform is excluded unless its name equals the current type's name, ignoring
			// case. With known platforms A, B and C and current type B, NotPlatforms is {A, C}.
			foreach (PlatformDescription platformDesc in mSharedSettings.KnownPlatforms)
			{
				if (platformDesc.Name.Equals(CurrentPlatformName, StringComparison.OrdinalIgnoreCase) == false)
				{
					NotPlatforms.Add(platformDesc.Name);
				}
			}
			foreach (LanguageDescription languageDesc in mSharedSettings.KnownLanguages)
			{
				if (languageDesc.ThreeLetterCode.Equals(Language, StringComparison.OrdinalIgnoreCase) == false)
				{
					NotLanguages.Add(languageDesc.ThreeLetterCode);
				}
			}
			// A located game is kept out of NotGames when its name plus "Game" equals GameName,
			// ignoring case. For example, "Example" matches "ExampleGame". The others are stored
			// without the suffix, which is why the %NOTGAME% expansion appends "Game" again.
			foreach (string game in GameLocator.LocateGames())
			{
				if (String.Compare(String.Format("{0}Game", game), BuildSettings.GameName, StringComparison.OrdinalIgnoreCase) != 0)
				{
					NotGames.Add(game);
				}
			}

			// A single empty extension makes each group loop run exactly once, and it makes
			// %TEXEXTENSION% expand to nothing.
			string[] TextureExtensions = BuildSettings.TextureExtensions;
			if (TextureExtensions == null)
			{
				TextureExtensions = new string[] { "" };
			}

			if ((mSharedSettings != null) && (mSharedSettings.FileGroups != null))
			{
				// Create a TOC file using the shared FileGroups
				foreach (string Ext in TextureExtensions)
				{
					ProcessFileGroups(TOC, mSharedSettings.FileGroups, BuildSettings, SyncTags, NotPlatforms, NotLanguages, NotGames, Language, Ext);
				}
			}

			if ((BuildSettings.GameOptions != null) && (BuildSettings.GameOptions.FileGroups != null))
			{
				// Game specific FileGroups
				foreach (string Ext in TextureExtensions)
				{
					ProcessFileGroups(TOC, BuildSettings.GameOptions.FileGroups, BuildSettings, SyncTags, NotPlatforms, NotLanguages, NotGames, Language, Ext);
				}
			}

			// The game folder is taken relative to the parent of the working directory, with
			// backslashes, such as "<parent>\\GameName\\". TocAddFile strips RootFolder from full
			// paths to form "..\\" names.
			string RootGameName = String.Format("{0}\\", BuildSettings.GameName);
			string RootFolder = Path.GetFullPath("..").Replace('/', '\\');
			string SourcePath = Path.Combine(RootFolder, RootGameName);
			try
			{
				// Generating the TOC file in itself
				string TOCFile = (!String.IsNullOrEmpty(TOCName)) ? Path.Combine(SourcePath, TOCName) : null;
				if (TOCName.Length > 0)
				{
					TocAddFile(TOC, BuildSettings, new FileInfo(TOCFile), RootFolder, null);
				}
			}
			catch (Exception Ex)
			{
				string Msg = Ex.ToString();
				Debug.WriteLine(Msg);
				Console.WriteLine(Msg);
			}

			// TickCount is in milliseconds. For example, 2500 ticks is reported as 2.5 seconds.
			float TimeDifference = (Environment.TickCount - StartTicks) / 1000.0f;
			BuildSettings.WriteLine(Color.Black, "Generating {0} took {1} seconds.", new object[] { TOCName, TimeDifference.ToString() });

			return TOC;
		}

		/// <summary>
		/// Converts a full path to a "..\\"-relative name by removing every occurrence of
		/// RootFolder. For example, root "C:\\R" and file "C:\\R\\Game\\A.upk" give
		/// "..\\Game\\A.upk". The duplicate check is a case-insensitive linear scan, so the first
		/// entry added for a name wins. The warning is not written for the Android type.
		/// </summary>
		private void TocAddFile(List<TOCInfo> TOC, TOCSettings BuildSettings, FileInfo SrcFile, string RootFolder, FileGroup Group)
		{
			if (RootFolder == null)
			{
				throw new ArgumentNullException("CurrentDir");
			}

			string FileName = SrcFile.FullName.Replace('/', '\\');
			string RelativeName = String.Concat("..", FileName.Replace(RootFolder, ""));

			foreach (TOCInfo ExistingInfo in TOC)
			{
				if (0 != String.Compare(ExistingInfo.FileName, RelativeName, true))
				{
					continue;
				}

				if (mType != PlatformType.Android)
				{
					BuildSettings.WriteLine(Color.Orange, "WARNING: Attempted to add duplicate file to TOC '" + RelativeName + "'");
				}
				return;
			}

			int Size = 0;
			string ManifestName = FileName + MANIFEST_EXTENSION;
			if (File.Exists(ManifestName))
			{
				StreamReader ManifestReader = File.OpenText(ManifestName);
				Size = int.Parse(ManifestReader.ReadLine());
				ManifestReader.Close();
			}

			// If no group is known, assume that the group is syncable
			bool bGroupIsSyncable = (Group != null) ? Group.bIsForSync : true;
			if (BuildSettings.bCaseSensitiveFileSystem && bGroupIsSyncable)
			{
				RelativeName = RelativeName.ToUpper();
			}
			// CRC "0" marks an entry as not yet hashed; TocMerge or TocGenerateCRC may replace it.
			// A missing file still gets an entry, dated now with length 0, as happens for a TOC
			// file that hasn't been written yet.
			if (SrcFile.Exists)
			{
				TOC.Add(new TOCInfo(RelativeName, "0", SrcFile.LastWriteTimeUtc, (int)(SrcFile.Length), Size, Group));
			}
			else
			{
				TOC.Add(new TOCInfo(RelativeName, "0", DateTime.UtcNow, 0, Size, Group));
			}
		}

		/// <summary>
		/// Expands variables in the folder and pattern, and picks the root. It lists the matching
		/// files and turns the set's FileFilters into a file-name list and a directory list. Each
		/// file that no filter rejects goes to TocAddFile with this group.
		/// </summary>
		private void TocIncludeFiles(List<TOCInfo> TOC, TOCSettings BuildSettings, string SourceFolder, string SourcePattern, FileSet CurSet, FileGroup Group, List<string> NotPlatforms, List<string> NotLanguages, List<string> NotGames, string Language, string TexExtension)
		{
			string RootPath, Expanded = null;
			string DebugMessage = null;
			List<string> Filters;
			int i;

			FixString(ref SourceFolder, BuildSettings, Language, TexExtension);
			FixString(ref SourcePattern, BuildSettings, Language, TexExtension);

			// In inverted copy the files are read back from the first destination path plus
			// TargetBaseDirectory. Otherwise they come from the parent of the working directory.
			// DestinationPaths must hold at least one entry for the inverted case.
			if (BuildSettings.bInvertedCopy)
			{
				RootPath = Path.Combine(BuildSettings.DestinationPaths[0], BuildSettings.TargetBaseDirectory);
				SourceFolder = Path.Combine(RootPath, SourceFolder);
			}
			else
			{
				RootPath = Path.GetFullPath("..");
				SourceFolder = Path.Combine(RootPath, SourceFolder);
			}

			// Both paths need backslashes because TocAddFile removes the RootPath text from
			// FileInfo.FullName, which uses backslashes.
			RootPath = RootPath.Replace('/', '\\');
			SourceFolder = SourceFolder.Replace('/', '\\');

			try
			{
				DirectoryInfo DirInfo = new DirectoryInfo(SourceFolder);
				if (DirInfo.Exists)
				{
					FileInfo[] FileInfos = DirInfo.GetFiles(SourcePattern, CurSet.bIsRecursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
					List<string> FileListFilter = null;
					List<string> DirListFilter = null;

					if (CurSet.FileFilters != null)
					{
						foreach (FileFilter Filter in CurSet.FileFilters)
						{
							// Pass 0 fills the file-name list and pass 1 fills the directory list.
							// A filter flagged only for filenames skips pass 1, and one flagged
							// only for directories skips pass 0. A filter with neither flag goes
							// into both lists, and one with both flags goes into neither.
							for (i = 0; i < 2; i++)
							{
								if (!((Filter.bIsForFilename && i != 0) ||
									(Filter.bIsForDirectory && i != 1)))
								{
									Filters = null;
									if (i == 0)
									{
										if (FileListFilter == null)
										{
											FileListFilter = new List<string>();
										}
										Filters = FileListFilter;
									}
									else if (i == 1)
									{
										if (DirListFilter == null)
										{
											DirListFilter = new List<string>();
										}
										Filters = DirListFilter;
									}

									// Records the index of the first variable found. A second,
									// different variable sets the index to -1. The same variable
									// written twice counts once, and Replace expands every copy of
									// it.
									int ExpansionIndex = 0;
									bool bHasExpansion = false;
									for (int e = 0; e < ValidExpansions.Length; e++)
									{
										if (Filter.Name.Contains(ValidExpansions[e]) == true)
										{
											if (bHasExpansion == false)
											{
												ExpansionIndex = e;
												bHasExpansion = true;
											}
											else
											{
												ExpansionIndex = -1;
											}
										}
									}
									// A filter with two or more different variables is reported
									// and dropped. It is not added to either list.
									if (ExpansionIndex < 0)
									{
										DebugMessage = String.Format("Only one %var% is currently allowed in FileFilters in [{0}]", Filter.Name);
										Debug.WriteLine(DebugMessage);
										Console.WriteLine(DebugMessage);
									}
									else if (!bHasExpansion)
									{
										Filters.Add(Filter.Name);
									}
									else
									{
										switch (ExpansionIndex)
										{
											case 0: // %GAME%
											{
												Expanded = Filter.Name.Replace("%GAME%", "{0}");
												Filters.Add(String.Format(Expanded, BuildSettings.GameName));
											}
											break;
											case 1: // %NOTGAME%
											{
												// %NOTGAME% adds the "Game" suffix back and
												// %NOTROOTGAME% does not. With NotGames {"Other"},
												// the first produces "OtherGame" and the second
												// produces "Other".
												Expanded = Filter.Name.Replace("%NOTGAME%", "{0}Game");
												foreach (string game in NotGames)
												{
													Filters.Add(String.Format(Expanded, game));
												}
											}
											break;
											case 2: // %NOTROOTGAME%
											{
												Expanded = Filter.Name.Replace("%NOTROOTGAME%", "{0}");
												foreach (string game in NotGames)
												{
													Filters.Add(String.Format(Expanded, game));
												}
											}
											break;
											case 3: // %LANGUAGE%
											{
												Expanded = Filter.Name.Replace("%LANGUAGE%", "{0}");
												Filters.Add(String.Format(Expanded, Language));
											}
											break;
											case 4: // %NOTLANGUAGE%
											{
												Expanded = Filter.Name.Replace("%NOTLANGUAGE%", "{0}");
												foreach (string LanguageName in NotLanguages)
												{
													Filters.Add(String.Format(Expanded, LanguageName));
												}
											}
											break;
											case 5: // %PLATFORM%
											{
												Expanded = Filter.Name.Replace("%PLATFORM%", "{0}");
												Filters.Add(String.Format(Expanded, mType.ToString()));
											}
											break;
											case 6: // %NOTPLATFORM%
											{
												Expanded = Filter.Name.Replace("%NOTPLATFORM%", "{0}");
												foreach (string PlatformName in NotPlatforms)
												{
													Filters.Add(String.Format(Expanded, PlatformName));
												}
											}
											break;
											case 7: // %TEXEXTENSION%
											{
												// A non-empty extension is inserted with a leading
												// underscore: "DXT" becomes "_DXT". An empty or null
												// extension removes the variable.
												if (TexExtension != null && TexExtension != "")
												{
													Expanded = Filter.Name.Replace("%TEXEXTENSION%", "_{0}");
													Filters.Add(String.Format(Expanded, TexExtension));
												}
												else
												{
													Filters.Add(Filter.Name.Replace("%TEXEXTENSION%", ""));
												}
											}
											break;
											default:
											{
												// Shouldn't get here
											}
											break;
										}
									}
								}
							}
						}
					}

					// A file is skipped if any file-name pattern matches its Name, or if any
					// directory pattern matches one of the folders in its FullName.
					foreach (FileInfo file in FileInfos)
					{
						bool bIsFiltered = false;
						if (FileListFilter != null)
						{
							foreach (string FilterPattern in FileListFilter)
							{
								if (FilterFileName(file.Name, FilterPattern))
								{
									bIsFiltered = true;
									break;
								}
							}
						}
						if (DirListFilter != null)
						{
							foreach (string FilterPattern in DirListFilter)
							{
								if (FilterDirectory(file.FullName, FilterPattern))
								{
									bIsFiltered = true;
									break;
								}
							}
						}
						if (bIsFiltered == false)
						{
							// RootPath here is the same root SourceFolder was built on, so the
							// relative name starts at that root in both normal and inverted mode.
							TocAddFile(TOC, BuildSettings, file, RootPath, Group);
							if (BuildSettings.VerboseOutput)
							{
								BuildSettings.WriteLine(Color.Green, "    Added:     " + file.ToString());
							}
						}
						else if (BuildSettings.VerboseOutput)
						{
							BuildSettings.WriteLine(Color.Red, "    Filtered: " + file.ToString());
						}
					}
				}
			}
			catch (DirectoryNotFoundException)
			{
			}
		}

		/// <summary>
		/// A null Platform matches every platform. Otherwise the lowercased text is split on '!'.
		/// The first part must match this type, and each later part excludes any type it matches.
		/// For example, "x!y" accepts types matching "x" unless they also match "y".
		/// </summary>
		private bool IsMatchingPlatform(FileGroup Group)
		{
			if (Group.Platform == null)
			{
				return true;
			}

			string[] PlatformNames = Group.Platform.ToLower().Split(new char[] { '!' });
			if (PlatformNames.Length == 0)
			{
				return false;
			}

			if (PlatformUtils.MatchesPlatform(mType, PlatformNames[0]))
			{
				// any further entry excludes a platform
				for (int i = 1; i < PlatformNames.Length; i++)
				{
					if (PlatformUtils.MatchesPlatform(mType, PlatformNames[i]))
					{
						return false;
					}
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Expands %GAME%, %PLATFORM% and %LANGUAGE%, then %TEXEXTENSION%, then each generic
		/// variable. A generic key "mod" replaces "%MOD%" because keys are uppercased and wrapped
		/// in percent signs. A null string is left unchanged.
		/// </summary>
		private void FixString(ref string Str, TOCSettings BuildSettings, string Language, string TexExtension)
		{
			// now fix any variables in the filenames
			if (Str != null)
			{
				Str = Str.Replace("%GAME%", BuildSettings.GameName);
				Str = Str.Replace("%PLATFORM%", mType.ToString());
				Str = Str.Replace("%LANGUAGE%", Language);

				if (TexExtension != null && TexExtension != "")
				{
					// Going through String.Format puts the extension after an underscore. For
					// example, "Tex%TEXEXTENSION%" with "DXT" becomes "Tex_DXT".
					string TmpStr = Str.Replace("%TEXEXTENSION%", "_{0}");
					Str = String.Format(TmpStr, TexExtension);
				}
				else
				{
					Str = Str.Replace("%TEXEXTENSION%", "");
				}

				//Generic vars
				if (BuildSettings.GenericVars != null)
				{
					foreach (KeyValuePair<string, string> GenericVar in BuildSettings.GenericVars)
					{
						string Key = String.Format("%{0}%", GenericVar.Key.ToUpper());
						Str = Str.Replace(Key, GenericVar.Value);
					}
				}
			}
		}


		/// <summary>
		/// Reuses an old CRC only when the old TOC was written at or after the file's current write
		/// time and both sizes still match. For example, a TOC written at 10:00 and a file last
		/// changed at 09:00 with equal sizes keep the old CRC. TocGenerateCRC then skips that entry
		/// because its CRC is no longer "0".
		/// </summary>
		private void TocMerge(List<TOCInfo> CurrentTOC, List<TOCInfo> OldTOC, DateTime TocLastWriteTime)
		{
			TOCInfo ExistingInfo;

			// merge the old TOCInfo
			foreach (TOCInfo CurrentInfo in CurrentTOC)
			{
				ExistingInfo = null;
				foreach (TOCInfo TempInfo in OldTOC)
				{
					if (TempInfo.FileName.Equals(CurrentInfo.FileName, StringComparison.OrdinalIgnoreCase) == true)
					{
						ExistingInfo = TempInfo;
						break;
					}
				}

				if (ExistingInfo != null
				    && TocLastWriteTime.CompareTo(CurrentInfo.LastWriteTime) >= 0
				    && CurrentInfo.Size == ExistingInfo.Size
				    && CurrentInfo.CompressedSize == ExistingInfo.CompressedSize)
				{
					CurrentInfo.CRC = ExistingInfo.CRC;
				}
			}
		}

		/// <summary>
		/// Reads lines written by TocWrite in the form "size compressedSize name [crc]". Blank
		/// lines and lines with fewer than three tokens are skipped, and a missing CRC becomes "0".
		/// Any exception, including a missing file or a bad number, returns an empty list and
		/// discards entries already parsed.
		/// </summary>
		private List<TOCInfo> TocRead(string TOCPath)
		{
			try
			{
				List<TOCInfo> TOC = new List<TOCInfo>();

				// Update file date info
				string[] Lines = File.ReadAllLines(TOCPath);
				foreach (string ReadLine in Lines)
				{
					if (ReadLine.Length == 0)
					{
						continue;
					}

					string[] SplitLines = ReadLine.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
					if (SplitLines.Length < 3)
					{
						continue;
					}

					int FileSize = int.Parse(SplitLines[0]);
					int Size = int.Parse(SplitLines[1]);
					string FileName = SplitLines[2];
					string CRC = (SplitLines.Length > 3) ? SplitLines[3] : "0";

					TOC.Add(new TOCInfo(FileName, CRC, new DateTime(0), FileSize, Size, null));
				}

				return TOC;
			}
			catch (Exception)
			{
				return new List<TOCInfo>();
			}
		}

		/// <summary>
		/// Hashes only TOC entries whose CRC is still "0". In inverted copy, the leading "..\\" is
		/// cut off and the rest is placed under the destination base. The TOC file itself keeps "0"
		/// because it is rewritten after hashing. Missing files also stay "0".
		/// </summary>
		private void TocGenerateCRC(List<TOCInfo> TOC, string TOCFilename, TOCSettings BuildSettings)
		{
			BuildSettings.WriteLine(Color.Green, "[GENERATING CRC STARTED]");
			DateTime Start = DateTime.UtcNow;

			foreach (TOCInfo TI in TOC)
			{
				if (TI.bIsForTOC && TI.CRC.Equals("0"))
				{
					string Filename = TI.FileName;
					if (BuildSettings.bInvertedCopy)
					{
						string AbsoluteDestFolder = Path.Combine(BuildSettings.DestinationPaths[0], BuildSettings.TargetBaseDirectory);
						Filename = Path.Combine(AbsoluteDestFolder, Filename.Substring(3));
					}

					FileInfo SrcFile = new FileInfo(Filename);
					if (SrcFile.Name.Equals(TOCFilename))
					{
						TI.CRC = "0";
						continue;
					}
					BuildSettings.WriteLine(Color.Black, Filename);

					if (SrcFile.Exists)
					{
						TI.CRC = CreateCRC(SrcFile);
					}
					else
					{
						TI.CRC = "0";
					}

					BuildSettings.WriteLine(Color.Black, "\t... {0}", new object[] { TI.CRC });
				}
			}

			DateTime End = DateTime.UtcNow;
			TimeSpan Diff = End.Subtract(Start);
			// Diff.Minutes excludes whole hours, and seconds are padded to two digits. For
			// example, 75 seconds prints as "1:15".
			BuildSettings.WriteLine(Color.Green, "Operation took {0}:{1}", new object[] { Diff.Minutes.ToString(), Diff.Seconds.ToString("D2") });

			BuildSettings.WriteLine(Color.Green, "[GENERATING CRC FINISHED]");
		}

		/// <summary>
		/// Clears attributes on an existing file so it can be deleted and rewritten. Only entries
		/// marked for the TOC are written, and a null CRC is written as 0, which keeps the
		/// four-column format that TocRead expects. Failures are only logged, and the caller is not
		/// told.
		/// </summary>
		private void TocWrite(List<TOCInfo> TOC, string TOCPath)
		{
			try
			{
				// make sure file is writable
				FileInfo CurFile = new FileInfo(TOCPath);
				if (CurFile.Exists)
				{
					CurFile.Attributes = FileAttributes.Normal;
				}
				File.Delete(TOCPath);

				// open it
				using (var SW = new StreamWriter(TOCPath, false))
				{

					// write each file's info
					foreach (TOCInfo TI in TOC)
					{
						if (!TI.bIsForTOC)
							continue;

						if (TI.CRC != null)
						{
							SW.WriteLine("{0} {1} {2} {3}", TI.Size, TI.CompressedSize, TI.FileName, TI.CRC);
						}
						else
						{
							SW.WriteLine("{0} {1} {2} 0", TI.Size, TI.CompressedSize, TI.FileName);
						}
					}
				}
			}
			catch (Exception Ex)
			{
				string Msg = Ex.ToString();
				Console.WriteLine(Msg);
				Debug.WriteLine(Msg);
			}
		}

		/// <summary>
		/// Case-insensitive linear search. It returns the first match, or null when no entry has
		/// that name.
		/// </summary>
		private TOCInfo TocFindInfoFromConsoleName(List<TOCInfo> TOC, string ConsoleName)
		{
			foreach (TOCInfo TI in TOC)
			{
				if (TI.FileName.Equals(ConsoleName, StringComparison.OrdinalIgnoreCase) == true)
				{
					return TI;
				}
			}
			return null;
		}

		/// <summary>
		/// Fills TargetPaths with each usable destination, adding a trailing backslash. Missing
		/// folders are created unless NoSync is set. In NoSync mode, missing folders are only
		/// reported and are still listed. Otherwise a folder that still doesn't exist after the
		/// create attempt is skipped. Returns false when nothing is left.
		/// </summary>
		private bool PcInit(TOCSettings BuildSettings, List<string> TargetPaths)
		{
			bool bWouldCreate = false;

			TargetPaths.Clear();
			foreach (string Destination in BuildSettings.DestinationPaths)
			{
				DirectoryInfo DInfo = new DirectoryInfo(Destination);
				if (!DInfo.Exists)
				{
					if (BuildSettings.NoSync)
					{
						BuildSettings.WriteLine(Color.Black, "Would create directory: '{0}'", new object[] { Destination });
						bWouldCreate = true;
					}
					else
					{
						BuildSettings.WriteLine(Color.Black, "Creating directory: '{0}'", new object[] { Destination });
						try
						{
							DInfo.Create();
						}
						catch (Exception Ex)
						{
							BuildSettings.WriteLine(Color.Red, string.Format("Error: {0}", Ex.Message));
						}
						DInfo.Refresh();
					}
				}
				if (!DInfo.Exists)
				{
					if (!bWouldCreate)
						continue;
				}

				string ValidatedPath = Destination;
				if (!Destination.EndsWith("\\"))
					ValidatedPath += "\\";

				TargetPaths.Add(ValidatedPath);
			}

			if (TargetPaths.Count == 0)
			{
				BuildSettings.WriteLine(Color.Red, "Error: Failed to find any valid target paths.");
				return false;
			}

			return true;
		}

		private bool PcSync(List<List<TOCInfo>> TOCList, TOCSettings BuildSettings)
		{
			bool bResult = true;

			List<string> TargetPaths = new List<string>();

			// Populate the "TargetPaths" list with Direcotry paths that are valid to copy this TOC Info to.  If the
			// Destination folder does not exist, create it, unless NoSync is true.
			if (PcInit(BuildSettings, TargetPaths) == false)
			{
				return false;
			}

			BuildSettings.WriteLine(Color.Green, "[SYNCING WITH FOLDERS STARTED]");
			DateTime Start = DateTime.UtcNow;

			// bDoSyncableFiles give some flexibility of when we sync the files.  If bDoSyncableFiles
			// is true, then we sync all files that aren't for TOC and are syncable; if bDoSyncableFiles
			// is false, then we sync all the remaining files
			long NumBytesPublished = 0;
			// PcCopyFiles sits on the left of && so it runs even when bResult is already false.
			// The first pass copies syncable non-TOC files and the second copies the rest, so TOC
			// files land after the content they describe.
			bResult = PcCopyFiles(BuildSettings, TargetPaths, TOCList, true, ref NumBytesPublished) && bResult;
			bResult = PcCopyFiles(BuildSettings, TargetPaths, TOCList, false, ref NumBytesPublished) && bResult;
			// The reported figure is the target count multiplied by the byte total that both
			// passes accumulated.
			long NumBytesSynced = TargetPaths.Count * NumBytesPublished;
			
			DateTime End = DateTime.UtcNow;
			TimeSpan Diff = End.Subtract(Start);
			BuildSettings.WriteLine(Color.Black, "\r\nOperation synced {0} GB taking {1}:{2}", new object[] { ((double)NumBytesSynced / (1024.0 * 1024.0 * 1024.0)).ToString("0.00"), Diff.Minutes.ToString(), Diff.Seconds.ToString("D2") });

			// Build Associated Perf Manager Monitors
			if (BuildSettings.VerboseOutput)
			{
				BuildSettings.WriteLine(Color.Black, "[PERFCOUNTER] {0}PCSyncBytes {1}", new object[] { BuildSettings.GameName, NumBytesSynced.ToString() });
			}

			BuildSettings.WriteLine(Color.Green, "[SYNCING WITH FOLDERS FINISHED]");

			return bResult;
		}


		/// <summary>
		/// Checks run in a fixed order: the source must exist, then Force wins, then a missing
		/// destination, a different length or an older destination each cause a copy. A destination
		/// of the same length that is as new or newer is not copied, even if its content differs.
		/// </summary>
		private bool PcRequireCopy(TOCSettings BuildSettings, FileInfo SrcFile, FileInfo DstFile)
		{
			if (SrcFile.Exists == false)
			{
				if (BuildSettings.VerboseOutput)
				{
					BuildSettings.WriteLine(Color.Green, "Source file: '" + SrcFile.ToString() + "' does not exist (do not copy)");
				}
				return false;
			}

			if (BuildSettings.Force == true)
			{
				if (BuildSettings.VerboseOutput)
				{
					BuildSettings.WriteLine(Color.Green, "'" + DstFile.ToString() + "' force copying (copy)");
				}
				return true;
			}

			if (DstFile.Exists == false)
			{
				if (BuildSettings.VerboseOutput)
				{
					BuildSettings.WriteLine(Color.Green, "Dest file: '" + DstFile.ToString() + " does not exist (copy)");
				}
				return true;
			}

			if (DstFile.Length != SrcFile.Length)
			{
				if (BuildSettings.VerboseOutput)
				{
					BuildSettings.WriteLine(Color.Green, "'" + DstFile.ToString() + "' is a different size (copy)");
				}
				return true;
			}

			if (DateTime.Compare(DstFile.LastWriteTimeUtc, SrcFile.LastWriteTimeUtc) < 0)
			{
				if (BuildSettings.VerboseOutput)
				{
					BuildSettings.WriteLine(Color.Green, "'" + DstFile.ToString() + "' is older (copy)");
				}
				return true;
			}

			if (BuildSettings.VerboseOutput)
			{
				BuildSettings.WriteLine(Color.Green, "'" + DstFile.ToString() + "' == '" + SrcFile.ToString() + "' (do not copy)");
			}
			return false;
		}

		/// <summary>
		/// Each call has its own TargetSyncDests, so a file that appears in several language TOCs
		/// is copied once per destination in each pass. For example, with target "D:\\Out\\", base
		/// "B" and name "..\\Dir\\A.upk", the destination is "D:\\Out\\B\\Dir\\A.upk". A failed
		/// copy returns false at once. CRC mismatches are only reported at the end.
		/// </summary>
		private bool PcCopyFiles(TOCSettings BuildSettings, List<string> TargetPaths, List<List<TOCInfo>> TOCList, bool bDoSyncableFiles, ref long NumBytesPublished)
		{
			Dictionary<string, string> TargetSyncDests = new Dictionary<string, string>();
			List<string> CRCMismatchedFiles = new List<string>();

			foreach (string TargetPath in TargetPaths)
			{
				foreach (List<TOCInfo> TOC in TOCList)
				{
					foreach (TOCInfo TI in TOC)
					{
						// The entry's syncable-and-not-TOC state must equal the pass flag. That
						// way every entry belongs to exactly one of the two passes.
						if ((TI.bIsForSync && !TI.bIsTOC) != bDoSyncableFiles)
						{
							continue;
						}

						string FullTargetName = TI.FileName;
						if (FullTargetName.StartsWith("..\\"))
						{
							FullTargetName = FullTargetName.Substring(3);
						}
						string TargetFilename = Path.Combine(TargetPath, Path.Combine(BuildSettings.TargetBaseDirectory, FullTargetName));
						if (!TargetSyncDests.ContainsKey(TargetFilename))
						{
							TargetSyncDests.Add(TargetFilename, TargetFilename);

							// Inverted copy reverses the direction. It reads from the destination
							// name and writes to the TOC-relative name.
							if (BuildSettings.bInvertedCopy)
							{
								if (PcCopyFile(BuildSettings, CRCMismatchedFiles, TargetFilename, TI.FileName, TI.CRC) == false)
								{
									return false;
								}
							}
							else
							{
								if (PcCopyFile(BuildSettings, CRCMismatchedFiles, TI.FileName, TargetFilename, TI.CRC) == false)
								{
									return false;
								}
							}
						}

						// Bytes are counted for every entry in the pass, including entries skipped
						// as repeats.
						NumBytesPublished += TI.Size;
					}
				}
			}

			if (CRCMismatchedFiles.Count > 0)
			{
				BuildSettings.WriteLine(Color.Red, "[CRC MISMATCHED FILES]");

				foreach (string Msg in CRCMismatchedFiles)
				{
					BuildSettings.WriteLine(Color.Red, Msg);
				}
			}
			return (CRCMismatchedFiles.Count == 0);
		}

		/// <summary>
		/// Copies only when PcRequireCopy agrees. It makes up to ten attempts and sleeps 60 seconds
		/// after each failed one. Before overwriting, it clears the destination's attributes and
		/// creates missing folders. After the copy step it waits SleepDelay. With NoSync it only
		/// reports, but VerifyCopy can still check files already at the destination. A CRC mismatch
		/// is recorded in the caller's list and does not change the return value.
		/// </summary>
		private bool PcCopyFile(TOCSettings BuildSettings, List<string> CRCMismatchedFiles, string SourcePath, string DestPath, string SrcCRC)
		{
			bool bResult = true;

			FileInfo SourceFile = new FileInfo(SourcePath);
			FileInfo DestFile = new FileInfo(DestPath);
			if (PcRequireCopy(BuildSettings, SourceFile, DestFile) == true)
			{
				if (BuildSettings.NoSync == false)
				{
					BuildSettings.WriteLine(Color.Black, "Copying {0} to {1}", new object[] { SourcePath, DestPath });
					int Retries = 0;
					bool bCopied = false;
					while ((!bCopied) && (Retries < 10))
					{
						try
						{
							if (DestFile.Directory.Exists == false)
							{
								DestFile.Directory.Create();
								DestFile.Directory.Refresh();
							}
							if (DestFile.Exists == true)
							{
								DestFile.Attributes = FileAttributes.Normal;
								DestFile.Refresh();
							}
							SourceFile.CopyTo(DestPath, true);
							bCopied = true;
						}
						catch (Exception Ex)
						{
							Retries++;
							string ErrorMessage = "Unspecified";
							try
							{
								if (Ex.Message != null)
								{
									ErrorMessage = Ex.Message;
								}
							}
							catch (Exception)
							{
							}

							BuildSettings.WriteLine(Color.Orange, "=> NETWORK WRITE ERROR: {0}", new object[] { ErrorMessage });
							System.Threading.Thread.Sleep(60000);
						}
					}

					if (!bCopied)
					{
						bResult = false;
						BuildSettings.WriteLine(Color.Red, "==> NETWORK WRITE ERROR: Failed to copy '{0}' after {1} retries 60 seconds apart.", new object[] { SourceFile.Name, Retries.ToString() });
					}
					System.Threading.Thread.Sleep(BuildSettings.SleepDelay);
				}
				else
				{
					if (BuildSettings.VerifyCopy == false)
					{
						BuildSettings.WriteLine(Color.Black, "Would copy {0} to {1}", new object[] { SourcePath, DestPath });
					}
					else
					{
						BuildSettings.WriteLine(Color.Black, "Verifying {0}", new object[] { DestPath });
					}
				}

				// Verify that the copy work, as networks fail.
				if ((BuildSettings.VerifyCopy == true) && (bResult == true))
				{

					DestFile.Refresh();
					int Retries;
					// This loop ends early when the destination exists. If Exists stays false
					// through all ten checks, Retries ends at 10 and the file is recorded as
					// missing.
					for (Retries = 0; Retries < 10; Retries++)
					{
						if (DestFile.Exists)
						{
							break;
						}
						if (BuildSettings.NoSync == true)
						{
							BuildSettings.WriteLine(Color.Orange, "=> NETWORK READ ERROR\r\n");
						}
					}

					if (Retries != 10)
					{
						// A source CRC of "0" means no hash was computed, so only a note is
						// written and the check does not fail.
						if (SrcCRC.Equals("0") == false)
						{
							string DestCRC = CreateCRC(DestFile);

							if (SrcCRC.Equals(DestCRC) == false)
							{
								BuildSettings.WriteLine(Color.Red, "==> ERROR: CRC Mismatch");
								CRCMismatchedFiles.Add(String.Format("Error: CRC Mismatch for '{0}'", DestPath));
							}
						}
						else
						{
							BuildSettings.WriteLine(Color.Red, "Note: No CRC available for '{0}'", new object[] { DestPath });
						}
					}
					else
					{
						CRCMismatchedFiles.Add(String.Format("Error: Missing file '{0}'", DestPath));
						BuildSettings.WriteLine(Color.Red, "==> NETWORK READ ERROR: Failed to read '{0}' after {1} retries 60 seconds apart.", new object[] { DestFile.Name, Retries.ToString() });
					}
					System.Threading.Thread.Sleep(BuildSettings.SleepDelay);
				}
			}

			return bResult;
		}

		/// <summary>
		/// Create a base-16 MD5 CRC for the supplied file info.
		/// </summary>
		/// <param name="SrcFile">File to generate the CRC for.</param>
		/// <returns>The CRC.</returns>
		private string CreateCRC(FileInfo SrcFile)
		{
			MD5CryptoServiceProvider HashGenerator = new MD5CryptoServiceProvider();
			// Calculate the hash for the file.
			byte[] Data;
			using (FileStream FS = SrcFile.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				Data = HashGenerator.ComputeHash(FS);
				FS.Close();
			}
			StringBuilder HashString = new StringBuilder(Data.Length * 2);
			for (int i = 0; i < Data.Length; i++)
			{
				HashString.Append(Data[i].ToString("x2"));
			}
			return HashString.ToString();
		}

		/// <summary>
		/// Without '*', it compares names for equality, ignoring case. With '*', it scans the name
		/// for each token in turn. For example, "*.bak" splits into "" and ".bak". In "a.bak", the
		/// token matches at index 1, iNameTok moves to 4 and then 5, which equals the length, so
		/// the result is true. In "a.bakx", iNameTok stops at 5 of 6 and the filter doesn't end in
		/// '*', so the result is false. The filter "*" matches every name.
		/// </summary>
		private bool FilterFileName(string FileName, string Filter)
		{
			int iNameTok, iFilterTok;

			if (Filter.Contains("*") == false)
			{
				return (FileName.Equals(Filter, StringComparison.OrdinalIgnoreCase));
			}
			else
			{
				// tokenize the filter based on * (wildcard)
				string[] Tokens = Filter.Split(new char[] { '*' });

				bool bStartsWithWild = Tokens[0].Length == 0;
				bool bEndsWithWild = Tokens[Tokens.Length - 1].Length == 0;
				// A trailing empty token comes from a final '*'. It is not counted, so reaching
				// NumTokens means every literal token has been found.
				int NumTokens = (Tokens[Tokens.Length - 1].Length == 0) ? Tokens.Length - 1 : Tokens.Length;

				// start at the beginning
				iFilterTok = bStartsWithWild ? 1 : 0;
				iNameTok = 0;

				if (FileName.Length > 0)
				{
					while (iFilterTok < NumTokens)
					{
						if (Char.ToLowerInvariant(FileName[iNameTok]) == Char.ToLowerInvariant(Tokens[iFilterTok][0]))
						{
							if (FileName.IndexOf(Tokens[iFilterTok], iNameTok, StringComparison.OrdinalIgnoreCase) == iNameTok)
							{
								// we matched the start of the token, advance the name past this bit
								iNameTok += (Tokens[iFilterTok].Length - 1);

								// and advance the token
								iFilterTok++;
							}
						}

						iNameTok++;
						if (iNameTok >= FileName.Length)
						{
							break;
						}
					}
				}

				if (iFilterTok == NumTokens)
				{
					if (bEndsWithWild || (iNameTok == FileName.Length))
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Applies the same wildcard matching as FilterFileName to each path segment except the
		/// last one, which is the file name. For example, "C:\\R\\Temp\\x.txt" with filter "temp"
		/// matches the "Temp" segment. The first matching segment returns true.
		/// </summary>
		private bool FilterDirectory(string FullPath, string Filter)
		{
			int iNameTok, iFilterTok;

			string[] DirNames = FullPath.Split(new char[] { '/', '\\' });

			for (int i = 0; i < (DirNames.Length - 1); i++)
			{
				string DirName = DirNames[i];

				if (Filter.Contains("*") == false)
				{
					if (DirName.Equals(Filter, StringComparison.OrdinalIgnoreCase))
					{
						return true;
					}
				}
				else
				{
					// tokenize the filter based on * (wildcard)
					string[] Tokens = Filter.Split(new char[] { '*' });

					bool bStartsWithWild = Tokens[0].Length == 0;
					bool bEndsWithWild = Tokens[Tokens.Length - 1].Length == 0;
					int NumTokens = (Tokens[Tokens.Length - 1].Length == 0) ? Tokens.Length - 1 : Tokens.Length;

					// start at the beginning
					iFilterTok = bStartsWithWild ? 1 : 0;
					iNameTok = 0;

					if (DirName.Length > 0)
					{
						while (iFilterTok < NumTokens)
						{
							if (Char.ToLowerInvariant(DirName[iNameTok]) == Char.ToLowerInvariant(Tokens[iFilterTok][0]))
							{
								if (DirName.IndexOf(Tokens[iFilterTok], iNameTok, StringComparison.OrdinalIgnoreCase) == iNameTok)
								{
									// we matched the start of the token, advance the name past this bit
									iNameTok += (Tokens[iFilterTok].Length - 1);

									// and advance the token
									iFilterTok++;
								}
							}

							iNameTok++;
							if (iNameTok >= DirName.Length)
							{
								break;
							}
						}
					}

					if (iFilterTok == NumTokens)
					{
						if (bEndsWithWild || (iNameTok == DirName.Length))
						{
							return true;
						}
					}
				}
			}

			return false;
		}

		public override string ToString()
		{
			return mType.ToString();
		}

		/// <summary>
		/// Validates the arguments, and defaults Languages to INT in the settings object. The
		/// language code must be three characters. INT uses "&lt;Platform&gt;TOC.txt" and other
		/// languages use "&lt;Platform&gt;TOC_&lt;LANG&gt;.txt", under ..\\GameName. The steps then
		/// run in order: build, merge old CRCs, hash and write. Merging comes first so that reused
		/// CRCs are not hashed again.
		/// </summary>
		public List<TOCInfo> GenerateTOC(string TagSetName, TOCSettings BuildSettings, string Language)
		{
			string TOCPath;
			string Postfix;

			if (BuildSettings == null)
			{
				throw new ArgumentNullException("BuildSettings");
			}

			if (Language == null)
			{
				throw new ArgumentNullException("Language");
			}

			// Make up the default languages to sync if not set:
			if (BuildSettings.Languages == null || BuildSettings.Languages.Length == 0)
			{
				BuildSettings.Languages = new string[] { "INT" };
			}

			if (Language.Length != 3)
			{
				throw new ArgumentException("Languages must be 3 characters long i.e. \"INT\".", "Language");
			}

			// Uppercasing after the length check means "fra" and "FRA" give the same postfix and
			// the same language exclusions.
			Language = Language.ToUpper();

			if (Language.Equals("INT"))
			{
				Postfix = string.Format("{0}TOC.txt", mType.ToString());
			}
			else
			{
				// Other languages have language specific tocs
				Postfix = string.Format("{0}TOC_{1}.txt", mType.ToString(), Language);
			}
			TOCPath = Path.Combine(Directory.GetCurrentDirectory(), string.Format("..\\{0}\\{1}", BuildSettings.GameName, Postfix));
			// On case-sensitive file systems the whole path is uppercased, which matches the
			// uppercased names TocAddFile stores.
			if (BuildSettings.bCaseSensitiveFileSystem)
			{
				TOCPath = TOCPath.ToUpper();
			}
			BuildSettings.WriteLine(Color.Black, "Using TOC: {0}", new object[] { TOCPath });

			// Look for tag sets to be used
			Tag[] Tags = null;
			if (TagSetName != null)
			{
				// Takes the first tag set whose name matches, ignoring case. An unknown name is
				// logged and the build continues with null tags.
				foreach (TagSet CurTagSet in mSharedSettings.TagSets)
				{
					if (TagSetName.Equals(CurTagSet.Name, StringComparison.OrdinalIgnoreCase))
					{
						Tags = CurTagSet.Tags;
						BuildSettings.WriteLine(Color.Black, "Using tagset: {0}", new object[] { CurTagSet.Name });
						break;
					}
				}
				if (Tags == null)
				{
					BuildSettings.WriteLine(Color.Black, "No tagset found matching: {0}", new object[] { TagSetName });
				}
			}

			// Get the list of file info from the desired target
			List<TOCInfo> TOC = TocBuild(Postfix, BuildSettings, Tags, Language);

			// if merging in old CRC's (and file are the same) then load in the old file
			if (BuildSettings.MergeExistingCRC == true)
			{
				FileInfo InfoTOC = new FileInfo(TOCPath);

				if (InfoTOC.Exists)
				{
					List<TOCInfo> OldTOC = TocRead(TOCPath);
					DateTime TocLastWriteTime = InfoTOC.LastWriteTimeUtc;

					// merge the new TOCInfo with the old
					TocMerge(TOC, OldTOC, TocLastWriteTime);
				}
			}

			if (BuildSettings.ComputeCRC == true)
			{
				TocGenerateCRC(TOC, Postfix, BuildSettings);
			}

			if (BuildSettings.GenerateTOC == true)
			{
				TocWrite(TOC, TOCPath);
			}
			return TOC;
		}

		/// <summary>
		/// Runs the full sync with no tag set and no zip or ISO step.
		/// </summary>
		public bool TargetSync(TOCSettings BuildSettings)
		{
			return TargetSync(BuildSettings, null, null, null);
		}

		/// <summary>
		/// Callers supply the ISO and zip builders. Each receives one TOC per language and returns
		/// false on failure.
		/// </summary>
		public delegate bool SaveIsoDelegate(List<List<TOCInfo>> TOCList, TOCSettings BuildSettings);
		public delegate bool SaveZipDelegate(List<List<TOCInfo>> TOCList, TOCSettings BuildSettings);

		/// <summary>
		/// Builds one TOC per entry in Languages. Then it runs, in order, the console sync through
		/// the two-argument overload, the folder sync, the zip step and the ISO step. Each step
		/// runs even after an earlier one fails, and any failure makes the result false. The zip or
		/// ISO step is skipped when its delegate is null, even if files are listed.
		/// </summary>
		public bool TargetSync(TOCSettings BuildSettings, string TagSetName, SaveIsoDelegate SaveIso, SaveZipDelegate SaveZip)
		{
			bool bResult = true;

			// Generate TOCs
			List<List<TOCInfo>> TOCList = new List<List<TOCInfo>>();
			foreach (string CurLanguage in BuildSettings.Languages)
			{
				TOCList.Add(GenerateTOC(TagSetName, BuildSettings, CurLanguage));
			}

			// Sync to consoles
			if (BuildSettings.TargetsToSync.Count > 0)
			{
				if (TargetSync(BuildSettings, TOCList) == false)
				{
					bResult = false;
				}
			}

			// Sync to PC
			if (BuildSettings.DestinationPaths.Count > 0)
			{
				if (PcSync(TOCList, BuildSettings) == false)
				{
					bResult = false;
				}
			}

			// Save Zip
			if (BuildSettings.ZipFiles.Count > 0 && SaveZip != null)
			{
				if (SaveZip(TOCList, BuildSettings) == false)
				{
					bResult = false;
				}
			}

			// Build .Img istribution media
			if (BuildSettings.IsoFiles.Count > 0 && SaveIso != null)
			{
				if (SaveIso(TOCList, BuildSettings) == false)
				{
					bResult = false;
				}
			}

			return bResult;
		}
		#endregion Main Implementation

        /// <summary>
        /// A true value calls OnDispose and a false value calls OnFinalize, so each path runs its
        /// own cleanup.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                OnDispose();
            }
            else
        	{
                OnFinalize();
            }         
        }

        /// <summary>
        /// Suppressing finalization after the cleanup keeps the false path of Dispose from running
        /// again later for the same object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
	}
}
