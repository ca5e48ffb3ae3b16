/*
 * Category holds one category's deployment settings: its name, server path, IIS site, type,
 * update-service URL and folder for new applications, plus lists of its IIS application sites and
 * Windows services. The constructor builds these settings from configuration data and fills in
 * defaults. Two static methods act on a category found by name through AppSettingsInfo.
 * AvailableUpdateVersions asks the update service which versions of each of the category's
 * applications exist. RemoveAppSites deletes IIS applications and their folders. Both throw when
 * the category name is unknown.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Collections.Generic;
using ICSharpCode.SharpZipLib.GZip;
using Allabex.WCF.Common;
using Allabex.WCF.UpdateService.Client;
using Allabex.WCF.UpdateService.Common;
using Microsoft.Web.Administration;
using Allabex.WCF.UpdateService.Common.DTO;
using ServerManager;

namespace Upd
{
    public class Category
    {
        public int idx { get; set; }
        public string Path { get; set; }
        public string PathToCreate { get; set; }
        public string Name { get; set; }
        public string UrlUpd { get; set; }

        public string Site { get; set; }
        public string Type { get; set; }
        public List<AppSite> AppSites { get; set; }
        public List<ServerManager.WinService> WinServices { get; set; }

        /// <summary>
        /// For a neighbour's categories, read back from its JSON.
        /// </summary>
        public Category()
        {
        }

        /// <summary>
        /// Fallbacks are resolved once here. PathToCreate takes the category's value, then the
        /// application's, then a fixed wwwroot path. Site defaults to "Default Web Site". Both
        /// lists start empty.
        /// </summary>
        public Category(CategoryInfo categoryInfo, appInfo appInfo)
        {
            Name = categoryInfo.name;
            Path = categoryInfo.path;
            Type = categoryInfo.type;
            UrlUpd = appInfo.urlupd;
            AppSites = new List<AppSite>();
            WinServices = new List<ServerManager.WinService>();
            PathToCreate = !Utils.IsStringEmpty(categoryInfo.pathToCreate) ? categoryInfo.pathToCreate : !Utils.IsStringEmpty(appInfo.pathToCreate) ? appInfo.pathToCreate : @"c:\\inetpub\wwwroot";
            Site = !Utils.IsStringEmpty(categoryInfo.Site) ? categoryInfo.Site : "Default Web Site";
        }

        /// <summary>
        /// Returns one entry for each application of the category that has at least one version on
        /// the update server. Applications with no versions are skipped, so the list can be shorter
        /// than appIDs. An unknown application ID throws.
        /// </summary>
        public static List<AppVersion> AvailableUpdateVersions(string name, string UrlUpd)
        {
            var categoryV = AppSettingsInfo.GetAppSettingsInfo().CategoriesInfos.ByName(name);

            if (categoryV == null)
                throw new Exception(String.Format("Не найдена категория [{0}] в version.xml", name));

            var AppVersions = new List<AppVersion>();
            ConnectionParams connectionParamsUpd = new ConnectionParams(UrlUpd);
            // One service connection is opened for all the applications and is disposed after the
            // loop.
            using (var UpdService = new UpdateService(connectionParamsUpd))
            {
                foreach (var appID in categoryV.appIDs)
                {
                    var appV = AppSettingsInfo.GetAppSettingsInfo().AppByID(appID);
                    if (appV == null)
                        throw new Exception(String.Format("Не найденот приложение по ID [{0}] в version.xml", appID));   
            
                    var appVersions = UpdService.GetAvailableUpdateVersions(appV.update);

                    if(appVersions.Count == 0)
                        continue;

                    // Sorting and then reversing puts the versions in descending order, so element
                    // 0 is taken as the latest. The version strings are compared as versions.
                    appVersions.Sort((a, b) => new Version(a).CompareTo(new Version(b)));
                    // Example: "1.2", "1.10" and "1.9" sort as versions to 1.2, 1.9, 1.10, and
                    // after the reverse 1.10 comes first. A plain string sort would have put "1.9"
                    // first. A string that is not a valid version makes the Version constructor
                    // throw.
                    appVersions.Reverse();

                    var lastVersion = appVersions[0];       //последняя версия продукт
                    var appVersion = new AppVersion { label = appV.name, value = lastVersion, key = appV.update };
                    appVersion.Versions = new List<string[]>();
                    foreach (var version in appVersions)    //Все доступные версии продукта
                    {
                        // Each version goes in as a pair of the same string, e.g. ["1.10",
                        // "1.10"].
                        appVersion.Versions.Add(new[] { version, version });
                    }
                    AppVersions.Add(appVersion);
                }
            }
            return AppVersions;
        } 

        /// <summary>
        /// strPaths is a comma-separated list of IIS application paths within the category's site.
        /// A path with no matching application is ignored.
        /// </summary>
        public static void RemoveAppSites(string name, string strPaths)
        {
            var categoryV = AppSettingsInfo.GetAppSettingsInfo().CategoriesInfos.ByName(name);

            if (categoryV == null)
                throw new Exception(String.Format("Не найдена категория [{0}] в version.xml", name));

            // Empty entries, as in "a,,b", are skipped by the check below. Entries are not
            // trimmed.
            string[] paths = strPaths.Split(',');
            foreach (string path in paths)
            {
                if (!Utils.IsStringEmpty(path))
                {
                    // An empty category path uses the local IIS configuration. Any other value is
                    // passed to OpenRemote as the server name. A new manager is opened for each
                    // path.
                    var serverManager = Utils.IsStringEmpty(categoryV.path) ? new Microsoft.Web.Administration.ServerManager() : Microsoft.Web.Administration.ServerManager.OpenRemote(categoryV.path);
                    var site = serverManager.Sites[categoryV.Site];
                    var apps = site.Applications;
                    var Application = apps.FirstOrDefault(p => Utils.IsStringsEqual(path, p.Path));

                    if (Application != null)
                    {
                        // The folder is taken from the application's first virtual directory and
                        // passed to Utils.RealFolder together with the category path.
                        var appFolder = Utils.RealFolder(Application.VirtualDirectories[0].PhysicalPath, categoryV.path);
                        if (Directory.Exists(appFolder))
                        {
                            Directory.Delete(appFolder, true);               //remove Folder
                        }
                        // The folder is deleted before the IIS application is removed. If the
                        // delete throws, the application stays registered. Changes are committed
                        // separately for each path.
                        site.Applications.Remove(Application);                                    //remove Application
                        serverManager.CommitChanges();   
                    }
                }
            }
        }
    }
}
