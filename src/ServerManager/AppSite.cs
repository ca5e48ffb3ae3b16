/*
 * Models one IIS application, or Windows service, for display and update. The category constructor
 * reads the application's IIS entry, its app settings, web.config values, installed and available
 * versions, SSL flags and cluster status into public properties. An update runs
 * DownLoadNewVersion, which fills FolderUnziped and FileParams, then Install, which stops the pool
 * or service, clears old files, copies new ones and restarts, then ExecScript, which returns the
 * collected Errors. AdjustByParams applies edited paths and pools in "edit" and "copy" modes. The
 * ServerManager, the IIS application and the category info are cached lazily on first read, so
 * srvName, CategoryName, Path and PathOld must be set before that read.
 */
using System;
using System.IO;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Hosting;
using Allabex.WCF.Common;
using Allabex.WCF.UpdateService.Client;
using Allabex.WCF.UpdateService.Common;
using Microsoft.Web.Administration;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using MoreLinq;
using Upd;
using ApplicationInfo = Upd.ApplicationInfo;

using System.Threading;

namespace ServerManager
{
	/// <summary>
	/// Holds one application's state: public members carry data to and from the caller, and private
	/// cached members hold the IIS objects.
	/// </summary>
	public class AppSite
	{
		/// <summary>
		/// Keyed by each config file name from the app's Config list. Each value is the merged
		/// parameter list built by DownLoadNewVersion. It stays null when that method returns
		/// early, and a file whose list is empty is not added.
		/// </summary>
		public Dictionary<string, List<add>> FileParams;
		public List<add> Params;
		/// <summary>
		/// HTML fragments added by Install, ExecScript and the pool start and stop helpers instead
		/// of throwing. Install resets it to empty first.
		/// </summary>
		public string Errors;
		public Shedules TempShedule ;
		/// <summary>
		/// Text in the form "nodes_servers_sameVersion" from GetClusterInfo. It is set only when
		/// the cluster has neighbors.
		/// </summary>
		public string ClusterInfo;

		/// <summary>
		/// Empty or null means the local IIS. Otherwise Srv opens a remote connection to
		/// categoryInfo.path, not to this value.
		/// </summary>
		public string srvName { get; set; }
		public string Name { get; set; }
		public string AppName { get; set; }
		public string AppPool { get; set; }
		/// <summary>
		/// Pool name as loaded. AppPoolStop and AppPoolStart prefer it to AppPool, so the pool that
		/// was actually running is the one stopped and restarted.
		/// </summary>
		public string AppPoolOld { get; set; }
		public string SSLImage { get; set; }
		public string CategoryName { get; set; }
		public int CategoryIdx { get; set; }
		public string CategorySite;
		public string Type { get; set; }
		public string Path { get; set; }
		/// <summary>
		/// Virtual path as loaded. App looks up the IIS application by this path when it is set,
		/// and AdjustByParams compares it with Path to decide whether to recreate the application.
		/// </summary>
		public string PathOld { get; set; }
		public string PathToCreate { get; set; }
		public string PhisPath { get; set; }
		public string PhisPathOld { get; set; }
		/// <summary>
		/// Folder as reachable from this machine through Utils.RealFolder. All file work uses it,
		/// while PhisPath stays as IIS records it.
		/// </summary>
		public string PhisPathReal { get; set; }
		public string Version { get; set; }
		/// <summary>
		/// Latest version reported by the update service. It can also be "-", empty, or error
		/// markup, which the Img_update logic treats as "nothing to update".
		/// </summary>
		public string CurrVersion { get; set; }
		public string UrlUpd { get; set; }
		public string ID { get; set; }
		/// <summary>
		/// Values the code checks: "new", "copy", "edit", and "svc" from the self constructor.
		/// DownLoadNewVersion treats any value other than "copy" and "edit" as a package download.
		/// </summary>
		public string Mode { get; set; }
		public string FolderUnziped { get; set; }
		public string DataType { get; set; }
		public string DataBase { get; set; }
		public string Server { get; set; }
		public string DBVersion { get; set; }
		public string Img_update { get; set; }
		public string Img_history { get; set; }
		public string CurrVersionHistory { get; set; }
		public string Temp { get; set; }
		public int sslFlags { get; set; }

		string m_siteName { get; set; }
		Microsoft.Web.Administration.Application m_App { get; set; }
		Microsoft.Web.Administration.ServerManager m_Srv { get; set; }
		CategoryInfo m_categoryInfo { get; set; }

		/// <summary>
		/// Lazily resolves the category settings by CategoryName. When the settings hold no such
		/// name, realCategory is taken from the Windows service list, from the default category for
		/// "null", or from a case-insensitive name match (First throws if none matches), and a
		/// placeholder of type "virtual" is cached.
		/// </summary>
		CategoryInfo categoryInfo
		{ 
			get 
			{ 
				if (m_categoryInfo == null)
				{ 
					var info = AppSettingsInfo.GetAppSettingsInfo().CategoriesInfos.ByName(CategoryName);
					if (info == null)
					{
						if (this.CategoryName == "WinService") realCategory = AppSitesInfo.GetWinServices(null, null, null);
						else if (this.CategoryName == "null") realCategory = AppSitesInfo.getCatProp(0, null);
						else realCategory = new AppSitesInfo().Categories.First(c => string.Equals(c.Name, this.CategoryName, StringComparison.InvariantCultureIgnoreCase));
						info = new CategoryInfo { type = "virtual" };
					}
					m_categoryInfo = info;
				}
				return m_categoryInfo;
			}
		}

		/// <summary>
		/// Assigned only in the fallback branch of categoryInfo. siteName reads it only for the
		/// "virtual" placeholder.
		/// </summary>
		Category realCategory;

