/*
 * Describes a Windows service found through WMI on this or a remote host and runs service
 * operations there. The constructor queries the service and derives its executable path with
 * NormalizePath. It reads the file version from that folder and asks the update service for the
 * newest published version to choose Img_update. The static methods look each service up again
 * through GetWMI on every call. StartStopService only sends the request, and CheckStarted can
 * follow it to wait until the service no longer reports Started.
 */
using System;
using System.Management;
using System.IO;
using System.Configuration;
using Allabex.WCF.Common;
using Allabex.WCF.UpdateService.Client;
using Upd;
using System.Threading;
using System.Diagnostics;


namespace ServerManager
{
	public class WinService
	{
		public String Name { get; set; }
		public String AppName { get; set; }
		public String Type { get; set; }
		public String CategoryName { get; set; }
		public String RunAS { get; set; }
		public String State { get; set; }
		public String Status { get; set; }
		public String PhisPath { get; set; }
		public String PhisPathReal { get; set; }
		public String PathToCreate { get; set; }
		public String Version { get; set; }
		public String CurrVersion { get; set; }
		public String UrlUpd { get; set; }
		public String SvcID { get; set; }
		public String FolderUnziped { get; set; }
		public String Img_update { get; set; }
		private string dllPath { get; set; }
		private ApplicationInfo App { get; set; }


		/// <summary>
		/// Cache behind categoryInfo: the first read looks CategoryName up in the application
		/// settings, stores the result, and throws if no category has that name.
		/// </summary>
		private CategoryInfo m_categoryInfo { get; set; }
		//Категория
		private CategoryInfo categoryInfo
		{
			get {
				if (Utils.IsStringEmpty(m_categoryInfo)) {
					//Поиск категории по имени
					CategoryInfo _category = AppSettingsInfo.GetAppSettingsInfo().CategoriesInfos.ByName(this.CategoryName);
					if (_category == null) {
						throw new System.Exception(String.Format("Не найдена категория [{0}] в version.xml", this.CategoryName));

					}
					m_categoryInfo = _category;

				}
				return m_categoryInfo;

			}
		}

		public WinService()
		{
		}

		public WinService(ApplicationInfo app, string svcName, string srvName)
		{
			// When a remote lookup finds no service, GetWMI returns null and every property stays
			// unset; on the local host the lookup fails inside GetWMI instead.
			ManagementObject service = GetWMI(svcName, srvName);
			if (service != null) {
				this.App = app;
				string pathname = NormalizePath(service["PathName"].ToString());
				this.PhisPath = Path.GetDirectoryName(pathname);
				this.dllPath = Path.GetFullPath(pathname);
				this.PhisPathReal = Utils.RealFolder(this.PhisPath, srvName);
				this.CategoryName = "WinService";
				this.Type = app.name;
				this.UrlUpd = app.urlupd;
				this.AppName = app.update;

				this.SvcID = service["ProcessId"].ToString();
				this.Name = service["Name"].ToString();
				this.RunAS = service["StartName"].ToString();
				this.State = service["State"].ToString();
				this.Status = service["Status"].ToString();
				// Version is the installed file's version; CurrVersion is the last version
				// published on the update server, or "-" when none is listed.
				this.Version = this.GetAppVersion();
				this.CurrVersion = this.GetAppCurrVersion();

				if (this.Version == this.CurrVersion || this.CurrVersion == "-" || Utils.IsStringEmpty(this.CurrVersion)) {
					this.Img_update = "galka.png";
				}
				else {
					try {
						System.Version v1 = new System.Version(this.Version);
						try {
							System.Version v2 = new System.Version(this.CurrVersion);

							if (v1 >= v2)
								this.Img_update = "galka.png";
							else
								this.Img_update = "down.png";
						}
						catch {
							this.Img_update = "galka.png";
						}
					}
					catch {
						this.Img_update = "down.png";
					}
				}
			}
		}

		private static string EscapeWql(string value)
		{
			if (value == null)
				return value;
			// Backslashes are doubled before quotes are escaped, so the backslash added for a
			// quote is not doubled again; a'b becomes a\'b.
			return value.Replace("\\", "\\\\").Replace("'", "\\'");
		}

