// Stand-in for System.Management (WMI): Mono's System.Management throws NotImplementedException
// for every call. Win32_Service rows (Name, PathName, ProcessId, StartName, State, Status) live in
// services.xml under the state folder of ServerManager.Stubs.StandInState (a remote scope
// \\server\root\cimv2: that server's subfolder), as <service Name="..." PathName="..." .../>.
// Win32_Process lists the running services' executables; Win32_Process.Create runs a command line
// through this machine's shell and waits for it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ServerManager.Stubs;

namespace System.Management
{
	public class InvokeMethodOptions { }

	public class ManagementScope
	{
		public ManagementScope(string path)
		{
			Match m = Regex.Match(path ?? string.Empty, @"^\\\\([^\\]+)\\");
			Server = m.Success && m.Groups[1].Value != "." ? m.Groups[1].Value : null;
		}

		internal string Server { get; private set; }
	}

	public class SelectQuery
	{
		public SelectQuery(string queryString)
		{
			// Only the class and an optional where name='...' are read; any other condition is
			// ignored here instead of filtering rows as WMI would.
			Match m = Regex.Match(queryString, @"from\s+(\w+)(?:\s+where\s+name\s*=\s*'((?:[^'\\]|\\.)*)')?", RegexOptions.IgnoreCase);
			ClassName = m.Groups[1].Value;
			Name = m.Groups[2].Success ? Regex.Unescape(m.Groups[2].Value) : null;
		}

		internal string ClassName { get; private set; }

		internal string Name { get; private set; }
	}

	public class ManagementBaseObject
	{
		internal string Server;
		internal string ClassName;
		internal string Name;

		internal XDocument Load(out string file)
		{
			file = StandInState.File(Server, "services.xml");
			return File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("services"));
		}

		/// <summary>The service row; for a Win32_Process, the running service whose executable has that file name.</summary>
		internal XElement Row(XDocument doc)
		{
			if (ClassName.Equals("Win32_Process", StringComparison.OrdinalIgnoreCase))
				return doc.Root.Elements("service").FirstOrDefault(s => (string)s.Attribute("State") == "Running" && string.Equals(ExecutableName(s), Name, StringComparison.OrdinalIgnoreCase));
			return doc.Root.Elements("service").FirstOrDefault(s => string.Equals((string)s.Attribute("Name"), Name, StringComparison.OrdinalIgnoreCase));
		}

		internal static string ExecutableName(XElement service)
		{
			string path = (string)service.Attribute("PathName") ?? string.Empty;
			path = path.IndexOf('"') > -1 ? path.Split('"')[1] : path.Split(' ')[0];
			return path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
		}

