/**
 * Stand-in for a platform's console tools library, which reaches the console devkits.
 * Its devkits are the sub-folders of the folder named by the environment variable CONSOLE_DEVKITS;
 * a file copied to a devkit lands in that sub-folder.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ConsoleInterface
{
	public unsafe struct FConsoleSupport
	{
		/// <summary>
		/// Stands for the library's export: hands out a console support in unmanaged memory, released by Destroy().
		/// </summary>
		public static FConsoleSupport* GetConsoleSupport()
		{
			return (FConsoleSupport*)Marshal.AllocHGlobal(sizeof(FConsoleSupport));
		}

		private static string[] GetDevkitFolders()
		{
			string DevkitsFolder = Environment.GetEnvironmentVariable("CONSOLE_DEVKITS");
			if (String.IsNullOrEmpty(DevkitsFolder) || !Directory.Exists(DevkitsFolder))
			{
				return new string[0];
			}
			string[] Folders = Directory.GetDirectories(DevkitsFolder);
			Array.Sort(Folders, StringComparer.Ordinal);
			return Folders;
		}

		public int GetNumTargets()
		{
			return GetDevkitFolders().Length;
		}

		public string GetTargetName(int Target)
		{
			return Path.GetFileName(GetDevkitFolders()[Target]);
		}

		/// <summary>
		/// Copies a file to a path, '\'-separated, on the devkit.
		/// </summary>
		public bool CopyFileToTarget(int Target, string SourcePath, string TargetPath)
		{
			try
			{
				string DestPath = Path.Combine(GetDevkitFolders()[Target], TargetPath.Replace('\\', Path.DirectorySeparatorChar));
				Directory.CreateDirectory(Path.GetDirectoryName(DestPath));
				File.Copy(SourcePath, DestPath, true);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public void Destroy()
		{
			fixed (FConsoleSupport* Self = &this)
			{
				Marshal.FreeHGlobal((IntPtr)Self);
			}
		}
	}
}
