using System.Collections;
using System;
using System.Net.Sockets;

namespace IPhoneTools
{
	/**
	 * Used to convert stringed addresses in a crash callstack to human-readable functions
	 */
	public class FIPhoneManagedSymbolParser : IDisposable
	{
		private string ExecutablePath;
		private string MacName;
		private string DecoratedGameName;
		private string MacWorkingDirectory;

		private Socket RPCSocket;

		private void Init()
        {
        }

		/**
		 * Parses the given string-format stack trace into separate filename/function/linenumber arrays.
		 *
		 * @param JaggedCallstack	The input callstack, separated with newline characters
		 *
		 * @param OutFileName	An array of type String to populate with the filenames of each callstack call.
		 *                      Note that the number of elements in this array must be the same as OutFunction and OutLineNumber,
		 *                      else an exception will be thrown.
		 * @param OutFunction	An array of type String to populate with the function names of each callstack call.
		 *                      Note that the number of elements in this array must be the same as OutFileName and OutLineNumber,
		 *                      else an exception will be thrown.
		 * @param OutLineNumber An array of type int to populate with the line number of each callstack call.
		 *                      Note that the number of elements in this array must be the same as OutFileName and OutFunction,
		 *                      else an exception will be thrown.
		 */
		public void ParseCallStack(string JaggedCallstack, ref string[] OutFileName, ref string[] OutFunction, ref int[] OutLineNumber)
		{
			// One line is read per slot of OutFileName; each must be followed by '\n', or IndexOf
			// gives -1 and Substring throws.
			string[] SeparatedCallstack = new string[OutFileName.Length];

			string TempJaggedCallstack = JaggedCallstack;
			for (int Index = 0; Index < SeparatedCallstack.Length; Index++)
			{
				int NewlineIndex = TempJaggedCallstack.IndexOf("\n");
				SeparatedCallstack[Index] = TempJaggedCallstack.Substring(0, NewlineIndex);
				TempJaggedCallstack = TempJaggedCallstack.Substring(NewlineIndex + 1);
			}

			int ArrayIndexThisLevel = 0;
			foreach (string EachCallStackLine in SeparatedCallstack)
			{
				bool bIsEvaluatedLine = EachCallStackLine.LastIndexOf(")") == (EachCallStackLine.Length - 1) && EachCallStackLine.IndexOf(" (in") > 0 && EachCallStackLine.LastIndexOf(":") > EachCallStackLine.LastIndexOf("(");
								
				if (bIsEvaluatedLine)
				{
					int locationOfINKeyword = EachCallStackLine.IndexOf(" (in");

					OutFunction[ArrayIndexThisLevel] = EachCallStackLine.Substring(0, locationOfINKeyword);
					int lastLeftParen = EachCallStackLine.LastIndexOf("(");
					int lastColon = EachCallStackLine.LastIndexOf(":");

					OutFileName[ArrayIndexThisLevel] = EachCallStackLine.Substring(lastLeftParen + 1, lastColon - lastLeftParen - 1);
					int lineNumberStart = lastColon + 1;
					int lineNumberEnd = EachCallStackLine.LastIndexOf(")");

					OutLineNumber[ArrayIndexThisLevel] = Convert.ToInt32(EachCallStackLine.Substring(lineNumberStart, lineNumberEnd - lineNumberStart));
				}
				else
				{
					OutFileName[ArrayIndexThisLevel] = "???";
					OutFunction[ArrayIndexThisLevel] = EachCallStackLine;
					OutLineNumber[ArrayIndexThisLevel] = 0;
					// The form "Foo (in Bar) + 12" gives "Foo" and 12; Convert.ToInt32 allows the
					// space left before the number.
					if (EachCallStackLine.IndexOf(" (in") > 0 && EachCallStackLine.LastIndexOf(")") != (EachCallStackLine.Length - 1))
					{
						int INKeywordIndex = EachCallStackLine.IndexOf(" (in");
						OutFunction[ArrayIndexThisLevel] = EachCallStackLine.Substring(0, INKeywordIndex);
						int lastSpaceIndex = EachCallStackLine.LastIndexOf(" ");
						OutLineNumber[ArrayIndexThisLevel] = Convert.ToInt32(EachCallStackLine.Substring(lastSpaceIndex));
					}
				}
				ArrayIndexThisLevel++;
			}
		}

