using System.Collections;
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace IPhoneTools
{
	/**
	 * Used to convert stringed addresses in a crash callstack to human-readable functions
	 */
	public class FIPhoneManagedSymbolParser : System.IDisposable
	{
		private string ExecutablePath;
		private string MacName;
		private string DecoratedGameNameString;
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
			string[] SeparatedCallstack = new string[OutFileName.Length];

			string TempJaggedCallstack = JaggedCallstack;
			for (int Index = 0; Index < SeparatedCallstack.Length; Index++)
			{
				int p = TempJaggedCallstack.IndexOf("\n");
				SeparatedCallstack[Index] = TempJaggedCallstack.Substring(0, p);
				TempJaggedCallstack = TempJaggedCallstack.Substring(p + 1);
			}

			int ArrayIndexThisLevel = 0;
			foreach (string EachCallStackLine in SeparatedCallstack)
			{
				string EachCallStackLineTemp = EachCallStackLine;
				bool bIsEvaluatedLine = EachCallStackLineTemp.LastIndexOf(")") == (EachCallStackLineTemp.Length - 1) && EachCallStackLineTemp.IndexOf(" (in") > 0 && EachCallStackLineTemp.LastIndexOf(":") > EachCallStackLineTemp.LastIndexOf("(");
								
				if (bIsEvaluatedLine)
				{
					int locationOfRPAREN = EachCallStackLineTemp.LastIndexOf(")");
					int locationOfINKeyword = EachCallStackLineTemp.IndexOf(" (in");

					OutFunction[ArrayIndexThisLevel] = EachCallStackLineTemp.Substring(0, locationOfINKeyword);
					int lastLeftParen = EachCallStackLineTemp.LastIndexOf("(");
					int lastSemicolon = EachCallStackLineTemp.LastIndexOf(":");

					OutFileName[ArrayIndexThisLevel] = EachCallStackLineTemp.Substring(lastLeftParen + 1, lastSemicolon - lastLeftParen - 1);
					int secondSubString = lastSemicolon + 1;
					int thirdSubString = EachCallStackLineTemp.LastIndexOf(")");

					OutLineNumber[ArrayIndexThisLevel] = Convert.ToInt32(EachCallStackLineTemp.Substring(secondSubString, thirdSubString - secondSubString));
				}
				else
				{
					OutFileName[ArrayIndexThisLevel] = "???";
					OutFunction[ArrayIndexThisLevel] = EachCallStackLineTemp;
					OutLineNumber[ArrayIndexThisLevel] = 0;
					if (EachCallStackLineTemp.IndexOf(" (in") > 0 && EachCallStackLineTemp.LastIndexOf(")") != (EachCallStackLineTemp.Length - 1))
					{
						int INKeywordIndex = EachCallStackLineTemp.IndexOf(" (in");
						OutFunction[ArrayIndexThisLevel] = EachCallStackLineTemp.Substring(0, INKeywordIndex);
						int lastSpaceIndex = EachCallStackLineTemp.LastIndexOf(" ");
						OutLineNumber[ArrayIndexThisLevel] = Convert.ToInt32(EachCallStackLineTemp.Substring(lastSpaceIndex));
					}
				}
				ArrayIndexThisLevel++;
			}
		}

		public FIPhoneManagedSymbolParser()
		{
			string MacNameString = Environment.GetEnvironmentVariable("ue3.iPhone_SigningServerName");
			MacName = MacNameString;
			RPCSocket = (Socket)RPCUtility.CommandHelper.ConnectToUnrealRemoteTool(MacNameString);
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
		[return: MarshalAs(UnmanagedType.U1)]
		public bool LoadSymbols(string ExePath)
		{
			ExecutablePath = ExePath;
			DecoratedGameNameString = System.IO.Path.GetFileNameWithoutExtension(ExePath);
			MacWorkingDirectory = ExePath.Substring(0, ExePath.LastIndexOf('/') + 1);

			string DWARFPath = MacWorkingDirectory + DecoratedGameNameString + ".app.dSYM" + "/Contents/Resources/DWARF/" + DecoratedGameNameString;
			var CallOutputHashtable = new Hashtable((IDictionary)RPCUtility.CommandHelper.RPCCommand(RPCSocket, "/", "test", "-f " + DWARFPath, null));
			return (long)CallOutputHashtable[("ExitCode")] == 0;
		}

		public void UnloadSymbols() { }
		
		[return: MarshalAs(UnmanagedType.U1)]
		public bool ResolveAddressToSymboInfo(UInt64 Address, ref string OutFileName, ref string OutFunction, ref int OutLineNumber)
		{
			return false;
		}
		[return: MarshalAs(UnmanagedType.U1)]
		public bool ResolveAddressBatchesToSymbolInfo(UInt64[] Address, ref string[] OutFileName, ref string[] OutFunction, ref int[] OutLineNumber)
		{
			string atosArguments = null;

			for (int i = 0; i < Address.Length; ++i)
			{
				atosArguments += " 0x" + ((long)Address[i]).ToString("X16");
			}

			string DecoratedGameName = DecoratedGameNameString;
			string CommandToExecute = "-o " + MacWorkingDirectory + DecoratedGameName + ".app.dSYM" + "/Contents/Resources/DWARF/"
					+ DecoratedGameName
					+ " -arch armv7" + atosArguments;
				
			var CallOutputHashtable = new Hashtable((IDictionary)RPCUtility.CommandHelper.RPCCommand(RPCSocket, "/", "atos", CommandToExecute, null));
			if ((long)CallOutputHashtable[("ExitCode")] == 0)
			{
				ParseCallStack((string)CallOutputHashtable[("CommandOutput")], ref OutFileName, ref OutFunction, ref OutLineNumber);
				return true;
			}
			return false;
		}

		[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool isDisposing)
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