		/// <summary>
		/// Lazily finds the IIS application on siteName, falling back to the first site when the
		/// name gives null. Any failure, including no application with the path, is rethrown with
		/// the inner exception text in the message.
		/// </summary>
		Microsoft.Web.Administration.Application App { get 
			{
				try
				{ 
					if (m_App == null)
					{ 
						Site site = Srv.Sites[siteName] ?? Srv.Sites[0];
						// PathOld wins because after Path is edited the IIS application still sits
						// at the old path until AdjustByParams recreates it.
						string path = Utils.IsStringEmpty(PathOld) ? Path : PathOld;
						m_App = site.Applications.First(p => Utils.IsStringsEqual(path, p.Path));
					}
					return m_App; 
				} 
				catch (Exception e)
				{
					throw new Exception(string.Format("Невозможно определить сайт. {0}", e));
				}
			} set { m_App = value; } }

		/// <summary>
		/// Display names chosen by users, stored as a JSON list of SiteName in Utils.UserInfoPath
		/// and matched on PhisPathReal. The getter returns empty for an empty file, a null parse or
		/// no match.
		/// </summary>
		[JsonIgnore]
		public string NameByUser
		{
			get
			{
				var usrNames_ = Utils.GetTextFromFile(Utils.UserInfoPath);
				if (Utils.IsStringEmpty(usrNames_))
					return string.Empty;
				var usrNames = JsonConvert.DeserializeObject(usrNames_, typeof(List<SiteName>)) as List<SiteName>;

				if (usrNames == null)
					return string.Empty;
				SiteName userName = usrNames.FirstOrDefault(p => Utils.IsStringsEqual(this.PhisPathReal, p.Path));
				if (userName == null)
					return string.Empty;
				return userName.Name;
			}
			// Empty values are ignored. Duplicates by lower-cased path collapse to their first
			// entry, then the entry whose path exactly equals PhisPathReal is renamed, or a new
			// entry is added. Any exception overwrites the file with an empty string, which drops
			// every stored name.
			set
			{
				var name = value;
				if (Utils.IsStringEmpty(name))
					return;
				var usersText = Utils.GetTextFromFile(Utils.UserInfoPath);
				try
				{
					var users = JsonConvert.DeserializeObject(usersText, typeof (List<SiteName>)) as List<SiteName> ?? new List<SiteName>();
					var distinctUsers = users.DistinctBy(x => (x.Path ?? string.Empty).ToLower()).ToList();
					var user = distinctUsers.Find(x => x.Path == this.PhisPathReal);
					if (user == null)
						distinctUsers.Add(new SiteName { Name = name, Path = PhisPathReal });
					else
						user.Name = name;
					var res = UtilsConvert.ConvertJsonNS(distinctUsers);
					Utils.SaveTextToFile(Utils.UserInfoPath, res);
				}
				catch (Exception)
				{
						Utils.SaveTextToFile(Utils.UserInfoPath, "");
				}
			}
		} // имена пользователей

		/// <summary>
		/// Leaves every member unset.
		/// </summary>
		public AppSite()
		{
		}

		/// <summary>
		/// Maps a version entry onto the display fields: label to Name, key to AppName, value to
		/// CurrVersion.
		/// </summary>
		public AppSite(AppVersion appVersion)
		{
			Name = appVersion.label;
			AppName = appVersion.key;
			CurrVersion = appVersion.value;
			UrlUpd = appVersion.UrlUpd;
		}

		/// <summary>
		/// Describes the hosting application itself. With false it returns an empty object.
		/// CategoryName "null" and a null srvName make categoryInfo use the default category and
		/// make Srv local.
		/// </summary>
		public AppSite(bool self)
		{
			if (!self)
				return;

			CategoryName = "null";
			srvName = null;
			Path = HostingEnvironment.ApplicationVirtualPath;
			PathOld = Path;
            PhisPath = HostingEnvironment.ApplicationPhysicalPath;
			PhisPathOld = PhisPath;
			// Two levels above PhisPath. For example, "C:\inetpub\sm\" combines to
			// "C:\inetpub\sm\TEMP", whose parent is "C:\inetpub\sm", whose parent "C:\inetpub" is
			// the result.
			PathToCreate = Directory.GetParent(Directory.GetParent(System.IO.Path.Combine(PhisPath, "TEMP")).ToString()).ToString();
			PhisPathReal = Utils.RealFolder(PhisPath, srvName);
			app = AppSettingsInfo.GetAppSettingsInfo("Allabex.ServerManager", srvName);
			ID = "SM";
			Type = "";
			AppName = "Allabex.ServerManager";
			UrlUpd = AppSettingsInfo.GetAppSettingsInfo().urlupd;
			Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
			CurrVersion = GetAppCurrVersion(AppName);
			// Reading App resolves Srv, siteName and the IIS application, which is why
			// CategoryName, srvName and Path are assigned above.
			AppPool = App.ApplicationPoolName;
			Mode = "svc";
		}

		private readonly ApplicationInfo app;

