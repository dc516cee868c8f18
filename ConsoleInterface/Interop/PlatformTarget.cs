/**
 * PlatformTarget.cs: One devkit of a platform
 */
namespace ConsoleInterface
{
	public class PlatformTarget
	{
		private Platform mPlatform;
		private int mHandle;
		private string mName;

		/// <summary>
		/// Gets the name of the devkit
		/// </summary>
		public string Name
		{
			get { return mName; }
		}

		/// <summary>
		/// Only the platform builds targets; Handle is how its console support picks this devkit.
		/// </summary>
		internal PlatformTarget(Platform Owner, int Handle, string Name)
		{
			mPlatform = Owner;
			mHandle = Handle;
			mName = Name;
		}

		/// <summary>
		/// Copies a file to a path on the devkit.
		/// </summary>
		internal unsafe bool CopyFile(string SourcePath, string TargetPath)
		{
			return mPlatform.ConsoleSupport->CopyFileToTarget(mHandle, SourcePath, TargetPath);
		}
	}
}
