/**
 * Stand-in for the Mac's remote tool: listens on 127.0.0.1:8199 and runs each command it is sent in the
 * given working directory, looking for the command beside this program (the atos stand-in) before PATH.
 * It answers the command's exit code and output in the wire format of stubs/RPCUtility.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace UnrealRemoteTool
{
	public static class Program
	{
		public static int Main(string[] Args)
		{
			TcpListener Listener = new TcpListener(IPAddress.Loopback, 8199);
			Listener.Start();
			Console.WriteLine("Remote tool listening on 127.0.0.1:8199");
			while (true)
			{
				TcpClient Client = Listener.AcceptTcpClient();
				new Thread(() => Serve(Client)) { IsBackground = true }.Start();
			}
		}

		private static void Serve(TcpClient Client)
		{
			using (Client)
			{
				BinaryReader Reader = new BinaryReader(Client.GetStream());
				BinaryWriter Writer = new BinaryWriter(Client.GetStream());
				try
				{
					while (true)
					{
						string WorkingDirectory = Reader.ReadString();
						string CommandName = Reader.ReadString();
						string CommandArgs = Reader.ReadString();

						string LocalCommand = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), CommandName);
						ProcessStartInfo StartInfo = new ProcessStartInfo(File.Exists(LocalCommand) ? LocalCommand : CommandName, CommandArgs);
						StartInfo.WorkingDirectory = WorkingDirectory;
						StartInfo.UseShellExecute = false;
						StartInfo.RedirectStandardOutput = true;

						long ExitCode;
						string Output;
						try
						{
							using (Process Command = Process.Start(StartInfo))
							{
								Output = Command.StandardOutput.ReadToEnd();
								Command.WaitForExit();
								ExitCode = Command.ExitCode;
							}
						}
						catch (Exception Ex)
						{
							Output = Ex.Message;
							ExitCode = -1;
						}
						Console.WriteLine("{0} {1} -> {2}", CommandName, CommandArgs, ExitCode);
						Writer.Write(ExitCode);
						Writer.Write(Output);
						Writer.Flush();
					}
				}
				catch (EndOfStreamException)
				{
				}
				catch (IOException)
				{
				}
			}
		}
	}
}
