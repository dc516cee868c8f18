/**
 * DLLInterface.cs: Hands out the platforms, with the shared settings of CookerSync.xml
 */
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ConsoleInterface
{
	public static class DLLInterface
	{
		private static SharedSettings mSharedSettings;

		private static Dictionary<PlatformType, Platform> mPlatforms = new Dictionary<PlatformType, Platform>();

		/// <summary>
		/// Gets the platform of a type, the same one on each call.
		/// </summary>
		public static unsafe Platform GetPlatform(PlatformType Type)
		{
			// One lock guards both the lazy load of CookerSync.xml and the cache, so each type
			// gets a single Platform and all of them share one SharedSettings. A failed read
			// leaves mSharedSettings null, so the next call tries again.
			lock (mPlatforms)
			{
				if (mSharedSettings == null)
				{
					string SettingsPath = Path.Combine(Path.GetDirectoryName(typeof(DLLInterface).Assembly.Location), "CookerSync.xml");
					using (FileStream SettingsStream = File.OpenRead(SettingsPath))
					{
						mSharedSettings = (SharedSettings)new XmlSerializer(typeof(SharedSettings)).Deserialize(SettingsStream);
					}
				}

				Platform Ret;
				if (!mPlatforms.TryGetValue(Type, out Ret))
				{
					// If the constructor throws, nothing is cached and a later call tries again.
					Ret = new Platform(Type, FConsoleSupport.GetConsoleSupport(), mSharedSettings);
					mPlatforms.Add(Type, Ret);
				}
				return Ret;
			}
		}
	}
}