		public object this[string propertyName]
		{
			get
			{
				string file;
				XElement row = Row(Load(out file));
				if (row == null)
					throw new InvalidOperationException("Not found");
				bool running = (string)row.Attribute("State") == "Running";
				switch (propertyName)
				{
					case "Started": return running;
					case "ProcessId": return running ? (uint)(int)row.Attribute("ProcessId") : 0u;
					case "Name": return ClassName == "Win32_Process" ? ExecutableName(row) : (string)row.Attribute("Name");
					// An unknown property gives the attribute's text or an empty string, where WMI
					// throws a ManagementException for a property the class lacks.
					default: return (string)row.Attribute(propertyName) ?? string.Empty;
				}
			}
		}
	}

	public class ManagementObject : ManagementBaseObject
	{
		internal ManagementObject() { }

		/// <summary>A path such as Win32_Service.Name='svc'.</summary>
		public ManagementObject(string path)
		{
			Match m = Regex.Match(path, @"^(\w+)\.Name='((?:[^'\\]|\\.)*)'$", RegexOptions.IgnoreCase);
			ClassName = m.Groups[1].Value;
			Name = Regex.Unescape(m.Groups[2].Value);
		}

		public void Get()
		{
			string file;
			if (Row(Load(out file)) == null)
				throw new InvalidOperationException("Not found");
		}

		public object InvokeMethod(string methodName, object[] args)
		{
			string file;
			XDocument doc = Load(out file);
			XElement row = Row(doc);
			if (row == null)
				throw new InvalidOperationException("Not found");
			switch (methodName)
			{
				case "StartService":
					row.SetAttributeValue("State", "Running");
					row.SetAttributeValue("ProcessId", doc.Root.Elements("service").Select(s => (int?)s.Attribute("ProcessId") ?? 0).Max() + 1);
					break;
				case "StopService":
				case "Terminate":
					row.SetAttributeValue("State", "Stopped");
					row.SetAttributeValue("ProcessId", 0);
					break;
				default:
					throw new NotSupportedException(methodName);
			}
			doc.Save(file);
			// Every call returns 0. WMI's StartService, for example, returns 10 for a service that
			// already runs, whereas here that service simply gets a new ProcessId.
			return 0u;
		}

		public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
		{
			InvokeMethod(methodName, (object[])null);
			return null;
		}
	}

	/// <summary>Only Win32_Process and its Create method: the command line runs here, through the shell.</summary>
	public class ManagementClass : ManagementObject
	{
		/// <summary>A path such as \\server\root\cimv2:Win32_Process.</summary>
		public ManagementClass(string path)
		{
			ClassName = path.Substring(path.LastIndexOf(':') + 1);
		}

		public new object InvokeMethod(string methodName, object[] args)
		{
			// The server in the path is ignored, so the command runs on this machine; the call
			// waits for it and returns its exit code. WMI's Create returns once the process
			// starts, with its own status code.
			if (methodName != "Create" || ClassName != "Win32_Process")
				throw new NotSupportedException(methodName);
			string command = (string)args[0];
			ProcessStartInfo start;
			if (Path.DirectorySeparatorChar == '/')
			{
				command = command.Replace('\\', '/');
				// A batch file runs as cmd.exe would run it: here, through sh.
				if (Regex.IsMatch(command, @"^\S+\.(bat|cmd)(\s|$)", RegexOptions.IgnoreCase))
					command = "sh " + command;
				start = new ProcessStartInfo("/bin/sh", "-c \"" + command.Replace("\"", "\\\"") + "\"");
			}
			else
				start = new ProcessStartInfo("cmd.exe", "/c " + command);
			start.UseShellExecute = false;
			using (Process process = Process.Start(start))
			{
				process.WaitForExit();
				return (uint)process.ExitCode;
			}
		}
	}

	public class ManagementObjectCollection : IEnumerable
	{
		readonly List<ManagementObject> items;

		internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }

		public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
	}

	public class ManagementObjectSearcher : IDisposable
	{
		readonly ManagementScope scope;
		readonly SelectQuery query;

		public ManagementObjectSearcher(SelectQuery query) : this(new ManagementScope(@"root\cimv2"), query) { }

		public ManagementObjectSearcher(ManagementScope scope, SelectQuery query)
		{
			this.scope = scope;
			this.query = query;
		}

		/// <summary>Every row of the class, or those with the queried name.</summary>
		public ManagementObjectCollection Get()
		{
			var probe = new ManagementObject { Server = scope.Server, ClassName = query.ClassName };
			string file;
			XDocument doc = probe.Load(out file);
			bool process = query.ClassName.Equals("Win32_Process", StringComparison.OrdinalIgnoreCase);
			var names = doc.Root.Elements("service")
				.Where(s => !process || (string)s.Attribute("State") == "Running")
				.Select(s => process ? ManagementBaseObject.ExecutableName(s) : (string)s.Attribute("Name"))
				.Where(n => query.Name == null || string.Equals(n, query.Name, StringComparison.OrdinalIgnoreCase));
			return new ManagementObjectCollection(names.Select(n => new ManagementObject { Server = scope.Server, ClassName = query.ClassName, Name = n }).ToList());
		}

		public void Dispose() { }
	}
}
