// Stand-in helper: where the IIS, WMI and Task Scheduler stand-ins keep this machine's state.
// The folder is named by the SERVERMANAGER_STATE environment variable; another server's state
// lies in a subfolder under that server's name.
using System;
using System.IO;

namespace ServerManager.Stubs
{
	public static class StandInState
	{
		public const string Variable = "SERVERMANAGER_STATE";

		public static string File(string server, string fileName)
		{
			string root = Environment.GetEnvironmentVariable(Variable);
			if (string.IsNullOrEmpty(root))
				throw new InvalidOperationException(Variable + " is not set: it names the stand-ins' state folder");
			string folder = string.IsNullOrEmpty(server) || string.Equals(server, "local", StringComparison.OrdinalIgnoreCase) ? root : Path.Combine(root, server);
			Directory.CreateDirectory(folder);
			return Path.Combine(folder, fileName);
		}
	}
}