		/// <summary>
		/// Order matters here. Srv and srvName come before App, PhisPathReal comes before Name, and
		/// DBVersion comes before GetAppCurrVersion, which filters by it. When no app settings
		/// match the application, the constructor returns with only Srv, srvName and App set.
		/// </summary>
		public AppSite(Microsoft.Web.Administration.ServerManager srv, Microsoft.Web.Administration.Application application, Category category, string categorySiteName)
		{
			Srv = srv;
			srvName = category.Path;
			try
			{
				App = application;
				app = AppSettingsInfo.GetAppSettingsInfo(App, this.srvName);
				if (app == null)
					return;
				AppPool = App.ApplicationPoolName; 
			}
			catch(Exception e)
			{
				throw new Exception("Ошибка определения app", e);
			}
			ID = app.id;
			Type = app.name;
			UrlUpd = app.urlupd;
			AppName = app.update;
			Temp = app.Temp;
			Version = GetAppVersion();
			Path = application.Path;
			try {
				PhisPath = application.VirtualDirectories[0].PhysicalPath;
			}
			catch (Exception e)
			{
				throw new Exception("Ошибка определения физического пути", e);
			}
			PhisPathReal = Utils.RealFolder(PhisPath, this.srvName);
			PathOld = Path;
			PhisPathOld = PhisPath;
			// The category's PathToCreate wins. Otherwise the folder two levels above PhisPath is
			// used, as in the self constructor.
			PathToCreate = !Utils.IsStringEmpty(category.PathToCreate) ? category.PathToCreate : Directory.GetParent(Directory.GetParent(System.IO.Path.Combine(PhisPath, "TEMP")).ToString()).ToString();
			Name = NameByUser;
			AppPoolOld  = AppPool;
			CategoryName = category.Name;
			CategoryIdx = category.idx;
			// Only the "Application" type reads web.config. Any exception while reading keys or
			// querying the database sets DataType "0" and puts an error text into DataBase.
			if (Utils.IsStringsEqual(app.AppType , "Application")) try {
				configuration cnfg = WebConfigProcessor.GetWebConfigInfo(string.Format("{0}/web.config", PhisPathReal));
				DataType = cnfg.ByKey("DataSourceType").value;
				DataBase = cnfg.ByKey("DataBase").value;
				Server = cnfg.ByKey("Server").value;
				var usrName = cnfg.ByKey("DbMailingAccountLogin").value;
				if (!Utils.IsStringEmpty(usrName))
				{
					var pass = cnfg.ByKey("DbMailingAccountPassword").value;
					// The database version is queried only when a mailing login is configured.
					// Without it DBVersion stays null and no version filtering happens.
					DBVersion = GetDBVersion(DataType, Server, DataBase, usrName, pass);
				}
				
				}
			catch (Exception)
			{
				DataType = "0"; DataBase = String.Format("Ошибка парсинга web.config");
			}
		var currVersion = GetAppCurrVersion();
			CurrVersion = currVersion[0];
			CurrVersionHistory = HttpUtility.HtmlEncode(currVersion[1]);
			if (!Utils.IsStringEmpty(CurrVersionHistory)) Img_history = "docrequest.png";
			Img_update = (Version == CurrVersion || CurrVersion == "-" || Utils.IsStringEmpty(CurrVersion)) ? "galka.png" : "down.png";
			if (Img_update == "down.png")
			{
				try
				{
					var curV = new Version(Version);
					try
					{
						Version updV = new Version(CurrVersion);
						Img_update = (curV >= updV) ? "galka.png" : "down.png";
					}
					catch (Exception) {
						Img_update = "galka.png";
					}
				}
				catch (Exception)
				{
					Img_update = "down.png";
				}
					
			}
			sslFlags = ReadSSLFlags();
			// Only the values 8, 40 and 104 get an image. Any other value, including the 0 that
			// ReadSSLFlags returns on failure, leaves the image empty.
			SSLImage = sslFlags == 8 ? "unlock.png" : sslFlags == 40 ? "lock.png" : sslFlags == 104 ? "lock_y.png" : "";
			CategorySite = categorySiteName;
			if (Cluster.Current.HasNeighbors) ClusterInfo = GetClusterInfo(Path, Version, categorySiteName);
		}

		/// <summary>
		/// Folder that holds the new application's root. It is the parent of the first BIN folder
		/// found, or PhisPathReal in edit mode.
		/// </summary>
		public string FolderRealNewApp { get; set; }
		
		/// <summary>
		/// Reads "versions.build" from dbo.verks() only for data type "0"; other types return
		/// empty. The one-second connect timeout keeps an unreachable server from stalling the
		/// constructor. Only SqlException is turned into an error text, and other exceptions reach
		/// the caller.
		/// </summary>
		private string GetDBVersion(string dataType, string server, string dataBase, string pmLogin, string pmPass)
		{
			string Result = string.Empty;
			if (string.Equals(dataType, "0"))
			{
				string verkSQL = "select versions + '.' + build from dbo.verks()";
				SqlConnectionStringBuilder stringBuilder = new SqlConnectionStringBuilder { DataSource = server, IntegratedSecurity = false, InitialCatalog = dataBase, UserID = pmLogin, Password = pmPass, ConnectTimeout = 1 };
				try
				{
					using (SqlConnection conn = new SqlConnection(stringBuilder.ConnectionString))
					{
						conn.Open();
						using (SqlCommand comm = new SqlCommand(verkSQL, conn))
						{
							Result = comm.ExecuteScalar().ToString();
						}
					}
				}
				catch (SqlException e)
				{
					Result = "Ошибка! " + e.Message;
				}
			}
			return Result;
		}

		/// <summary>
		/// Reads the access section for the location "site + path", such as "Default Web Site" +
		/// "/app" giving "Default Web Site/app". Any failure, including a missing section, returns
		/// 0.
		/// </summary>
		public int ReadSSLFlags()
		{
			try
			{
				Configuration config = Srv.GetApplicationHostConfiguration();

				string sectionPath = String.Format("{0}{1}", this.categoryInfo.Site, Path);

				ConfigurationSection AccessSettings = config.GetSection("system.webServer/security/access", sectionPath);

				return (int)AccessSettings["sslFlags"];
			}
			catch (Exception)
			{
				return 0;
			}
		}

		/// <summary>
		/// Writes sslFlags to the same location and commits at once. Failures propagate to the
		/// caller.
		/// </summary>
		public void SaveSSLFlags()
		{
			Configuration config = Srv.GetApplicationHostConfiguration();

			string sectionPath = String.Format("{0}{1}", this.categoryInfo.Site, Path);
			ConfigurationSection AccessSettings = config.GetSection("system.webServer/security/access", sectionPath);

			AccessSettings["sslFlags"] = sslFlags;
			Srv.CommitChanges();
		}

		/// <summary>
		/// Caches one ServerManager: local when srvName is empty, otherwise remote through
		/// categoryInfo.path. The category constructor assigns it directly.
		/// </summary>
		private Microsoft.Web.Administration.ServerManager Srv {
			get 
			{
				return m_Srv ?? (m_Srv = Utils.IsStringEmpty(srvName) ? new Microsoft.Web.Administration.ServerManager() : Microsoft.Web.Administration.ServerManager.OpenRemote(categoryInfo.path));
			} set { m_Srv = value; } }

		/// <summary>
		/// Cached on first read. A "virtual" category uses realCategory.Site, and otherwise
		/// categoryInfo.Site is used, with the hosting site's name when that is empty.
		/// </summary>
		string siteName
		{
			get
			{
				return m_siteName ?? (m_siteName = categoryInfo != null && categoryInfo.type == "virtual" ? realCategory.Site : (categoryInfo == null || Utils.IsStringEmpty(categoryInfo.Site)
					? System.Web.Hosting.HostingEnvironment.SiteName
					: categoryInfo.Site));
			}
		}

