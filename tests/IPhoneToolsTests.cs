using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using IPhoneTools;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Runs the parser against the remote tool stand-in on 127.0.0.1, whose atos reads a binary built here with gcc.
	/// </summary>
	public class IPhoneToolsTests
	{
		static IPhoneToolsTests()
		{
			// Names the local machine as the server for the parser to reach.
			Environment.SetEnvironmentVariable("ue3.iPhone_SigningServerName", "127.0.0.1");
			new Thread(() =>
			{
				try
				{
					// Main loops forever, so this thread never ends; when the port is taken the
					// exception is swallowed and the running listener is used.
					UnrealRemoteTool.Program.Main(new string[0]);
				}
				catch (SocketException)
				{
					// a remote tool is already listening
				}
			}) { IsBackground = true }.Start();

			// Up to 50 tries 100 ms apart, about five seconds; if none connects the constructor
			// returns anyway and the tests fail at connection.
			for (int Try = 0; Try < 50; Try++)
			{
				try
				{
					new TcpClient("127.0.0.1", 8199).Close();
					return;
				}
				catch (SocketException)
				{
					Thread.Sleep(100);
				}
			}
		}

		private static string Run(string FileName, string Arguments)
		{
			ProcessStartInfo StartInfo = new ProcessStartInfo(FileName, Arguments) { UseShellExecute = false, RedirectStandardOutput = true };
			using (Process Command = Process.Start(StartInfo))
			{
				string Output = Command.StandardOutput.ReadToEnd();
				Command.WaitForExit();
				// A failing gcc or nm stops the test here rather than at a later assert.
				Assert.Equal(0, Command.ExitCode);
				return Output;
			}
		}

		[Fact]
		public void ResolveAddressBatches_SymbolicatesThroughTheMacsAtos()
		{
			string BuildFolder = Path.Combine(Path.GetTempPath(), "IPhoneToolsTests-" + Guid.NewGuid().ToString("N"));
			string DWARFFolder = Path.Combine(BuildFolder, "Game.app.dSYM/Contents/Resources/DWARF");
			Directory.CreateDirectory(DWARFFolder);
			File.WriteAllText(Path.Combine(BuildFolder, "Game.c"), "int Alpha(int X)\n{\n\treturn X * 2;\n}\n\nint Beta(int X)\n{\n\treturn Alpha(X) + 1;\n}\n\nint main(void)\n{\n\treturn Beta(3);\n}\n");
			string DWARFFile = Path.Combine(DWARFFolder, "Game");
			// Debug info with no optimisation keeps Alpha and Beta as separate functions with line
			// data.
			Run("gcc", "-g -O0 -o " + DWARFFile + " " + Path.Combine(BuildFolder, "Game.c"));
			string[] Symbols = Run("nm", DWARFFile).Split('\n');
			// Lines of nm read "address T name"; the first field is parsed as hex.
			Func<string, UInt64> AddressOf = Name => Convert.ToUInt64(Symbols.First(Line => Line.EndsWith(" T " + Name)).Split(' ')[0], 16);

			using (FIPhoneManagedSymbolParser Parser = new FIPhoneManagedSymbolParser())
			{
				// Only Game.ipa has a matching Game.app.dSYM folder beside it.
				Assert.False(Parser.LoadSymbols(BuildFolder + "/Missing.ipa"));
				Assert.True(Parser.LoadSymbols(BuildFolder + "/Game.ipa"));

				string[] FileNames = new string[3];
				string[] Functions = new string[3];
				int[] LineNumbers = new int[3];
				Assert.True(Parser.ResolveAddressBatchesToSymbolInfo(new UInt64[] { AddressOf("Alpha"), AddressOf("Beta"), 0x10 }, ref FileNames, ref Functions, ref LineNumbers));

				Assert.Equal(new string[] { "Game.c", "Game.c", "???" }, FileNames);
				Assert.Equal(new string[] { "Alpha", "Beta" }, Functions.Take(2));
				Assert.Equal(new int[] { 2, 7, 0 }, LineNumbers);
			}
			Directory.Delete(BuildFolder, true);
		}

		[Fact]
		public void ParseCallStack_ReadsAtosLineForms()
		{
			string[] FileNames = new string[3];
			string[] Functions = new string[3];
			int[] LineNumbers = new int[3];
			// Three atos forms: with a file and line, with a "+ offset", and a bare address.
			string Callstack = "UEngine::Tick(float) (in UDKGame) (UnEngine.cpp:1234)\nappMain (in UDKGame) + 56\n0x0000000000001234\n";

			new FIPhoneManagedSymbolParser().ParseCallStack(Callstack, ref FileNames, ref Functions, ref LineNumbers);

			Assert.Equal(new string[] { "UnEngine.cpp", "???", "???" }, FileNames);
			Assert.Equal(new string[] { "UEngine::Tick(float)", "appMain", "0x0000000000001234" }, Functions);
			Assert.Equal(new int[] { 1234, 56, 0 }, LineNumbers);
		}
	}
}
