/**
 * Stand-in for the engine's RPCUtility library: the client of the remote tool that runs commands on a Mac.
 * A command goes out as three strings (working directory, command, arguments); the answer is its exit code
 * (Int64) and its output (string), as BinaryWriter writes them.
 */
using System.Collections;
using System.IO;
using System.Net.Sockets;

namespace RPCUtility
{
	public static class CommandHelper
	{
		public const int RemoteToolPort = 8199;

		public static Socket ConnectToUnrealRemoteTool(string MachineName)
		{
			Socket RemoteToolSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			RemoteToolSocket.Connect(MachineName, RemoteToolPort);
			return RemoteToolSocket;
		}

		/// <summary>
		/// Runs a command on the remote machine; RemoteOutputPath is not used by this stand-in.
		/// </summary>
		/// <returns>"ExitCode" (Int64) and "CommandOutput" (string)</returns>
		public static Hashtable RPCCommand(Socket RemoteToolSocket, string WorkingDirectory, string CommandName, string CommandArgs, string RemoteOutputPath)
		{
			NetworkStream Stream = new NetworkStream(RemoteToolSocket, false);
			BinaryWriter Writer = new BinaryWriter(Stream);
			Writer.Write(WorkingDirectory);
			Writer.Write(CommandName);
			Writer.Write(CommandArgs);
			Writer.Flush();

			BinaryReader Reader = new BinaryReader(Stream);
			Hashtable Result = new Hashtable();
			Result["ExitCode"] = Reader.ReadInt64();
			Result["CommandOutput"] = Reader.ReadString();
			return Result;
		}
	}
}