		private string GetAppVersion()
		{
			try
			{
				string v = app.dllVersion.Split('|')[0];
				if (app.dllVersion.Split('|').Length > 1)
					v = app.dllVersion.Split('|')[1];
				if (File.Exists(string.Format("{0}/{1}", app.pathIIS, v)))
					return FileVersionInfo.GetVersionInfo(string.Format("{0}/{1}", app.pathIIS, v)).FileVersion;
				else {
					v = app.dllVersion.Split('|')[0];
					if (File.Exists(string.Format("{0}/{1}", app.pathIIS, v)))
						return FileVersionInfo.GetVersionInfo(string.Format("{0}/{1}", app.pathIIS, v)).FileVersion;
				}
			}
			catch (Exception e)
			{
				return String.Format("0.0.0.0 ({0})", e.Message);
			}
			return "0.0.0.0";
		}

		/// <summary>
		/// Asks the update service for the versions of app.update and takes the last list element
		/// as the newest. It returns that version and its HTML history, or error markup and empty
		/// history on failure.
		/// </summary>
		private string[] GetAppCurrVersion()
		{
			try
			{
				using (var us = new UpdateService(Utils.GetConnectParams(app.urlupd)))
				{
					var versions = us.GetAvailableUpdateVersions(app.update);
					
					if (!Utils.IsStringEmpty(DBVersion))
					{
						versions.RemoveAll(t => t.Split('.')[0] != DBVersion.Split('.')[0] || ((t.Split('.')[1].Length == 1 ? "0" : "") + t.Split('.')[1]) != DBVersion.Split('.')[1]);
					}
					var currentVersion = (versions == null || versions.Count == 0) ? "" : versions[versions.Count - 1];
					string versionHistory = currentVersion == "" ? "" : GetAppVersionHistory(us, this.app.update, currentVersion);
					return new string[] {currentVersion, versionHistory};
				}
			}
			catch (Exception e)
			{
				return new string[] { string.Format("<img src='Images/errorX.png'></img>", e.Message), ""};
			}
		}

		/// <summary>
		/// Creates a service from the default update URL when none is passed. Returns the history
		/// file decoded as UTF-8, or empty when the service has none. The version must parse as
		/// Version.
		/// </summary>
		public static string GetAppVersionHistory(UpdateService us, string appID, string version)
		{
			if (us == null)
			{
				var connectParams = Utils.GetConnectParams(AppSettingsInfo.GetAppSettingsInfo().urlupd);
				us = new UpdateService(connectParams);
			}
			var historyFiles = us.GetVersionHistory(appID, new Version(version));
			if (historyFiles != null)
			{
				return Encoding.UTF8.GetString(historyFiles.FileContent);
			}
			return string.Empty;
		}

