/**
 * Platform.Targets.cs: File groups, console targets and the release of the console support
 */
using System;
using System.IO;
using System.Drawing;
using System.Collections.Generic;

namespace ConsoleInterface
{
	public partial class Platform
	{
		/// <summary>
		/// Walks every group and, for each one that passes both the platform and the tag check,
		/// splits each of its file sets into a folder and a pattern through GetPathAndPattern and
		/// hands them to TocIncludeFiles, which adds the matching files to TOC; the filter lists,
		/// language and texture extension pass through unchanged.
		/// </summary>
		private void ProcessFileGroups(List<TOCInfo> TOC, FileGroup[] FileGroups, TOCSettings BuildSettings, Tag[] SyncTags, List<string> NotPlatforms, List<string> NotLanguages, List<string> NotGames, string Language, string TexExtension)
		{
			foreach (FileGroup Group in FileGroups)
			{
				if (!IsMatchingPlatform(Group) || !IsMatchingTag(Group, SyncTags))
				{
					continue;
				}

				foreach (FileSet CurSet in Group.Files)
				{
					// Both strings are filled by GetPathAndPattern; they start empty only because
					// ref arguments must be assigned first.
					string SourceFolder = "";
					string SourcePattern = "";
					GetPathAndPattern(CurSet.Path, ref SourceFolder, ref SourcePattern);
					TocIncludeFiles(TOC, BuildSettings, SourceFolder, SourcePattern, CurSet, Group, NotPlatforms, NotLanguages, NotGames, Language, TexExtension);
				}
			}
		}

		/// <summary>
		/// A null tag list means no tag filter, so every group passes; an empty array lets no group
		/// pass; names compare ordinally and ignore case, so a sync tag "game" matches a group tag
		/// "Game".
		/// </summary>
		private bool IsMatchingTag(FileGroup Group, Tag[] SyncTags)
		{
			if (SyncTags == null)
			{
				return true;
			}

			foreach (Tag SyncTag in SyncTags)
			{
				if (SyncTag.Name.Equals(Group.Tag, StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Asks the console support for its targets and adds the new ones.
		/// </summary>
		/// <returns>The number of targets.</returns>
		public unsafe int EnumerateAvailableTargets()
		{
			// Targets are keyed by name, so a name already known keeps its first entry and the
			// index it had then; the count returned covers every known target, including any no
			// longer reported.
			int NumTargets = ConsoleSupport->GetNumTargets();
			for (int Index = 0; Index < NumTargets; Index++)
			{
				string TargetName = ConsoleSupport->GetTargetName(Index);
				if (!mTargets.ContainsKey(TargetName))
				{
					mTargets.Add(TargetName, new PlatformTarget(this, Index, TargetName));
				}
			}
			mTargetEnumerationCount++;
			return mTargets.Count;
		}

		private bool TargetSync(TOCSettings BuildSettings, List<List<TOCInfo>> TOCList)
		{
			bool bResult = true;

			// Enumeration happens here only while no target is known; later devkits appear only
			// through a direct call to EnumerateAvailableTargets.
			if (mTargets.Count == 0)
			{
				EnumerateAvailableTargets();
			}

			BuildSettings.WriteLine(Color.Green, "[SYNCING WITH TARGETS STARTED]");
			foreach (string TargetName in BuildSettings.TargetsToSync)
			{
				PlatformTarget Target;
				// An unknown name fails the whole sync but the remaining targets are still served.
				if (!mTargets.TryGetValue(TargetName, out Target))
				{
					BuildSettings.WriteLine(Color.Red, "Error: Failed to find target '{0}'", new object[] { TargetName });
					bResult = false;
					continue;
				}

				// Syncable files first, then the TOC files; files of groups not for sync stay off the targets
				for (int Pass = 0; Pass < 2; Pass++)
				{
					bool bDoSyncableFiles = (Pass == 0);
					foreach (List<TOCInfo> TOC in TOCList)
					{
						foreach (TOCInfo TI in TOC)
						{
							// In pass 0 the test skips entries with bIsTOC set, in pass 1 all
							// others, so for each target the TOC files are copied only after every
							// other file.
							if (!TI.bIsForSync || (!TI.bIsTOC != bDoSyncableFiles))
							{
								continue;
							}

							// "..\\ExampleGame\\PCTOC.txt" becomes "ExampleGame\\PCTOC.txt", then
							// goes under TargetBaseDirectory; with its empty default the name is
							// unchanged.
							string TargetFileName = TI.FileName.StartsWith("..\\") ? TI.FileName.Substring(3) : TI.FileName;
							TargetFileName = Path.Combine(BuildSettings.TargetBaseDirectory, TargetFileName);
							if (BuildSettings.NoSync)
							{
								BuildSettings.WriteLine(Color.Black, "Would copy {0} to {1}:{2}", new object[] { TI.FileName, TargetName, TargetFileName });
							}
							else
							{
								BuildSettings.WriteLine(Color.Black, "Copying {0} to {1}:{2}", new object[] { TI.FileName, TargetName, TargetFileName });
								// A failed copy is logged and marks the result but the loop goes
								// on with the next file.
								if (!Target.CopyFile(TI.FileName, TargetFileName))
								{
									BuildSettings.WriteLine(Color.Red, "Error: Failed to copy '{0}' to {1}", new object[] { TI.FileName, TargetName });
									bResult = false;
								}
							}
						}
					}
				}
			}
			BuildSettings.WriteLine(Color.Green, "[SYNCING WITH TARGETS FINISHED]");

			return bResult;
		}

		/// <summary>
		/// Both release paths share OnFinalize; clearing the pointer after Destroy keeps the memory
		/// from being freed twice.
		/// </summary>
		private void OnDispose()
		{
			OnFinalize();
		}

		private unsafe void OnFinalize()
		{
			if (mConsoleSupport != null)
			{
				mConsoleSupport->Destroy();
				mConsoleSupport = null;
			}
		}
	}
}
