/**
 * Stand-in for the engine's UnrealControls library: only the GameLocator that ConsoleInterface calls.
 */
using System.Collections.Generic;
using System.IO;

namespace UnrealControls
{
	public static class GameLocator
	{
		/// <summary>
		/// Finds the games in the root folder (the one above the current folder): each folder "<Name>Game" is returned as "<Name>".
		/// </summary>
		public static List<string> LocateGames()
		{
			List<string> Games = new List<string>();
			foreach (DirectoryInfo GameFolder in new DirectoryInfo(Path.GetFullPath("..")).GetDirectories("*Game"))
			{
				Games.Add(GameFolder.Name.Substring(0, GameFolder.Name.Length - "Game".Length));
			}
			return Games;
		}
	}
}