		/// <summary>
		/// Latest version for the product code, or "-" when none exists. On failure it returns
		/// "-#err#" followed by HTML with the exception messages and stack traces, including those
		/// of the inner exception.
		/// </summary>
		public static string GetAppCurrVersion(string ProductCode)
		{
			var connectParams = Utils.GetConnectParams(AppSettingsInfo.GetAppSettingsInfo().urlupd);
			try
			{
				using (var us = new UpdateService(connectParams))
				{
					var versions = us.GetAvailableUpdateVersions(ProductCode);
					return (versions == null || versions.Count == 0) ? "-" : versions[versions.Count - 1];
				}
			}
			catch (Exception e)
			{
				return String.Format("-#err#<img src='Images/errorX.png'></img><b>{0}</b><br/>{1}<hr><b>{2}</b><br/>{3}", e.Message, e.StackTrace, e.InnerException != null ? e.InnerException.Message : "", e.InnerException != null ? e.InnerException.StackTrace : "");
			}
		}

		
		/// <summary>
		/// Prepares the new files in a unique folder, PathToCreate\UpdateTemp\Unziped_&lt;guid&gt;.
		/// Other modes download and extract a package, "copy" copies the current installation, and
		/// "edit" uses the installed folder as it is. It then finds the application root and builds
		/// FileParams from the config files.
		/// </summary>
		public void DownLoadNewVersion()
		{
			string FolderTemp = Utils.RootFolder + "\\TEMP";
			if (PathToCreate == null) PathToCreate = Utils.RootFolder;
			string pathToCreateReal = Utils.RealFolder(PathToCreate, srvName);
			FolderUnziped = pathToCreateReal + "\\UpdateTemp\\Unziped_" + Guid.NewGuid();
			string fileNameZip = FolderTemp + "\\" + AppName + "_" + CurrVersion + ".zip";
			ApplicationInfo appDeafult = AppSettingsInfo.GetAppSettingsInfo(AppName, srvName);
			if (Mode != "copy" && Mode != "edit")
			{
				// A zip already cached in RootFolder\TEMP under the same name and version is
				// reused without downloading. CurrVersion must parse as Version.
				if (!File.Exists(fileNameZip))
				{
					ConnectionParams RequestParams = Utils.GetConnectParams(UrlUpd);
					RequestParams.Timeout = 120;
					using (var us = new UpdateService(RequestParams))
					{
						Version V = new Version(CurrVersion);
						
						// Two package layouts exist. One has an index.json whose name field points
						// at the zip, and the other has update items, of which the first is
						// downloaded into the temp folder and renamed to the cache name.
						byte[] index = us.GetFileContent(AppName, V, "index.json", false);
						if (index == null)
						{
							var UpdateItems = us.GetUpdateItems(AppName, V, false);
							bool CancelFlag = false;
							us.GetUpdateItem(AppName, V, UpdateItems[0], FolderTemp, ref CancelFlag);
							System.IO.File.Move(FolderTemp + "/" + UpdateItems[0].RelativeName, fileNameZip);
						}
						else
						{
							string json = Encoding.UTF8.GetString(index);
							var index_json = JsonConvert.DeserializeObject<FileIndex>(json);
							byte[] file_bytes = us.GetFileContent(AppName,  V, index_json.name, false);
							File.WriteAllBytes(fileNameZip, file_bytes);
						}
					}
				}
				
				FastZip fz = new FastZip();
				fz.ExtractZip(fileNameZip, FolderUnziped, null);
			}
			if (Mode == "copy")
			{
				// Without app settings, copy mode stops here, leaving FileParams null and
				// FolderRealNewApp unset.
				if (appDeafult == null) return;
				var dirEx = new List<string>();
				if (!Utils.IsStringEmpty(appDeafult.Logs)) dirEx.Add(System.IO.Path.Combine(PhisPathReal, appDeafult.Logs));
				// Temp entries are ";"-separated, and only the text before the first "!" of each
				// is excluded. For example, "cache!x;tmp" excludes "cache" and "tmp". Logs is
				// combined with PhisPathReal, while Temp entries are passed as written.
				if (!Utils.IsStringEmpty(appDeafult.Temp)) dirEx.AddRange(appDeafult.Temp.Split(';').ToList().Select(dir => dir.Split('!')[0]));
				Utils.CopyDir(PhisPathReal, FolderUnziped, dirEx);

			}
			if (Mode == "edit") FolderRealNewApp = PhisPathReal;
			else
			{
				FolderRealNewApp = FolderUnziped;
				try
				{
					// The first BIN folder anywhere below the unzip folder marks the root. Without
					// one the method returns before building FileParams.
					var bindir =
						Directory.GetDirectories(FolderRealNewApp, "BIN", SearchOption.AllDirectories);
					if (bindir != null && bindir.Length > 0)
					{
						FolderRealNewApp = System.IO.Path.GetDirectoryName(bindir[0]);
					}
					else return;
				}
				catch (Exception e)
				{
					throw new Exception(string.Format("Приложение ссылается на несуществующий каталог. Возможно приложение было перенесено!" +
						"<br><br>{0}", e.Message), e);
				}
			}

			// Config files come from a ";"-separated list, with "web.config" used when no list is
			// configured.
			var fl = appDeafult == null || appDeafult.Config == null ? "web.config" : appDeafult.Config;
			FileParams = new Dictionary<string, List<add>>();
			try
			{
				foreach (string fnam in fl.Split(';'))
				{
					// Starts from the parameters labeled in the new version's file and overwrites
					// their values with the installed file's values for matching keys, so current
					// settings carry over. It then appends the installed file's extended entries
					// and five cache database entries. Any exception silently ends the loop and
					// leaves FileParams partly filled.
					configuration newwcInfoCurr = WebConfigProcessor.GetWebConfigInfo(string.Format("{0}/{1}", PhisPathReal, fnam));
					configuration newwcInfo = WebConfigProcessor.GetWebConfigInfo(string.Format("{0}/{1}", FolderRealNewApp, fnam));
					var wk = new List<add> ();
					wk.AddRange(newwcInfo.Labeled);
					foreach (add at in wk)
					{
						var atCurr = newwcInfoCurr.ByKey(at.Key);
						if (atCurr != null)
						{
							at.Value = atCurr.Value;
							at.value = atCurr.value;
						}
					}
					wk.AddRange(newwcInfoCurr.Extended);
					if (newwcInfoCurr.WebCacheSection != null)
					{
						wk.Add(new add { key = "CacheType", value = newwcInfoCurr.WebCacheSection.Database.Type, group = "База данных кеша", label = "Тип СУБД"});
						wk.Add(new add { key = "CacheServer", value = newwcInfoCurr.WebCacheSection.Database.Server, group = "База данных кеша", label = "Сервер[:порт]" });
						wk.Add(new add { key = "CacheDatabase", value = newwcInfoCurr.WebCacheSection.Database.Database, group = "База данных кеша", label = "Наименование БД" });
						wk.Add(new add { key = "CacheUsername", value = newwcInfoCurr.WebCacheSection.Database.Username, group = "База данных кеша", label = "Имя пользователя БД" });
						wk.Add(new add { key = "CachePassword", value = newwcInfoCurr.WebCacheSection.Database.Password, group = "База данных кеша", label = "Пароль пользователя БД" });
					}
					if (wk.Count > 0) FileParams.Add(fnam, wk);
				}
			}
			catch (Exception) { }
			
		}

		/// <summary>
		/// Fetches each version's history in parallel to mark whether it can be viewed. The lock is
		/// needed because List is not thread-safe. Labels are sorted newest first as Version. Any
		/// failure returns a single entry keyed "Error".
		/// </summary>
		public List<AppVersion> AvailableUpdateVersions()
		{
			List<AppVersion> listVersions = new List<AppVersion>();
			ConnectionParams connectParams = Utils.GetConnectParams(UrlUpd);
			try
			{
				using (var service = new UpdateService(connectParams))
				{
					List<string> versions = service.GetAvailableUpdateVersions(AppName);
					versions.AsParallel().ForAll(version =>
					{
						var appver = new AppVersion()
						{
							label = version.ToString(),
							value = service.GetVersionHistory(AppName, new Version(version)) != null ? "Просмотр" : "",
							key = AppName
						};
						lock (listVersions) listVersions.Add(appver);
					});
					return listVersions.OrderByDescending(o => new Version(o.label)).ToList();
				}
			}
			catch (Exception ex)
			{
				return new List<AppVersion>() {new AppVersion(){ label = "Ошибка!", value = ex.Message, key = "Error"} };
			}
			
		}

