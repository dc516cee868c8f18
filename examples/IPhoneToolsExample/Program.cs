/**
 * Symbolicates crash addresses through the Mac named by ue3.iPhone_SigningServerName:
 * IPhoneToolsExample <ipa path on the Mac> <hex address>...
 */
using System;
using IPhoneTools;

namespace IPhoneToolsExample
{
	public static class Program
	{
		public static int Main(string[] Args)
		{
			// At least one address must follow the path; otherwise there is nothing to resolve.
			if (Args.Length < 2)
			{
				Console.WriteLine("Usage: IPhoneToolsExample <ipa path on the Mac> <hex address>...");
				return 2;
			}

			// The using block disposes the parser on each return inside it, including both early
			// failures.
			using (FIPhoneManagedSymbolParser Parser = new FIPhoneManagedSymbolParser())
			{
				if (!Parser.LoadSymbols(Args[0]))
				{
					Console.WriteLine("The symbols of {0} are not there", Args[0]);
					return 1;
				}

				// Every argument after the path is one address, so five arguments give four
				// addresses.
				int NumAddresses = Args.Length - 1;
				UInt64[] Addresses = new UInt64[NumAddresses];
				for (int Index = 0; Index < NumAddresses; Index++)
				{
					// Base 16 accepts an optional "0x" prefix, so "1A2B" and "0x1A2B" both give
					// 6699; text that is not hex throws a FormatException.
					Addresses[Index] = Convert.ToUInt64(Args[Index + 1], 16);
				}

				// The three output arrays run parallel to Addresses, so index i of each describes
				// Addresses[i], and the loop below reads them that way.
				string[] FileNames = new string[NumAddresses];
				string[] Functions = new string[NumAddresses];
				int[] LineNumbers = new int[NumAddresses];
				if (!Parser.ResolveAddressBatchesToSymbolInfo(Addresses, ref FileNames, ref Functions, ref LineNumbers))
				{
					Console.WriteLine("atos failed");
					return 1;
				}

				for (int Index = 0; Index < NumAddresses; Index++)
				{
					// The address is echoed as it was typed, not reformatted from the parsed
					// value.
					Console.WriteLine("{0}: {1} {2}:{3}", Args[Index + 1], Functions[Index], FileNames[Index], LineNumbers[Index]);
				}
			}
			return 0;
		}
	}
}
