// The host stand-in (not the project's code): the program's start. It boots the app as Android
// would (HostSession) and reads the user's commands, one a line, from the standard input.
using System;
using System.IO;

namespace StandIn.Host
{
	static class Program
	{
		static int Main(string[] args)
		{
			string devices = null, data = null;
			for (var i = 0; i < args.Length; i++)
			{
				if (args[i] == "--devices" && i + 1 < args.Length) devices = args[++i];
				else if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
				else
				{
					Console.WriteLine("usage: Host [--devices DIR] [--data DIR (default " + HostSession.DefaultDataDir + ")]");
					Console.WriteLine(HostSession.Commands);
					return args[i] == "--help" || args[i] == "-h" ? 0 : 2;
				}
			}

			HostSession session;
			try { session = HostSession.Start(devices, data); }
			catch (Exception ex) when (ex is DirectoryNotFoundException || ex is IOException)
			{
				Console.Error.WriteLine(ex.Message);
				return 1;
			}
			Console.WriteLine("NeoBeat on a stand-in phone; data in " + session.DataDir + ", cloud at " + session.Cloud.UploadAddress + ". Type help for the commands.");
			Console.Write(session.Screen());
			while (true)
			{
				if (!Console.IsInputRedirected) Console.Write("> ");
				var line = Console.ReadLine();
				if (line == null) line = "quit";
				if (Console.IsInputRedirected && line.Trim() != "") Console.WriteLine("> " + line);
				var output = session.Do(line);
				var verb = line.Trim().Split(' ')[0].ToLowerInvariant();
				if (verb == "quit" || verb == "exit") return 0;
				Console.Write(output);
			}
		}
	}
}
