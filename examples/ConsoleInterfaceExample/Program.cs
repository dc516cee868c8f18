/**
 * Publishes a game, run from the Binaries folder of a game tree:
 * ConsoleInterfaceExample <Game> <Platform> <DestinationFolder> [ConsoleTarget...]
 */
using System;
using System.Drawing;
using ConsoleInterface;

namespace ConsoleInterfaceExample
{
	public static class Program
	{
		public static int Main(string[] Args)
		{
			// Fewer than three arguments means there is no destination folder, so the usage text
			// is printed and the exit code is 2, which keeps it apart from the 1 returned for a
			// failed sync.
			if (Args.Length < 3)
			{
				Console.WriteLine("Usage: ConsoleInterfaceExample <Game> <Platform> <DestinationFolder> [ConsoleTarget...]");
				return 2;
			}

			// The platform name is matched ignoring case, and a name that is not in PlatformType
			// makes Enum.Parse throw an ArgumentException that nothing here catches.
			Platform CurPlatform = DLLInterface.GetPlatform((PlatformType)Enum.Parse(typeof(PlatformType), Args[1], true));
			Console.WriteLine("{0}: {1} target(s)", CurPlatform.Name, CurPlatform.EnumerateAvailableTargets());

			// OnOutput goes into the settings as the sink for colored text lines.
			TOCSettings BuildSettings = new TOCSettings(OnOutput);
			BuildSettings.GameName = Args[0];
			BuildSettings.ComputeCRC = true;
			BuildSettings.GenerateTOC = true;
			BuildSettings.DestinationPaths.Add(Args[2]);
			// Arguments from index 3 on are target names, so with exactly three arguments
			// TargetsToSync stays empty.
			for (int Index = 3; Index < Args.Length; Index++)
			{
				BuildSettings.TargetsToSync.Add(Args[Index]);
			}

			bool bSucceeded = CurPlatform.TargetSync(BuildSettings);
			Console.WriteLine(bSucceeded ? "Sync succeeded" : "Sync failed");
			return bSucceeded ? 0 : 1;
		}

		/// <summary>
		/// Known colors print by name, so Color.Red gives a line starting "[Red]".
		/// </summary>
		private static void OnOutput(Color TextColor, string Line)
		{
			Console.WriteLine("[{0}] {1}", TextColor.Name, Line);
		}
	}
}
