/**
 * PlatformType.cs: The platforms that can be published to
 */
using System;

namespace ConsoleInterface
{
	[Flags]
	public enum PlatformType
	{
		PC = 1 << 0,
		Xbox360 = 1 << 1,
		PS3 = 1 << 2,
		IPhone = 1 << 3,
		Android = 1 << 4,

		Mobile = IPhone | Android,
		All = PC | Xbox360 | PS3 | IPhone | Android,
	}

	public static class PlatformUtils
	{
		/// <summary>
		/// Checks whether a name, such as a FileGroup's platform, names the platform or a group holding it.
		/// </summary>
		public static bool MatchesPlatform(PlatformType Type, string Name)
		{
			PlatformType NamedType;
			if (Enum.TryParse(Name, true, out NamedType))
			{
				// Case is ignored, and "mobile" parses to IPhone|Android, so it matches IPhone; an
				// unknown name gives false.
				return (NamedType & Type) == Type;
			}
			return false;
		}
	}
}