		/// <summary>
		/// Applies edits made by the user to an existing installation and saves its display name.
		/// </summary>
		public void AdjustByParams()
		{
			if (CategoryName != "WinService")
			{
				if (Path == null || Utils.IsStringEmpty(Path)) throw new Exception("Виртуальный каталог не может быть пустым");
				// Removes every slash, plus sign and space, then adds one leading "/". For
				// example, " my/app+1 " becomes "/myapp1", so nested paths collapse to one
				// segment. Service paths are left untouched.
				Path = Path.Replace("\\", "");
				Path = Path.Replace("/", "");
				Path = Path.Replace("+", "");
				Path = Path.Replace(" ", "");
				Path = !Path.StartsWith("/") ? "/" + Path : Path;
			}
			if (Mode == "edit" || Mode == "copy")
			{
				bool dirChanged = false;
				// A new physical folder means the files are copied there while the pool, or the
				// service, is stopped, and then it is restarted. The pool is not touched for the
				// manager's own application name or for services.
				if (PhisPathOld != null && !Utils.IsStringsEqual(PhisPathOld, PhisPath))
				{
					if (this.AppName != "Allabex.ServerManager" && CategoryName != "WinService")
						// Polls once a second, for up to 60 seconds, while the pool is still stopping.
						for (int tries = 60; !AppPoolStop() && tries > 0; tries--) Thread.Sleep(1000);
					if (CategoryName == "WinService") WinService.StartStopService(Path, new[] { Name }, false);
					Utils.CopyDir(PhisPathOld, PhisPath, null, Mode == "edit");
					PhisPathOld = PhisPath;
					if (Mode == "copy") FolderUnziped = PhisPath;
					dirChanged = true;
					if (this.AppName != "Allabex.ServerManager" && CategoryName != "WinService")
						AppPoolStart();
					if (CategoryName == "WinService") WinService.StartStopService(Path, new[] { Name }, true);
				}
				// The IIS application is recreated when the folder or the virtual path changed.
				// Edit mode removes the old application at PathOld first, while copy mode keeps
				// the source and adds a second one.
				if (dirChanged || (PathOld != null && !Utils.IsStringsEqual(PathOld, Path)))
				{
					if (Mode == "edit") RemoveVDir(srvName, siteName, PathOld);
					CreateVDir(srvName, siteName, Path, PhisPath);
					PathOld = Path;
				}
				SetApplicationPool(AppPool);
			}
			// Recomputed because PhisPath may have changed. The display name is then stored under
			// the new key.
			PhisPathReal = Utils.RealFolder(PhisPath, categoryInfo != null ? categoryInfo.path : "");
			NameByUser = Name;
		}

		/// <summary>
		/// Stops the pool only when it is Started and commits. It returns true only once the state
		/// is Stopped, so a Stopping pool returns false and callers poll again. A missing pool
		/// counts as stopped and is noted in Errors.
		/// </summary>
		private bool AppPoolStop()
		{
			ObjectState stateStop;
			try
			{
				ApplicationPool ap = Srv.ApplicationPools[!string.IsNullOrEmpty(AppPoolOld) ? AppPoolOld : this.AppPool];
				if (ap == null)
				{
					Errors += String.Format("Попытка остановить пул, которого не существует: {0}<br", AppPool);
					return true;
				}
				stateStop = ap.State;
				if (stateStop == ObjectState.Started)
				{
					stateStop = ap.Stop();
					Srv.CommitChanges();
				}
			}
			catch (Exception ex)
			{
				throw new Exception(String.Format("Произошла неустранимая ошибка при остановке пула: <br><br>{0}", ex.Message), ex);
			}

			return stateStop == ObjectState.Stopped;
		}

		/// <summary>
		/// Mirror of AppPoolStop: starts only a Stopped pool and returns true once it is Started. A
		/// missing pool is noted in Errors and counts as started.
		/// </summary>
		private bool AppPoolStart()
		{
			ObjectState stateStart;
			try
			{
				ApplicationPool ap = Srv.ApplicationPools[!string.IsNullOrEmpty(AppPoolOld) ? AppPoolOld : AppPool];
				if (ap == null)
				{
					Errors += String.Format("Попытка запустить пул, которого не существует: {0}<br>Проверьте настроки приложения<br>", AppPool);
					return true;
				}
				stateStart = ap.State;
				if (stateStart == ObjectState.Stopped)
				{
					stateStart = ap.Start();
					Srv.CommitChanges();
				}
			}
			catch (Exception ex)
			{
				throw new Exception(String.Format("Произошла неустранимая ошиька при старте пула: <br><br>{0}", ex.Message), ex);
			}

			return stateStart == ObjectState.Started;
		}

		/// <summary>
		/// Creates the pool when it is missing, and leaves the application unchanged if creation
		/// fails. The new pool's settings are committed together with the assignment here, because
		/// CreateAppPoolInIIS does not commit.
		/// </summary>
		private void SetApplicationPool(string pool)
		{
			ApplicationPool ap = Srv.ApplicationPools.FirstOrDefault(p => Utils.IsStringsEqual(pool, p.Name));
			if (ap == null)
			{
				if (!CreateAppPoolInIIS(pool))
					return;
			}
			App.ApplicationPoolName = pool;
			Srv.CommitChanges();
		}
		/// <summary>
		/// Adds a pool with fixed settings, including one worker process, a 20-minute idle timeout
		/// and a nightly 23:59 recycle. Failure is written to the console and reported as false.
		/// </summary>
		private bool CreateAppPoolInIIS(string poolName)
		{
			try
			{
				Srv.ApplicationPools.Add(poolName);
				ApplicationPool ap = Srv.ApplicationPools[poolName];

				ap.ManagedRuntimeVersion = "v4.0"; // период .NET, "" - без.
				ap.ManagedPipelineMode = ManagedPipelineMode.Integrated; //тип конвеера "Интегрированный"
				ap.ProcessModel.MaxProcesses = 1; //Количество процессов имендованных потоков
				ap.ProcessModel.LoadUserProfile = true;//Подгружать загрузочный профиль пользователя
				ap.ProcessModel.IdleTimeout = TimeSpan.FromMinutes(20);//таймаут простоя рабочего процесса
				ap.AutoStart = true;//Выставляем автостарт
				ap.Recycling.DisallowOverlappingRotation = true;
				ap.Recycling.PeriodicRestart.Schedule.Add(TimeSpan.Parse("23:59:00"));//Добавляем время в расписании повторного запуска приложений
			}
			catch (Exception e)
			{
				Console.WriteLine("Create pool {0} failed. Reason: {1}", poolName, e.Message);
				return false;
			}
			return true;
		}
		
