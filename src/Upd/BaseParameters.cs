/*
 * Reads a web application's web.config into a configuration object, writes edited parameters back,
 * loads update settings and manages Windows services. GetWebConfigInfo folds label comments into
 * their add elements before deserializing. Save edits appSettings and SystemSettings entries as
 * text and hands other groups to ConfigSectionWithAdds sections, which regenerate their content.
 * AppSettingsInfo reads applications.xml and usercategory.xml once per session through Cache and
 * matches IIS applications to entries by checking for their files. WinService reads a service
 * through WMI, compares its file version with the last one the update service offers, and starts,
 * stops or removes services locally or on a named server.
 */
namespace Upd
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Web;
    using System.Xml.Serialization;
    using Microsoft.Web.Administration;
    using ServerManager;

    using Application = Microsoft.Web.Administration.Application;

    /// <summary>
    /// Static helpers that work on web.config as text: one parses it into a configuration, the
    /// other writes parameter edits back into the file.
    /// </summary>
    public class WebConfigProcessor
    {
        /// <summary>
        /// Empty text gives a new, empty configuration instead of an error. Any parse failure is
        /// rethrown with the whole preprocessed text and the parser's message.
        /// </summary>
        public static configuration GetWebConfigInfo(string path)
        {
            string cfgStr = Utils.GetTextFromFile(path);
            if (Utils.IsStringEmpty(cfgStr))
            {
                return new configuration();
            }
            try
            {
                // Renaming the xmlns attribute takes the elements out of the default namespace, so
                // XmlSerializer, whose types here declare no namespace, can match them.
                cfgStr = cfgStr.Replace("<configuration xmlns=", "<configuration noneed=");
                // A label comment after an add becomes attributes of that add: '<add key="a"
                // value="b"/> <!-- label="L" x/>-->' turns into '<add key="a" value="b" label="L"
                // x/>-->' here, and the next line makes it '<add key="a" value="b" label="L" />'.
                cfgStr = System.Text.RegularExpressions.Regex.Replace(cfgStr, @"/>[\r\t\s\n]*<!-- label=", " label=");
                cfgStr = cfgStr.Replace(@"x/>-->", "/>");

                return configuration.FromXml(cfgStr);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("GetWebConfigInfo: Ошибка десериализации XML строки : {0} [{1}]", cfgStr, ex.Message));
            }
        }

        /// <summary>
        /// Returns without writing when the app, its parameter list, its unzipped folder or the
        /// web.config text is missing or empty. Otherwise the file is written once at the end, even
        /// when no parameter matched.
        /// </summary>
        public static void Save(AppSite app)
        {
            if (app == null)
            {
                return;
            }

            if (app.Params == null)
            {
                return;
            }

            if (app.Params.Count == 0)
            {
                return;
            }

            if (Utils.IsStringEmpty(app.FolderUnziped))
            {
                return;
            }

            string webConfigPath = string.Format("{0}/web.config", app.FolderUnziped);
            string strWebConfig = Utils.GetTextFromFile(webConfigPath);

            if (Utils.IsStringEmpty(strWebConfig))
            {
                return;
            }

            // Sections whose content is regenerated after the loop, one per section name, kept in
            // the order they are first met.
            List<ConfigSectionWithAdds> modifiedSections = new List<ConfigSectionWithAdds>();

            foreach (var addItem in app.Params)
            {
                switch (addItem.group)
                {
                    case "appSettings":
                    case "SystemSettings":
                    {
                        // Entries from appSettings carry isAppSetting, which appSettings.Adds
                        // sets, and use the lowercase attribute names. SystemSettings entries use
                        // capitalized Key and Value.
                        string keyName = addItem.isAppSetting ? "key" : "Key";
                        string valueName = addItem.isAppSetting ? "value" : "Value";

                        // Only the first ordinal match is edited, and a key absent from the text
                        // leaves the parameter ignored. Example: key Timeout in appSettings is
                        // sought as '<add key="Timeout"'; the closing quote keeps a key such as
                        // Time from matching it.
                        int aIdx = strWebConfig.IndexOf(string.Format("<add {0}=\"{1}\"", keyName, addItem.key), StringComparison.Ordinal);
                        if (aIdx == -1)
                        {
                            continue;
                        }

                        // The search starts at the matched add and finds its own "/>". Everything
                        // from that "/>" on is kept, so a label comment after the element is
                        // preserved. Only the key and value attributes are rewritten, the value
                        // XML-escaped.
                        System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(strWebConfig.Substring(aIdx), @"/>");
                        // m.Index is relative to aIdx, because the match ran on the substring that
                        // starts there.
                        int aFirst = m.Index;

                        // Example: value a<b gives '<add key="Timeout" value="a&lt;b"', followed
                        // by the original '/>' and everything after it.
                        strWebConfig = string.Format("{0}{1}{2}",
                                                     strWebConfig.Substring(0, aIdx),
                                                     string.Format("<add {0}=\"{1}\" {2}=\"{3}\"",
                                                                   keyName,
                                                                   addItem.key,
                                                                   valueName,
                                                                   System.Security.SecurityElement.Escape(addItem.value)),
                                                     strWebConfig.Substring(aIdx + aFirst));

                        // Text-edited groups skip the reparse and the section handling below.
                        continue;
                    }
                }

                // The text is parsed again for every parameter, so each parse sees the edits
                // already made in this loop. The default namespace is renamed away, as on read.
                var webConfig = configuration.FromXml(strWebConfig.Replace("<configuration xmlns=", "<configuration noneed="));

                if (webConfig == null)
                {
                    continue;
                }

                ConfigSectionWithAdds section = null;

                // Other groups map to a section object of the freshly parsed config. Groups not
                // listed here, and Storages parameters whose label names no chain, leave section
                // null and have no effect.
                switch (addItem.group)
                {
                    case "HandlerServices":
                        section = webConfig.HandlerServices.Services;
                        break;
                    case "DatabaseList":
                        section = webConfig.DatabaseList.Databases;
                        break;
                    case "Storages":
                        section = webConfig.Storages.FindChain(addItem);
                        break;
                }

                if (section != null)
                {
                    // A section is registered once per section name, and its new content is every
                    // parameter of the same group. Later parameters of that group add nothing
                    // here.
                    if (!modifiedSections.Any(s => string.Equals(s.Description.SectionName, section.Description.SectionName)))
                    {
                        section.FoundOldAdds = app.Params.FindAll(a => string.Equals(addItem.group, a.group));
                        modifiedSections.Add(section);
                    }
                }
            }

            // Each section replaces its own block in turn, so later replacements work on text that
            // already holds the earlier ones.
            foreach (var section in modifiedSections)
            {
                strWebConfig = section.ReplaceContent(strWebConfig);
            }

            Utils.SaveTextToFile(webConfigPath, strWebConfig);
        }
    }

    /// <summary>
    /// XmlSerializer view of web.config, whose root element name comes from the class name. Only
    /// the listed sections are mapped; the serializer skips other elements.
    /// </summary>
    [Serializable]
    public class configuration
    {
        /// <summary>
        /// Lists built on first access to All and Extended and never rebuilt, so later changes to
        /// the section fields do not show in them.
        /// </summary>
        private List<add> m_all;
        private List<add> m_extended;

        [XmlElement(ElementName = "appSettings")]
        public appSettings Apps;

        [XmlElement(ElementName = "SystemSettings")]
        public sysSettingsSection Syss;

        [XmlElement(ElementName = "HandlerServices")]
        public HandlerServices HandlerServices;

        [XmlElement(ElementName = "DatabaseList")]
        public DatabaseList DatabaseList;

        [XmlElement(ElementName = "ViewCache")]
        public Storage ViewCache;

        [XmlElement(ElementName = "SessionStorage")]
        public Storage SessionStorage;

        [XmlElement(ElementName = "UserNameStorage")]
        public Storage UserNameStorage;

        [XmlElement(ElementName = "OutcomeStorage")]
        public Storage OutcomeStorage;

        [XmlIgnore]
        public List<add> All
        {
            get
            {
                if (m_all == null)
                {
                    // SystemSettings entries come before appSettings ones, which decides ByKey
                    // when a key appears in both.
                    m_all = new List<add>();
                    if (Syss != null)
                    {
                        m_all.AddRange(Syss.Adds.ToList());
                    }

                    if (Apps != null)
                    {
                        m_all.AddRange(Apps.Adds.ToList());
                    }
                }

                return m_all;
            }
        }

        [XmlIgnore]
        public List<add> Extended
        {
            get
            {
                if (m_extended == null)
                {
                    // Databases come first, then handler services, then storage chains.
                    m_extended = new List<add>();

                    if (DatabaseList != null && DatabaseList.Databases != null)
                    {
                        m_extended.AddRange(DatabaseList.Databases.Adds);
                    }

                    if (HandlerServices != null && HandlerServices.Services != null)
                    {
                        m_extended.AddRange(HandlerServices.Services.Adds);
                    }

                    // Chains follow the order given by Storages: ViewCache, SessionStorage,
                    // UserNameStorage, OutcomeStorage. Missing storages and chains are skipped.
                    foreach (Storage storage in Storages.Where((storage) => storage != null && storage.Chain != null))
                    {
                        m_extended.AddRange(storage.Chain.Adds);
                    }
                }

                return m_extended;
            }
        }

        [XmlIgnore]
        public List<add> Labeled
        {
            get
            {
                // Built fresh from All on each call. An entry counts when its label is not empty,
                // for instance a label folded in from a comment by GetWebConfigInfo.
                return All.FindAll(a => !Utils.IsStringEmpty(a.label));
            }
        }

        public add ByKey(string key)
        {
            // First entry of All whose key matches, or null when none does.
            return All.Find(a => Utils.IsStringsEqual(a.key, key));
        }

        /// <summary>
        /// Expects text with the default namespace already renamed, as GetWebConfigInfo and Save
        /// both do before calling it.
        /// </summary>
        public static configuration FromXml(string strCfg)
        {
            StringReader strCfgReader = new StringReader(strCfg);

            XmlSerializer serializer = new XmlSerializer(typeof(configuration));

            return serializer.Deserialize(strCfgReader) as configuration;
        }

        [XmlIgnore]
        public StoragesList Storages
        {
            get
            {
                // A new list on every call, holding the four storage fields in fixed order, null
                // ones included, so callers filter out nulls.
                return new StoragesList()
                {
                    ViewCache,
                    SessionStorage,
                    UserNameStorage,
                    OutcomeStorage
                };
            }
        }
    }

    /// <summary>
    /// Maps the add children of the appSettings element.
    /// </summary>
    [Serializable]
    public class appSettings
    {
        [XmlElement(ElementName = "add")]
        public add[] add;

        [XmlIgnore]
        public add[] Adds
        {
            get
            {
                // Each read fills the capitalized copies, marks the entries as appSettings and
                // sets isAppSetting, which Save uses to pick the lowercase attribute names. With
                // no add elements an empty array is returned.
                foreach (var a in add ?? new add[0])
                {
                    a.Key = a.key;
                    a.Value = a.value;
                    a.isAppSetting = true;
                    a.group = "appSettings";
                }

                return add ?? new add[0];
            }
        }
    }

    /// <summary>
    /// An add entry that also carries an update URL and version rows, each row a string array.
    /// </summary>
    public class AppVersion : add
    {
        public string UrlUpd { get; set; }

        public List<string[]> Versions { get; set; }
    }

    public class ServersTree
    {
        public string text;
        public short leaf;
        public bool expanded;
        public string icon;
        public string x_server;
        public string x_sid;
        public List<ServersTree> children;
    }

    public class UtilsConvert
    {
        /// <summary>
        /// Serializes to JSON through Newtonsoft.Json, passing the three data set, table and row
        /// converters.
        /// </summary>
        public static string ConvertJsonNS(object obj)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(obj, new Newtonsoft.Json.Converters.DataSetXConverter(), new Newtonsoft.Json.Converters.DataTableXConverter(), new Newtonsoft.Json.Converters.DataRowXConverter());
        }
    }

    public class AppSettingsInfo
    {
        /// <summary>
        /// The result is cached per session under "appInfo", so the XML files are read once per
        /// session. A failure is not cached, and the next call tries again.
        /// </summary>
        public static appInfo GetAppSettingsInfo()
        {
            if (Cache.Get("appInfo") != null)
            {
                return Cache.Get("appInfo") as appInfo;
            }

            // The directory of the current request is mapped, then "\Handlers" is replaced by a
            // backslash so that calls from the Handlers folder read the Settings folder beside it.
            // 'C:\site\Handlers' becomes 'C:\site\'.
            string pr = HttpContext.Current.Server.MapPath(string.Empty).Replace("\\Handlers", "\\");

            string strAppCfg = Utils.GetTextFromFile(pr + "\\Settings\\applications.xml");
            string strUsrCfg = Utils.GetTextFromFile(pr + "\\Settings\\usercategory.xml");

            try
            {
                StringReader strAppReader = new StringReader(strAppCfg);
                XmlSerializer serializerApps = new XmlSerializer(typeof(appInfo));

                appInfo info = serializerApps.Deserialize(strAppReader) as appInfo;

                StringReader strUsrReader = new StringReader(strUsrCfg);
                // usercategory.xml is optional. When it has text, the categories read from
                // applications.xml are replaced by an empty list, and then the categories from the
                // user file are appended.
                if (!Utils.IsStringEmpty(strUsrCfg))
                {
                    XmlSerializer serializerUsrs = new XmlSerializer(typeof(userCategories));
                    userCategories usrInfo = serializerUsrs.Deserialize(strUsrReader) as userCategories;

                    info.CategoriesInfos = new CategoriesInfos()
                    {
                        CategoriesInfo = new CategoryInfo[] { }
                    };

                    if (usrInfo != null && (usrInfo.CategoriesInfo != null && usrInfo.CategoriesInfo.Length > 0))
                    {
                        info.CategoriesInfos.Add(usrInfo.CategoriesInfo);
                    }
                }

                strUsrReader.Close();
                strAppReader.Close();

                Cache.Set(info, "appInfo");

                return info;
            }
            catch (Exception ex)
            {
                // The outer message carries the parser's message first and the inner exception
                // text in brackets.
                throw new Exception(string.Format("GetAppSettingsInfo: Ошибка десериализации XML строки : {1} [{0}]",
                                                  ex.InnerException,
                                                  ex.Message));
            }
        }

        /// <summary>
        /// The configured application whose update code is appName, or null. The settings are the
        /// same for every server.
        /// </summary>
        public static ApplicationInfo GetAppSettingsInfo(string appName, string server)
        {
            // Only the first entry whose update field matches is returned.
            return GetAppSettingsInfo().ApplicationsInfo.FirstOrDefault(a => Utils.IsStringsEqual(a.update, appName));
        }

        /// <summary>
        /// Returns null for the site root application, and also when no untyped entry has both of
        /// its files in the application's folder.
        /// </summary>
        public static ApplicationInfo GetAppSettingsInfo(Application application, string pathIIS)
        {
            if (Utils.IsStringsEqual(application.Path, "/"))
            {
                return null;
            }

            // Only the first virtual directory's physical path is used.
            string appPath = application.VirtualDirectories[0].PhysicalPath;

            // For a remote server the drive path becomes an admin share: pathIIS srv1 and
            // 'D:\Sites\App' split at ':' into 'D' and '\Sites\App', giving
            // '\\srv1\D$\Sites\App\'. A path that already contains '$' is kept as it is.
            appPath = !Utils.IsStringEmpty(pathIIS) && appPath.IndexOf('$') <= -1
                          ? string.Format(@"\\{0}\{1}${2}\",
                                          pathIIS, appPath.Split(':')[0], appPath.Split(':')[1])
                          : appPath;

            foreach (ApplicationInfo app in GetAppSettingsInfo().ApplicationsInfo)
            {
                // Entries with a type attribute are never matched against IIS applications here.
                if (app.type != null)
                {
                    continue;
                }

                // The files checked are the first '|'-separated part of dllVersion and root, both
                // taken relative to the application folder. For 'bin\a.dll|x' the first file is
                // 'bin\a.dll'.
                string fle1 = string.Format(@"{0}\{1}", appPath, app.dllVersion.Split('|')[0]);
                string fle2 = string.Format(@"{0}\{1}", appPath, app.root);

                if (File.Exists(fle1) && File.Exists(fle2))
                {
                    // The matching entry is updated in place with the folder and the global update
                    // URL before it is returned.
                    app.pathIIS = appPath;
                    app.urlupd = GetAppSettingsInfo().urlupd;

                    return app;
                }
            }

            return null;
        }
    }

    [Serializable]
    public class userCategories
    {
        [XmlElement(ElementName = "Categories")]
        public CategoriesInfos CategoriesInfos;

        public CategoryInfo[] CategoriesInfo
        {
            get { return CategoriesInfos.CategoriesInfo; }
        }
    }

    [Serializable]
    public class appInfo
    {
        [XmlAttribute] public string urlupd;

        [XmlAttribute] public string pathToCreate;

        [XmlElement(ElementName = "Applications")]
        public ApplicationsInfos ApplicationsInfos;

        public CategoriesInfos CategoriesInfos;

        public CategoryInfo[] CategoriesInfo
        {
            get { return CategoriesInfos.CategoriesInfo; }
        }

        public ApplicationInfo[] ApplicationsInfo
        {
            get { return ApplicationsInfos.ApplicationsInfo; }
        }

        /// <summary>
        /// First application whose id matches, or null when none does.
        /// </summary>
        public ApplicationInfo AppByID(string id)
        {
            return ApplicationsInfo.FirstOrDefault(a => Utils.IsStringsEqual(a.id, id));
        }
    }

    [Serializable]
    public class ApplicationsInfos
    {
        [XmlAttribute] public string name;

        [XmlAttribute] public string id;
        [XmlElement(ElementName = "app")] public ApplicationInfo[] ApplicationsInfo;
    }

    [Serializable]
    public class ApplicationInfo
    {
        [XmlAttribute] public string id;
        [XmlAttribute] public string name;
        [XmlAttribute] public string pathIIS;
        [XmlAttribute] public string urlupd;
        [XmlAttribute] public string type;

        [XmlElement(ElementName = "root")]
        public string root;

        [XmlElement(ElementName = "dllVersion")]
        public string dllVersion;

        [XmlElement(ElementName = "update")]
        public string update;

        [XmlAttribute] public string Temp;
        [XmlAttribute] public string AppType;
        [XmlAttribute] public string Logs;
        [XmlAttribute] public string Config;
    }

    [Serializable]
    public class CategoriesInfos
    {
        [XmlElement(ElementName = "cat")] public CategoryInfo[] CategoriesInfo;

        /// <summary>
        /// First category whose name matches, or null when none does.
        /// </summary>
        public CategoryInfo ByName(string name)
        {
            foreach (CategoryInfo info in CategoriesInfo)
            {
                if (Utils.IsStringsEqual(info.name, name))
                {
                    return info;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a new array in which the existing categories stay first, followed by the new
        /// ones.
        /// </summary>
        public void Add(CategoryInfo[] elements)
        {
            List<CategoryInfo> cur = CategoriesInfo.ToList();
            cur.AddRange(elements.ToList());

            CategoriesInfo = cur.ToArray();
        }
    }

    [Serializable]
    public class CategoryInfo
    {
        [XmlAttribute]
        public string name;

        [XmlAttribute]
        public string path;

        [XmlAttribute]
        public string pathToCreate;

        [XmlAttribute]
        public string type;

        [XmlAttribute]
        public string site;

        [XmlElement(ElementName = "app_id")]
        public string[] appIDs;

        public string Site
        {
            // An empty site attribute falls back to "Default Web Site".
            get { return Utils.IsStringEmpty(site) ? "Default Web Site" : site; }
        }
    }

    /// <summary>
    /// Stores values in the current ASP.NET session, so each session keeps its own copies and
    /// callers need a request that has session state.
    /// </summary>
    public class Cache
    {
        public static void Set(object obj, string cacheKey)
        {
            HttpContext.Current.Session[cacheKey] = obj;
        }

        public static object Get(string cacheKey)
        {
            return HttpContext.Current.Session[cacheKey];
        }
    }

    /// <summary>
    /// One Windows service of a configured application, filled from WMI by the three-argument
    /// constructor. The parameterless constructor leaves every property null.
    /// </summary>
    public class WinService
    {
        public string Name { get; set; }
        public string AppName { get; set; }
        public string Type { get; set; }
        public string CategoryName { get; set; }
        public string RunAS { get; set; }
        public string State { get; set; }
        public string Status { get; set; }
        public string PhisPath { get; set; }
        public string PhisPathReal { get; set; }
        public string PathToCreate { get; set; }
        public string Version { get; set; }
        public string CurrVersion { get; set; }
        public string UrlUpd { get; set; }
        public string SvcID { get; set; }
        public string FolderUnziped { get; set; }
        public string Img_update { get; set; }

        private string dllPath { get; set; }
        private ApplicationInfo App { get; set; }
        private CategoryInfo m_categoryInfo { get; set; }

        private CategoryInfo categoryInfo
        {
            // Looked up by CategoryName among the settings categories on first use and then kept.
            // An unknown name throws.
            get
            {
                if (Utils.IsStringEmpty(m_categoryInfo))
                {
                    CategoryInfo category = AppSettingsInfo.GetAppSettingsInfo().CategoriesInfos.ByName(CategoryName);
                    if (category == null)
                    {
                        throw new Exception(string.Format("Не найдена категория [{0}] в version.xml",
                                                          CategoryName));
                    }

                    m_categoryInfo = category;
                }

                return m_categoryInfo;
            }
        }

        public WinService()
        {
        }

        /// <summary>
        /// When GetWMI returns null, construction stops early and every property stays null.
        /// </summary>
        public WinService(ApplicationInfo app, string svcName, string srvName)
        {
            System.Management.ManagementObject wmi = GetWMI(svcName, srvName);

            if (wmi == null)
            {
                return;
            }

            App = app;
            // The executable path is cut out of the service command line; its folder is then
            // resolved to a real path for the server.
            string pathname = NormalizePath(wmi["PathName"].ToString());

            PhisPath = Path.GetDirectoryName(pathname);
            dllPath = Path.GetFullPath(pathname);
            PhisPathReal = Utils.RealFolder(PhisPath, srvName);
            Type = app.name;
            UrlUpd = app.urlupd;
            AppName = app.update;
            SvcID = wmi["ProcessId"].ToString();
            Name = wmi["Name"].ToString();
            RunAS = wmi["StartName"].ToString();
            State = wmi["State"].ToString();
            Status = wmi["Status"].ToString();
            // Version is the installed file's version, and CurrVersion is the last one the update
            // service lists.
            Version = GetAppVersion();
            CurrVersion = GetAppCurrVersion();

            // The update image is 'galka.png' when the versions are equal or none is offered.
            // Otherwise the parsed versions decide.
            if (Version == CurrVersion || CurrVersion == "-" || Utils.IsStringEmpty(CurrVersion))
            {
                Img_update = "galka.png";
                return;
            }

            try
            {
                Version ver1 = new Version(Version);

                try
                {
                    Version ver2 = new Version(CurrVersion);

                    if (ver1 >= ver2)
                    {
                        Img_update = "galka.png";
                    }
                    else
                    {
                        Img_update = "down.png";
                    }
                }
                catch
                {
                    Img_update = "galka.png";
                }
            }
            catch
            {
                Img_update = "down.png";
            }
        }

        /// <summary>
        /// Prepares a value for a quoted WQL string by doubling backslashes and escaping quotes, so
        /// a'b becomes a\'b.
        /// </summary>
        private static string EscapeWql(string value)
        {
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        private static System.Management.ManagementObject GetWMI(string svcName, string srvName)
        {
            // An empty name or "local" means this machine. Any other server is queried at its
            // root\cimv2 namespace, and the first match or null is returned.
            if (!Utils.IsStringEmpty(srvName) && !Utils.IsStringsEqual(srvName, "local"))
            {
                System.Management.ManagementScope scopes = new System.Management.ManagementScope(@"\\" + srvName + @"\root\cimv2");
                System.Management.SelectQuery sQuery = new System.Management.SelectQuery("select * from Win32_Service where name = '" + EscapeWql(svcName) + "'");
                using (System.Management.ManagementObjectSearcher managementObjectSearcher = new System.Management.ManagementObjectSearcher(scopes, sQuery))
                {
                    System.Management.ManagementObjectCollection managementObjectCollection = managementObjectSearcher.Get();

                    foreach (System.Management.ManagementObject managementObject in managementObjectCollection)
                    {
                        return managementObject;
                    }
                }

                return null;
            }
            // Locally the service is bound by its key path and Get loads it, so an unknown name
            // fails there instead of giving null.
            System.Management.ManagementObject wmi = new System.Management.ManagementObject(string.Format("Win32_Service.Name='{0}'",
                                                                 EscapeWql(svcName)));
            wmi.Get();

            return wmi;
        }

        /// <summary>
        /// Returns the first process with that image name, or null. When several instances run, the
        /// first one is not chosen by process id.
        /// </summary>
        private static System.Management.ManagementObject GetWMIProc(string prcName, string srvName)
        {
            if (!Utils.IsStringEmpty(srvName) && !Utils.IsStringsEqual(srvName, "local"))
            {
                System.Management.ManagementScope scopes =
                    new System.Management.ManagementScope(@"\\" + srvName + @"\root\cimv2");
                System.Management.SelectQuery sQuery =
                    new System.Management.SelectQuery("select * from Win32_Process where name = '" + EscapeWql(prcName) + "'");
                using (System.Management.ManagementObjectSearcher managementObjectSearcher
                    = new System.Management.ManagementObjectSearcher(scopes, sQuery))
                {
                    System.Management.ManagementObjectCollection managementObjectCollection = managementObjectSearcher.Get();

                    foreach (System.Management.ManagementObject managementObject in managementObjectCollection)
                    {
                        return managementObject;
                    }
                }

                return null;
            }
            // Locally the process is looked up among Win32_Process too; null when none runs.
            System.Management.SelectQuery query = new System.Management.SelectQuery("select * from Win32_Process where name = '" + EscapeWql(prcName) + "'");
            using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(query))
            {
                foreach (System.Management.ManagementObject managementObject in searcher.Get())
                {
                    return managementObject;
                }
            }

            return null;
        }

        /// <summary>
        /// Example: "\"C:\\Svc\\a.exe\" -x" gives "C:\\Svc\\a.exe". An unquoted path ends at ".exe",
        /// so "C:\\Svc\\a.exe -x" gives the same.
        /// </summary>
        private static string NormalizePath(string rawPath)
        {
            if (rawPath.IndexOf('"') > -1)
            {
                return rawPath.Split('"')[1];
            }

            // Without quotes the path ends right after ".exe", and the +4 keeps the extension. A
            // path with no ".exe " is returned unchanged.
            int args = rawPath.IndexOf(".exe ", StringComparison.OrdinalIgnoreCase);
            return args > -1 ? rawPath.Substring(0, args + 4) : rawPath;
        }

        private string GetAppVersion()
        {
            // Reads the file version of the service's executable in its real folder, taking the
            // file name from the WMI path.
            return System.Diagnostics.FileVersionInfo.GetVersionInfo(PhisPathReal + "\\" + Path.GetFileName(dllPath)).FileVersion;
        }

        private string GetAppCurrVersion()
        {
            var connection = new Allabex.WCF.Common.ConnectionParams(UrlUpd);
            using (var client = new Allabex.WCF.UpdateService.Client.UpdateService(connection))
            {
                // The update service is asked for the versions under App.update. The last entry of
                // the list is taken, and "-" when the list is null or empty.
                List<string> lstver = client.GetAvailableUpdateVersions(App.update);
                return lstver == null || lstver.Count == 0 ? "-" : lstver[lstver.Count - 1];
            }
        }

        /// <summary>
        /// For each name, a running service is stopped only when start is false, and a stopped one
        /// is started only when start is true. Services already in the wanted state are left alone.
        /// </summary>
        public static void StartStopService(string srvName, string[] svcNames, bool start)
        {
            foreach (string s in svcNames)
            {
                System.Management.ManagementObject wmi = GetWMI(s, srvName);

                if (!start && wmi["Started"].Equals(true))
                {
                    wmi.InvokeMethod("StopService", null);
                }
                if (start && wmi["Started"].Equals(false))
                {
                    wmi.InvokeMethod("StartService", null, null);
                }
            }
        }

        /// <summary>
        /// The service is stopped, uninstalled through its own "-u" switch, and its own leftover
        /// process is terminated before the folder, with what it holds, is deleted.
        /// </summary>
        public static void DeleteServices(string srvName, string[] svcNames, bool removeFolder)
        {
            foreach (string s in svcNames)
            {
                System.Management.ManagementObject wmi = GetWMI(s, srvName);
                // The process id is read before stopping, and it then picks out the service's own
                // process among processes with the same name.
                string processId = wmi["ProcessId"].ToString();

                if (wmi["Started"].Equals(true))
                {
                    wmi.InvokeMethod("StopService", null);
                }

                string pathname = NormalizePath(wmi["PathName"].ToString());

                Utils.RemoteExec("\"" + pathname + "\" -u", srvName);

                System.Management.ManagementObject wmiProc = GetWMIProc(Path.GetFileName(pathname), srvName);

                // Only a process whose id matches the one read before stopping is terminated.
                if (wmiProc != null && wmiProc["ProcessId"].ToString() == processId)
                {
                    wmiProc.InvokeMethod("Terminate", null);
                }

                if (removeFolder)
                {
                    // The whole folder is deleted recursively through its real path for the
                    // server.
                    Directory.Delete(Utils.RealFolder(Path.GetDirectoryName(pathname), srvName), true);
                }
            }
        }
    }
}
