/**
 * TOCSettings.cs: What to build a TOC for and where to publish it
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace ConsoleInterface
{
	/// <summary>
	/// Carries the options the publish routines read and routes all their output through WriteLine
	/// to the handler passed at construction.
	/// </summary>
	public class TOCSettings
	{
		public delegate void OutputHandlerDelegate(Color TextColor, string Line);

		private OutputHandlerDelegate mOutputHandler;

		public string GameName;
		/// <summary>
		/// Left empty, Path.Combine in TargetSync keeps each target file name as it is.
		/// </summary>
		public string TargetBaseDirectory = "";
		/// <summary>
		/// Each language yields its own TOC list; setting INT and FRA gives two lists.
		/// </summary>
		public string[] Languages = new string[] { "INT" };
		public string[] TextureExtensions;
		public GameSettings GameOptions;
		public Dictionary<string, string> GenericVars = new Dictionary<string, string>();
		public List<string> DestinationPaths = new List<string>();
		public List<string> TargetsToSync = new List<string>();
		public List<string> ZipFiles = new List<string>();
		public List<string> IsoFiles = new List<string>();
		public bool bCaseSensitiveFileSystem;
		public bool bInvertedCopy;
		public bool VerboseOutput;
		public bool NoSync;
		public bool Force;
		public bool VerifyCopy;
		public bool MergeExistingCRC;
		public bool ComputeCRC;
		public bool GenerateTOC;
		public int SleepDelay;

		public TOCSettings(OutputHandlerDelegate OutputHandler)
		{
			mOutputHandler = OutputHandler;
		}

		public void WriteLine(Color TextColor, string Format, params object[] Args)
		{
			// Format runs only with arguments, so a message without them may hold braces as they
			// stand; with arguments they must be escaped. Without a handler the line is dropped.
			string Line = (Args.Length > 0) ? String.Format(Format, Args) : Format;
			if (mOutputHandler != null)
			{
				mOutputHandler(TextColor, Line);
			}
		}
	}
}