		public void SaveWebConfig()
		{
			WebConfigProcessor.Save(this);
		}
		public string Install()
		{
			// Turns an administrative share path into a local one. For example,
			// "\\srv1\D$\sites\app" becomes "D:\sites\app", and then slashes are normalized to
			// single backslashes.
			PhisPath = PhisPath.Replace(@"\\" + srvName + "\\", "").Replace(@"$", ":");
			PhisPath = PhisPath.Replace("//", "/");
			PhisPath = PhisPath.Replace("\\\\", "\\"); 
			PhisPath = PhisPath.Replace("/", "\\");
			PhisPathReal = Utils.IsStringEmpty(PhisPathReal) ? Utils.RealFolder(PhisPath, srvName) : PhisPathReal;
			Errors = string.Empty;
			// Polls the pool up to 100000 times with no delay between attempts. Skipped for new
			// installs, the manager itself and services.
			if (Mode != "new" && this.AppName != "Allabex.ServerManager" && CategoryName != "WinService")
			{
				bool stopped = false;
				int MaxTryes = 100000;
				while (!stopped && MaxTryes-- > 0)
					stopped = AppPoolStop();
			}

			if (CategoryName == "WinService")
			{
				WinService.StartStopService(Path, new[] { Name }, false);
				WinService.CheckStarted(Path, Name);
			}
			// Every file in BIN is deleted before copying. Each failure is recorded, and the file
			// may stay at its old version.
			if (Directory.Exists(PhisPathReal + @"\BIN"))
			{
				string[] files = Directory.GetFiles(PhisPathReal + @"\BIN");
				foreach (string fl in files)
				{
					try
					{
						File.Delete(fl);
					}
					catch (Exception ex)
					{
						Errors += String.Format("<b>Ошибка удаления файла {0}</b><br>{1}<br><color='red'><b>ВНИМАНИЕ!!! Возможно данный файл не был обновлен. Это может привести к ошибкам</b></color>", fl, ex.Message);
					}
				}
			}
			if (Directory.Exists(PhisPathReal + @"\Handlers"))
			{
				try
				{
					Utils.DeleteDirectory(PhisPathReal + @"\Handlers");
				}
				catch (Exception eHandal)
				{
					Errors = Errors + "Ошибка удаления каталога /Handlers</b><br>" + eHandal.Message + "</br>";
				}
			}
			// Deletes the root-level files except the kept extensions. Names with the checked
			// prefix also keep .bat, .exe, .htm and .ico. Subfolders other than BIN and Handlers
			// are not cleared.
			if (Directory.Exists(PhisPathReal))
			{
				var extAllow = new List<string> { ".config", ".txt", ".json", ".bak" };
				if (AppName != null && AppName.StartsWith("Allabex.Svod.Web"))
				{
					extAllow.Add(".bat");
					extAllow.Add(".exe");
					extAllow.Add(".htm");
					extAllow.Add(".ico");
				}
				string[] files = Directory.GetFiles(PhisPathReal);
				foreach (string fl in files)
				{
					if (!extAllow.Contains(System.IO.Path.GetExtension(fl)))
					{
						try
						{
							File.Delete(fl);
						}
						catch (Exception eMpDll)
						{
							Errors = Errors + eMpDll.Message + "<br>";
							Errors += String.Format("<b>Ошибка удаления файла {0}</b><br>{1}<br>", fl, eMpDll.Message);
						}
					}
				}
				// Both settings files are backed up as .ksbak before the copy can overwrite them,
				// and they are restored after it. For example, "adminsettings.json" becomes
				// "adminsettings.ksbak".
				string savedSettings = System.IO.Path.Combine(PhisPathReal, "adminsettings.json");
				if (File.Exists(savedSettings))
					try
					{
						File.Copy(savedSettings, savedSettings.Replace("json", "ksbak"), true);
					}
					catch (Exception)
					{
					}

				savedSettings = System.IO.Path.Combine(PhisPathReal, "appsettings.Production.json");
				if (File.Exists(savedSettings))
					try
					{
						File.Copy(savedSettings, savedSettings.Replace("json", "ksbak"), true);
					}
					catch (Exception)
					{
					}
			}
			
			// The root is the parent of the first BIN folder. If there is none, it is the folder
			// of the first appsettings.json, and otherwise the unzip folder itself.
			FolderRealNewApp = FolderUnziped;
			string[] bindir =
				Directory.GetDirectories(FolderUnziped, "BIN", SearchOption.AllDirectories);
			if (bindir == null || bindir.Length == 0)
				bindir = Directory.GetFiles(FolderUnziped, "appsettings.json", SearchOption.AllDirectories);
			if (bindir != null && bindir.Length > 0)
			{
				FolderRealNewApp = System.IO.Path.GetDirectoryName(bindir[0]);
			}
			
			
			// Copy messages returned by CopyDir are collected with the other errors.
			Errors +=
				Utils.CopyDir(FolderRealNewApp, PhisPathReal);
			{

				// Restoring the backups and restarting are skipped for new installs and for the
				// manager itself.
				if (Mode != "new" && this.AppName != "Allabex.ServerManager")
				{
					string sApp = System.IO.Path.Combine(PhisPathReal, "adminsettings.ksbak");
					if (File.Exists(sApp))
						try
						{
							File.Copy(sApp, sApp.Replace("ksbak", "json"), true);
						}
						catch (Exception)
						{
						}

					sApp = System.IO.Path.Combine(PhisPathReal, "appsettings.Production.ksbak");
					if (File.Exists(sApp))
						try
						{
							File.Copy(sApp, sApp.Replace("ksbak", "json"), true);
						}
						catch (Exception)
						{
						}

					if (CategoryName == "WinService")
						WinService.StartStopService(Path, new[] { Name }, true);
					else AppPoolStart();
				}
				try
				{
					Utils.DeleteDirectory(FolderUnziped);
				}
				catch (Exception e2)
				{
					Errors += String.Format("<b>Ошибка удаления временного каталога {0}</b><br>{1}<br>", FolderUnziped, e2.Message);
				}

				try
				{
					// A new install gets its IIS application and pool only after the files are in
					// place. Any failure is recorded, not thrown.
					if (Mode == "new")
					{
						CreateVDir(srvName, siteName, Path, PhisPath);
						if (!Utils.IsStringEmpty(AppPool)) SetApplicationPool(AppPool);
					}
				}
				catch (Exception e)
				{
					Errors += String.Format("<b>Создание приложения IIS и установка пула завершилось с ошибкой. site: {0}, path: {1}</b><br>{2}<br>", siteName, Path, e.Message);
				}

					// Always returns empty. Problems are reported through Errors, which ExecScript
					// returns.
					return "";
				}
			}

