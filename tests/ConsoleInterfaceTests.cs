/*
 * Builds a small tree holding ExampleGame and OtherGame in a fresh temporary folder, moves the
 * current folder to its Binaries folder and checks what the PC, IPhone and Android platforms put
 * in their TOCs, write to disk and copy to destination folders and devkits. Each test gets a new
 * instance, so the constructor rebuilds the tree and Dispose restores the old current folder and
 * deletes it. Parallel runs are switched off because the current folder and the CONSOLE_DEVKITS
 * variable are process-wide, and GetPlatform hands every test the same cached platforms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ConsoleInterface;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// Publishes a game tree made in a temporary folder, from its Binaries folder, as the engine's tools do.
	/// </summary>
	public class ConsoleInterfaceTests : IDisposable
	{
		/// <summary>
		/// The Guid gives each instance its own root, so a tree left by a failed run never
		/// collides.
		/// </summary>
		private string RootFolder = Path.Combine(Path.GetTempPath(), "ConsoleInterfaceTests-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Read when the instance is made, before the constructor changes the current folder.
		/// </summary>
		private string OldDirectory = Directory.GetCurrentDirectory();
		private List<string> Output = new List<string>();

		public ConsoleInterfaceTests()
		{
			WriteFile("ExampleGame/Config/DefaultEngine.ini", "[Engine]");
			WriteFile("ExampleGame/Config/PC/PCEngine.ini", "pc");
			WriteFile("ExampleGame/Config/PS3/PS3Engine.ini", "ps3");
			WriteFile("ExampleGame/CookedPC/Maps/Map.upk", new string('m', 1000));
			// The companion file's number becomes the second column of the TOC line: "1000 4096
			// ..." for the 1000-byte map, while files without one show 0 there.
			WriteFile("ExampleGame/CookedPC/Maps/Map.upk.uncompressed_size", "4096");
			WriteFile("ExampleGame/CookedPC/Startup_INT.upk", "int");
			WriteFile("ExampleGame/CookedPC/Startup_FRA.upk", "fra");
			// A second game, kept out by the default groups and by the %NOTGAME% filter.
			WriteFile("OtherGame/Config/Other.ini", "other");
			Directory.CreateDirectory(Path.Combine(RootFolder, "Binaries"));
			// File names in the TOCs are relative to this folder, hence their leading "..\\".
			Directory.SetCurrentDirectory(Path.Combine(RootFolder, "Binaries"));
		}

		public void Dispose()
		{
			Directory.SetCurrentDirectory(OldDirectory);
			Directory.Delete(RootFolder, true);
		}

		private void WriteFile(string RelativePath, string Contents)
		{
			string FullPath = Path.Combine(RootFolder, RelativePath);
			Directory.CreateDirectory(Path.GetDirectoryName(FullPath));
			File.WriteAllText(FullPath, Contents);
		}

		private TOCSettings NewSettings()
		{
			// Keeps only the text, so tests can assert on exact log lines.
			TOCSettings BuildSettings = new TOCSettings((TextColor, Line) => Output.Add(Line));
			BuildSettings.GameName = "ExampleGame";
			return BuildSettings;
		}

		private static string MD5Of(string Contents)
		{
			byte[] Hash = MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(Contents));
			// Lower-case hex of the MD5 of the UTF-8 bytes, the form of the TOC's last column.
			return BitConverter.ToString(Hash).Replace("-", "").ToLower();
		}

		private static string[] SortedNames(List<TOCInfo> TOC)
		{
			// An ordinal sort gives a fixed order for array equality, e.g.
			// "..\\ExampleGame\\Config\\..." before "..\\ExampleGame\\PCTOC.txt" because 'C' sorts
			// before 'P'.
			return TOC.Select(TI => TI.FileName).OrderBy(Name => Name, StringComparer.Ordinal).ToArray();
		}

		private static FileGroup Group(string PlatformName, string FilePath, params FileFilter[] Filters)
		{
			FileSet Files = new FileSet { Path = FilePath, bIsRecursive = true, FileFilters = Filters };
			// Tag "Game" and both flags on, so the group is synced and listed unless a test
			// changes it.
			return new FileGroup { Platform = PlatformName, Tag = "Game", bIsForSync = true, bIsForTOC = true, Files = new FileSet[] { Files } };
		}

		[Fact]
		public void GenerateTOC_WritesEachRightFileOnceWithSizesAndMD5()
		{
			TOCSettings BuildSettings = NewSettings();
			BuildSettings.ComputeCRC = true;
			BuildSettings.GenerateTOC = true;

			DLLInterface.GetPlatform(PlatformType.PC).GenerateTOC(null, BuildSettings, "INT");

			string[] Lines = File.ReadAllLines(Path.Combine(RootFolder, "ExampleGame", "PCTOC.txt"));
			// The TOC's own entry has zero sizes and CRC "0"; Startup_FRA, PS3Engine.ini and
			// OtherGame stay out for PC and INT. Both sides are sorted, so the line order in the
			// file is not checked.
			Assert.Equal(new string[] {
				"0 0 ..\\ExampleGame\\PCTOC.txt 0",
				"1000 4096 ..\\ExampleGame\\CookedPC\\Maps\\Map.upk " + MD5Of(new string('m', 1000)),
				"3 0 ..\\ExampleGame\\CookedPC\\Startup_INT.upk " + MD5Of("int"),
				"8 0 ..\\ExampleGame\\Config\\DefaultEngine.ini " + MD5Of("[Engine]"),
				"2 0 ..\\ExampleGame\\Config\\PC\\PCEngine.ini " + MD5Of("pc"),
			}.OrderBy(Line => Line), Lines.OrderBy(Line => Line));
		}

		[Fact]
		public void TargetSync_CopiesTheGameToTheDestinationFolder()
		{
			// A file where a folder is due fails the first copy; it is gone before the retry, a minute later
			string Blocker = Path.Combine(RootFolder, "Published/ExampleGame/CookedPC/Maps");
			WriteFile("Published/ExampleGame/CookedPC/Maps", "");
			// The deletion runs inside the output handler, so the test relies on that exact line
			// prefix being written before the retry.
			TOCSettings BuildSettings = new TOCSettings((TextColor, Line) => { Output.Add(Line); if (Line.StartsWith("=> NETWORK WRITE ERROR")) File.Delete(Blocker); });
			BuildSettings.GameName = "ExampleGame";
			BuildSettings.GenerateTOC = true;
			BuildSettings.DestinationPaths.Add(Path.Combine(RootFolder, "Published"));

			// No devkits are named, so the files go to the destination folder only.
			Assert.True(DLLInterface.GetPlatform(PlatformType.PC).TargetSync(BuildSettings));

			Assert.Equal(new string('m', 1000), File.ReadAllText(Path.Combine(RootFolder, "Published/ExampleGame/CookedPC/Maps/Map.upk")));
			Assert.True(File.Exists(Path.Combine(RootFolder, "Published/ExampleGame/Config/PC/PCEngine.ini")));
			Assert.True(File.Exists(Path.Combine(RootFolder, "Published/ExampleGame/PCTOC.txt")));
			// The default language is INT alone.
			Assert.False(File.Exists(Path.Combine(RootFolder, "Published/ExampleGame/CookedPC/Startup_FRA.upk")));
			Assert.False(File.Exists(Blocker));
		}

		[Fact]
		public void TargetSync_CopiesToTheDevkitAndFailsOnAnUnknownTarget()
		{
			Directory.CreateDirectory(Path.Combine(RootFolder, "Devkits/Devkit1"));
			// The variable stays set for the rest of the process.
			Environment.SetEnvironmentVariable("CONSOLE_DEVKITS", Path.Combine(RootFolder, "Devkits"));
			TOCSettings BuildSettings = NewSettings();
			BuildSettings.GenerateTOC = true;
			// Listed in the TOC but not for sync, so it must not reach the devkit.
			FileGroup NotForSync = Group("all", "OtherGame\\Config\\*.ini");
			NotForSync.bIsForSync = false;
			BuildSettings.GameOptions = new GameSettings { FileGroups = new FileGroup[] { NotForSync } };
			BuildSettings.TargetsToSync.Add("Devkit1");
			BuildSettings.TargetsToSync.Add("Missing");

			// False only because "Missing" is unknown; Devkit1 still gets its files.
			Assert.False(DLLInterface.GetPlatform(PlatformType.PC).TargetSync(BuildSettings));

			Assert.Equal("int", File.ReadAllText(Path.Combine(RootFolder, "Devkits/Devkit1/ExampleGame/CookedPC/Startup_INT.upk")));
			Assert.False(File.Exists(Path.Combine(RootFolder, "Devkits/Devkit1/OtherGame/Config/Other.ini")));
			Assert.Contains("Error: Failed to find target 'Missing'", Output);
			// The TOC file is the last one copied.
			Assert.EndsWith("PCTOC.txt", Output.Last(Line => Line.StartsWith("Copying")));
		}

		[Fact]
		public void TargetSync_HandsTheTOCListToTheZipAndIsoWriters()
		{
			TOCSettings BuildSettings = NewSettings();
			BuildSettings.Languages = new string[] { "INT", "FRA" };
			BuildSettings.ZipFiles.Add("Game.zip");
			BuildSettings.IsoFiles.Add("Game.iso");
			List<List<TOCInfo>> ZipTOCList = null;
			List<List<TOCInfo>> IsoTOCList = null;

			// The ISO writer returns true and the zip writer false, and the false alone makes
			// TargetSync return false.
			bool bResult = DLLInterface.GetPlatform(PlatformType.PC).TargetSync(BuildSettings, null,
				(TOCList, Settings) => { IsoTOCList = TOCList; return true; },
				(TOCList, Settings) => { ZipTOCList = TOCList; return false; });

			Assert.False(bResult);
			Assert.Same(ZipTOCList, IsoTOCList);
			// One list per language, in the order given; the FRA list holds its own PCTOC_FRA.txt.
			Assert.Equal(2, ZipTOCList.Count);
			Assert.Contains("..\\ExampleGame\\PCTOC_FRA.txt", SortedNames(ZipTOCList[1]));
		}

		[Fact]
		public void GenerateTOC_GroupPlatformsIncludeThenExclude()
		{
			TOCSettings BuildSettings = NewSettings();
			// "mobile!android" first includes IPhone and Android, then drops Android; so IPhone
			// lists the file, Android does not, and PC was never included.
			BuildSettings.GameOptions = new GameSettings { FileGroups = new FileGroup[] { Group("mobile!android", "OtherGame\\Config\\*.ini") } };
			string OtherIni = "..\\OtherGame\\Config\\Other.ini";

			Assert.Contains(OtherIni, SortedNames(DLLInterface.GetPlatform(PlatformType.IPhone).GenerateTOC(null, BuildSettings, "INT")));
			Assert.DoesNotContain(OtherIni, SortedNames(DLLInterface.GetPlatform(PlatformType.Android).GenerateTOC(null, BuildSettings, "INT")));
			Assert.DoesNotContain(OtherIni, SortedNames(DLLInterface.GetPlatform(PlatformType.PC).GenerateTOC(null, BuildSettings, "INT")));
		}

		[Fact]
		public void GenerateTOC_TagSetKeepsOnlyItsGroups()
		{
			// The tag set "ConfigOnly" keeps just the config groups; the TOC file's own entry is
			// still added.
			List<TOCInfo> TOC = DLLInterface.GetPlatform(PlatformType.PC).GenerateTOC("ConfigOnly", NewSettings(), "INT");

			Assert.Equal(new string[] {
				"..\\ExampleGame\\Config\\DefaultEngine.ini",
				"..\\ExampleGame\\Config\\PC\\PCEngine.ini",
				"..\\ExampleGame\\PCTOC.txt",
			}, SortedNames(TOC));
		}

		[Fact]
		public void GenerateTOC_FiltersOtherLanguagesAndOtherGames()
		{
			TOCSettings BuildSettings = NewSettings();
			// Without this directory filter the recursive "*.ini" from the root would also take
			// OtherGame's config.
			FileFilter NotGame = new FileFilter { Name = "%NOTGAME%", bIsForDirectory = true };
			BuildSettings.GameOptions = new GameSettings { FileGroups = new FileGroup[] { Group("all", "*.ini", NotGame) } };

			string[] Names = SortedNames(DLLInterface.GetPlatform(PlatformType.PC).GenerateTOC(null, BuildSettings, "FRA"));

			Assert.Contains("..\\ExampleGame\\CookedPC\\Startup_FRA.upk", Names);
			Assert.DoesNotContain("..\\ExampleGame\\CookedPC\\Startup_INT.upk", Names);
			// The "all" group picks up the PS3 folder's ini even for PC.
			Assert.Contains("..\\ExampleGame\\Config\\PS3\\PS3Engine.ini", Names);
			Assert.DoesNotContain("..\\OtherGame\\Config\\Other.ini", Names);
		}

		[Fact]
		public void GenerateTOC_MergesTheCRCOfUnchangedFilesFromTheOldTOC()
		{
			string TOCPath = Path.Combine(RootFolder, "ExampleGame", "PCTOC.txt");
			File.WriteAllLines(TOCPath, new string[] {
				"1000 4096 ..\\ExampleGame\\CookedPC\\Maps\\Map.upk feedface",
				"99 0 ..\\ExampleGame\\CookedPC\\Startup_INT.upk feedface",
			});
			// An hour ahead makes the old TOC newer than every file; the sizes then decide:
			// Map.upk still has 1000 bytes and keeps its old CRC, Startup_INT is 3 bytes, not 99,
			// and gets a new MD5.
			File.SetLastWriteTimeUtc(TOCPath, DateTime.UtcNow.AddHours(1));
			TOCSettings BuildSettings = NewSettings();
			BuildSettings.MergeExistingCRC = true;
			BuildSettings.ComputeCRC = true;

			List<TOCInfo> TOC = DLLInterface.GetPlatform(PlatformType.PC).GenerateTOC(null, BuildSettings, "INT");

			Assert.Equal("feedface", TOC.Single(TI => TI.FileName.EndsWith("Map.upk")).CRC);
			Assert.Equal(MD5Of("int"), TOC.Single(TI => TI.FileName.EndsWith("Startup_INT.upk")).CRC);
		}
	}
}