		public FIPhoneManagedSymbolParser()
		{
			MacName = Environment.GetEnvironmentVariable("ue3.iPhone_SigningServerName");
			RPCSocket = RPCUtility.CommandHelper.ConnectToUnrealRemoteTool(MacName);
		}

		private void UnloadSymbolTable()
        {
			GC.SuppressFinalize(this);
        }

		/**
		 * Records the game's build on the Mac and checks that its symbols are there.
		 *
		 * @param ExePath	The game's build on the Mac, e.g. /Builds/UDKGame-IPhone-Release.ipa
		 *
		 * @return	True when the Mac holds <folder>/<name>.app.dSYM/Contents/Resources/DWARF/<name>
		 */
		public bool LoadSymbols(string ExePath)
		{
			ExecutablePath = ExePath;
			DecoratedGameName = System.IO.Path.GetFileNameWithoutExtension(ExePath);
			// Keeps the trailing '/': "/Builds/UDKGame-IPhone-Release.ipa" gives "/Builds/" and
			// name "UDKGame-IPhone-Release"; a path with no '/' gives "" as the folder.
			MacWorkingDirectory = ExePath.Substring(0, ExePath.LastIndexOf('/') + 1);

			string DWARFPath = MacWorkingDirectory + DecoratedGameName + ".app.dSYM" + "/Contents/Resources/DWARF/" + DecoratedGameName;
			// Exits 0 only when the DWARF file exists as a regular file.
			Hashtable CallOutputHashtable = RPCUtility.CommandHelper.RPCCommand(RPCSocket, "/", "test", "-f " + DWARFPath, null);
			// The unbox needs an Int64 under ExitCode, or the cast throws.
			return (long)CallOutputHashtable["ExitCode"] == 0;
		}

		public void UnloadSymbols() { }
		
		public bool ResolveAddressToSymboInfo(UInt64 Address, ref string OutFileName, ref string OutFunction, ref int OutLineNumber)
		{
			return false;
		}
		public bool ResolveAddressBatchesToSymbolInfo(UInt64[] Address, ref string[] OutFileName, ref string[] OutFunction, ref int[] OutLineNumber)
		{
			// With no addresses this stays null and adds nothing to the command.
			string atosArguments = null;

			for (int i = 0; i < Address.Length; ++i)
			{
				// 0x1A2B is sent as " 0x0000000000001A2B".
				atosArguments += " 0x" + Address[i].ToString("X16");
			}

			// Relies on LoadSymbols having set the folder and name; this is the same DWARF file it
			// tested.
			string CommandToExecute = "-o " + MacWorkingDirectory + DecoratedGameName + ".app.dSYM" + "/Contents/Resources/DWARF/"
					+ DecoratedGameName
					+ " -arch armv7" + atosArguments;
				
			Hashtable CallOutputHashtable = RPCUtility.CommandHelper.RPCCommand(RPCSocket, "/", "atos", CommandToExecute, null);
			if ((long)CallOutputHashtable["ExitCode"] == 0)
			{
				// atos prints one line per address in order; the out arrays need no more slots
				// than Address.Length, or parsing runs out of lines.
				ParseCallStack((string)CallOutputHashtable["CommandOutput"], ref OutFileName, ref OutFunction, ref OutLineNumber);
				return true;
			}
			return false;
		}

		[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose(bool isDisposing)
		{
			if (isDisposing)
			{
				GC.SuppressFinalize(this);
			}
		}
		
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
