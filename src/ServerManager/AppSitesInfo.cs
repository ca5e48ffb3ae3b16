using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using Microsoft.Web.Administration;
using Upd;

namespace ServerManager
{
	/// <summary>
	/// The configured categories with what each holds: a category of type WinService its Windows
	/// services, any other the applications of its IIS site that AppSettingsInfo recognises.
	/// </summary>
	public class AppSitesInfo
	{
		public List<Category> Categories { get; set; }

		public AppSitesInfo()
		{
			appInfo info = AppSettingsInfo.GetAppSettingsInfo();
			Categories = info.CategoriesInfo.Select((categoryInfo, idx) => Fill(getCatProp(idx, null), categoryInfo, info, null)).ToList();
		}

		/// <summary>
		/// The category of Windows services (by name, or the first of type WinService) with its
		/// services on the server (by default the category's), or only the named one.
		/// </summary>
		public static Category GetWinServices(string name, string server, string svcName)
		{
			appInfo info = AppSettingsInfo.GetAppSettingsInfo();
			int idx = info.CategoriesInfo.ToList().FindIndex(c => name == null ? Utils.IsStringsEqual(c.type, "WinService") : Utils.IsStringsEqual(c.name, name));
			if (idx < 0)
				throw new Exception(string.Format("Не найдена категория служб Windows [{0}]", name));
			return Fill(getCatProp(idx, server), info.CategoriesInfo[idx], info, svcName);
		}

		/// <summary>
		/// The category's properties without its applications; server, when given, replaces its path.
		/// </summary>
		public static Category getCatProp(int idx, string server)
		{
			appInfo info = AppSettingsInfo.GetAppSettingsInfo();
			var category = new Category(info.CategoriesInfo[idx], info) { idx = idx };
			if (server != null)
				category.Path = server;
			return category;
		}

		static Category Fill(Category category, CategoryInfo categoryInfo, appInfo info, string svcName)
		{
			if (Utils.IsStringsEqual(category.Type, "WinService"))
			{
				string scope = Utils.IsLocal(category.Path) ? @"root\cimv2" : string.Format(@"\\{0}\root\cimv2", category.Path);
				using (var searcher = new ManagementObjectSearcher(new ManagementScope(scope), new SelectQuery("select * from Win32_Service")))
				{
					foreach (ManagementObject service in searcher.Get())
					{
						string serviceName = service["Name"].ToString();
						string exe = Path.GetFileName(WinService.NormalizePath(service["PathName"].ToString()));
						if (svcName != null && !Utils.IsStringsEqual(svcName, serviceName))
							continue;
						ApplicationInfo app = (categoryInfo.appIDs ?? new string[0]).Select(info.AppByID)
							.FirstOrDefault(a => a != null && Utils.IsStringsEqual(a.dllVersion.Split('|')[0], exe));
						if (app == null)
							continue;
						app.urlupd = info.urlupd;
						category.WinServices.Add(new WinService(app, serviceName, category.Path));
					}
				}
				return category;
			}

			var srv = Utils.IsStringEmpty(category.Path) ? new Microsoft.Web.Administration.ServerManager() : Microsoft.Web.Administration.ServerManager.OpenRemote(category.Path);
			Site site = srv.Sites[category.Site];
			if (site == null)
				throw new Exception(string.Format("Не найден сайт [{0}] категории [{1}]", category.Site, category.Name));
			foreach (Microsoft.Web.Administration.Application application in site.Applications)
			{
				var appSite = new AppSite(srv, application, category, category.Site);
				if (appSite.ID != null)
					category.AppSites.Add(appSite);
			}
			return category;
		}
	}
}