		/// <summary>
		/// Checks for install.bat through PhisPathReal but runs it by PhisPath on srvName, the path
		/// as the target machine sees it. Returns every error collected so far.
		/// </summary>
		public string ExecScript()
		{
			if (File.Exists(PhisPathReal + @"\install.bat"))
			{
				try
				{
					Utils.RemoteExec(PhisPath + @"\install.bat", srvName);
				}
				catch (Exception e)
				{
					Errors = Errors + "Ошибка выполнения install.bat. " + e.Message + "<br>";
				}
			}
			return Errors;
		}
		/// <summary>
		/// Opens its own ServerManager, local or remote by srvName, and uses "Default Web Site"
		/// when no site name is given. It adds an application whose root virtual directory points
		/// at PhisPath and commits. Any failure is rethrown as HTML text.
		/// </summary>
		public static void CreateVDir(string srvName, string siteName, string vDir, string PhisPath)
		{
			try
			{
				Microsoft.Web.Administration.ServerManager srv = Utils.IsStringEmpty(srvName) ? new Microsoft.Web.Administration.ServerManager() : Microsoft.Web.Administration.ServerManager.OpenRemote(srvName);
				
				siteName = Utils.IsStringEmpty(siteName) ? "Default Web Site" : siteName;

				var site = srv.Sites[siteName];

				var application = site.Applications.CreateElement();

				application.SetAttributeValue("path", vDir);

				site.Applications.Add(application);

				var vd = application.VirtualDirectories.CreateElement();

				vd.SetAttributeValue("path", "/");
				vd.SetAttributeValue("physicalPath", PhisPath);
				application.VirtualDirectories.Add(vd);
				srv.CommitChanges();
			}
			catch (Exception e1)
			{
				throw new Exception("<b>Ошибка создания виртуального каталога</b><br><br>" + e1.Message, e1);
			}

		}
		/// <summary>
		/// Removes the application at vDir from the site and commits, opening its own ServerManager
		/// as CreateVDir does.
		/// </summary>
		private static void RemoveVDir(string srvName, string siteName, string vDir)
		{
			try
			{
				Microsoft.Web.Administration.ServerManager srv = Utils.IsStringEmpty(srvName) ? new Microsoft.Web.Administration.ServerManager() : Microsoft.Web.Administration.ServerManager.OpenRemote(srvName);
				
				siteName = Utils.IsStringEmpty(siteName) ? "Default Web Site" : siteName;
				var site = srv.Sites[siteName];
				var application = site.Applications[vDir];
				site.Applications.Remove(application);
				srv.CommitChanges();
			}
			catch (Exception e1)
			{
				throw new Exception("<b>Ошибка удаления виртуального каталога</b><br><br>" + e1.Message, e1);
			}
		}

		/// <summary>
		/// Returns null when no log folder is configured. Every file in that folder is read as
		/// UTF-8 and split into blocks on the dashed separator. Blocks shorter than 26 characters,
		/// or containing "LogConfiguration", are skipped.
		/// </summary>
		public List<LogClass> GetLogs()
		{
			ApplicationInfo appInfo = AppSettingsInfo.GetAppSettingsInfo(AppName, srvName);
			string logfolder = appInfo.Logs;
			if (string.IsNullOrEmpty(logfolder))
			{
				return null;
			}
			string currentLogPath = System.IO.Path.Combine(PhisPathReal, logfolder);
			List<LogClass> LogList = new List<LogClass>();
			string[] fileEntries = Directory.GetFiles(currentLogPath);
			foreach (string fileName in fileEntries)
			{
				string text = File.ReadAllText(fileName, Encoding.UTF8);
				
				var dellist = new[] { "--------------------------------------------------" };
				string[] restext = text.Split(dellist, StringSplitOptions.None);
				foreach (string str in restext)
				{
					if (str.Contains("LogConfiguration") || str.Length < 26)
						continue;
					// The first 25 characters hold the date. From character 26 on come
					// space-separated severity, user and thread fields, and the rest is the
					// message. For example, "INFO user1 T1 Started" yields INFO, user1 and T1.
					string logDate = str.Substring(0, 25).TrimStart();
					string[] arrayField = str.Substring(26).TrimStart().Split(' ');
					string severity = arrayField[0];
					string userName = arrayField[1];
					string thread = arrayField[2];
					string message = str.Substring(26).TrimStart().Substring(severity.Length + userName.Length + thread.Length + 2);
					LogList.Add(new LogClass { EventDate = Utils.DateTimeByValue(logDate), Severity = severity, UserName = userName, Thread = thread, Message = message });
				}
			}
			return LogList;
		}

		/// <summary>
		/// Counts this node once in both node totals. In each neighbor's categories on the same
		/// site, the first application with the exact path adds a node, and a further one to the
		/// version count if its version matches. Two neighbors both hosting it, one at the same
		/// version, give "3_2_2". Paths not in the cluster list give "1_1_1".
		/// </summary>
		string GetClusterInfo(string path, string version, string categorySiteName)
		{
			if (Cluster.Current.AppList.Contains(path.Trim('/')))
			{
				int totalServers = Cluster.Current.Neighbors.Count;
				int totalNodes = 1;
				int versNodes = 1;
				foreach (var cl in Cluster.Current.NeighborsSitesInfo)
				{
					var cats = cl.Value;
					if (cats != null)
					{
						foreach (var cat in cats)
						{
							if (cat.Site != categorySiteName) continue;
							foreach (var app in cat.AppSites)
								if (String.Equals(app.Path, path))
								{
									totalNodes++;
									if (!String.Equals(app.Version, version)) break;
									versNodes++;
									break;
								}
						}
					}
				}
				return String.Format("{0}_{1}_{2}", totalNodes, totalServers, versNodes);
			}

			return "1_1_1";
		}

		

	} //Приложение
  

} //пространство имен ServerManager