		private static ManagementObject GetWMI(string svcName, string srvName)
		{
			// An empty host name or "local" means this machine; the remote branch returns the
			// first service with that name, or null.
			if (!Utils.IsStringEmpty(srvName) && !Utils.IsStringsEqual(srvName, "local")) {
				// Подключение к удаленному хосту 
				ManagementScope scope = new ManagementScope("\\\\" + srvName + "\\root\\cimv2");
				SelectQuery query = new SelectQuery("select * from Win32_Service where name = '" + EscapeWql(svcName) + "'");
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query)) {
					ManagementObjectCollection collection = searcher.Get();
					foreach (var x in collection) {
						return (ManagementObject)x;
					}
				}
				return null;
			}
			else {
				// Локальный хост 
				ManagementObject service = new ManagementObject(string.Format("Win32_Service.Name='{0}'", EscapeWql(svcName)));
				service.Get();
				return service;
			}
		}

		/// <summary>
		/// Returns the first process WMI lists with the given executable file name, whichever
		/// service or program it belongs to, or null.
		/// </summary>
		private static ManagementObject GetWMIProc(string prcName, string srvName)
		{
			if (!Utils.IsStringEmpty(srvName) && !Utils.IsStringsEqual(srvName, "local")) {
				// Подключение к удаленному хосту 
				ManagementScope scope = new ManagementScope("\\\\" + srvName + "\\root\\cimv2");
				SelectQuery query = new SelectQuery("select * from Win32_Process where name = '" + EscapeWql(prcName) + "'");
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query)) {
					ManagementObjectCollection collection = searcher.Get();
					foreach (var x in collection) {
						return (ManagementObject)x;
					}
				}
				return null;
			}
			else {
				// Локальный хост 
				SelectQuery query = new SelectQuery("select * from Win32_Process where name = '" + EscapeWql(prcName) + "'");
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query)) {
					foreach (var x in searcher.Get()) {
						return (ManagementObject)x;
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Reduces a service PathName to the executable path; quoted input returns the text inside
		/// the first pair of quotes, so "C:\a b\s.exe" -k gives C:\a b\s.exe.
		/// </summary>
		internal static string NormalizePath(string rawPath)
		{
			if (rawPath.IndexOf('"') > -1) {
				return rawPath.Split('"')[1];
			}
			else {
				// An unquoted path ends at ".exe", e.g. "C:\s\s.exe -k" gives C:\s\s.exe.
				int args = rawPath.IndexOf(".exe ", StringComparison.OrdinalIgnoreCase);
				return args > -1 ? rawPath.Substring(0, args + 4) : rawPath;
			}
		}

		private String GetAppVersion()
		{
			// Reads the file under PhisPathReal with the executable's file name, not dllPath
			// itself.
			FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(this.PhisPathReal + "\\" + Path.GetFileName(this.dllPath));

			return myFileVersionInfo.FileVersion;
		}

		private String GetAppCurrVersion()
		{
			ConnectionParams serverParams = new ConnectionParams(this.UrlUpd);
			string UseProxy = ConfigurationManager.AppSettings["UseProxy"];
			string ProxyURL = ConfigurationManager.AppSettings["ProxyURL"];

			// Only the exact setting "true" turns the proxy on; the proxy parameters are built
			// from ProxyURL either way.
			serverParams.UseProxy = UseProxy == "true";
			serverParams.Proxy = new ProxyConnectionParams(ProxyURL);

			if (serverParams.UseProxy) {
				serverParams.Proxy.BypassProxyOnLocal = false;
				serverParams.Proxy.UseDefaultWebProxy = false;
			}

			using (UpdateService uService = new UpdateService(serverParams)) {
				System.Collections.Generic.List<string> vers = uService.GetAvailableUpdateVersions(this.App.update);

				return (vers == null || vers.Count == 0) ? "-" : vers[vers.Count - 1];
			}
		}

		/// <summary>
		/// Sends a stop or start request only to services whose Started state differs from the
		/// requested one, and does not wait for the change.
		/// </summary>
		public static void StartStopService(string srvName, string[] svcNames, bool start)
		{
			foreach (string svcName in svcNames) {
				ManagementObject service = GetWMI(svcName, srvName);

				if (!start && service["Started"].Equals(true)) {
					service.InvokeMethod("StopService", null);
				}

				if (start && service["Started"].Equals(false)) {
					service.InvokeMethod("StartService", null, null);
				}
			}
		}

		/// <summary>
		/// Polls once a second while the service still reports Started and returns when it does
		/// not, or after 60 polls (about a minute), raising no error either way.
		/// </summary>
		public static void CheckStarted(string srvName, string svcName)
		{

			int cnt = 60;
			while (cnt > 0) {
				ManagementObject service = GetWMI(svcName, srvName);
				if (service["Started"].Equals(true)) {
					cnt--;
					Thread.Sleep(1000);
					continue;
				}
				else {
					break;
				}
			}

		}

		public static void DeleteServices(string srvName, string[] svcNames, bool removeFolder)
		{
			foreach (string svcName in svcNames) {
				ManagementObject service = GetWMI(svcName, srvName);
				string pathname;
				// Read before the stop request, so the later process check compares against the id
				// the service ran under.
				string processId = service["ProcessId"].ToString();

				if (service["Started"].Equals(true)) {
					service.InvokeMethod("StopService", null);
				}

				pathname = NormalizePath(service["PathName"].ToString());

				// Runs the executable with -u on the target host to uninstall the service, before its
				// files are removed.
				Utils.RemoteExec("\"" + pathname + "\" -u", srvName);

				// Ends the service's own process if it still runs; a process of another service or
				// program with the same file name is left alone.
				ManagementObject PrcSvc = WinService.GetWMIProc(Path.GetFileName(pathname), srvName);
				if (PrcSvc != null && PrcSvc["ProcessId"].ToString() == processId) {
					PrcSvc.InvokeMethod("Terminate", null);
				}

				if (removeFolder) {
					// Recursive delete: the folder goes with the files it still holds.
					Directory.Delete(Utils.RealFolder(Path.GetDirectoryName(pathname), srvName), true);
				}
			}

		}

	}

}
