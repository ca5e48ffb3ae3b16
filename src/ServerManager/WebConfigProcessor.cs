using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace ServerManager
{
    /// <summary>
    /// Сохранение web.config'а
    /// </summary>
    public class WebConfigProcessor
    {
        /// <summary>
        /// Чтение настроек web.config'а
        /// </summary>
        public static configuration GetWebConfigInfo(string path)
        {
            // An empty or missing file yields an empty configuration instead of an error.
            var strWebConfig = Utils.GetTextFromFile(path);
            if (Utils.IsStringEmpty(strWebConfig)) return new configuration();
            
            //приводим строку в вид с комментариями которые Deserialize воспринимает как свойства
            //эти комментарии правятся в apply.ads.view из модели
            strWebConfig = Regex.Replace(strWebConfig , "/>[\\r\\t\\s\\n]*<!-- label=", " label=");
            //полностью закомментированный хмл привел к строке вида "x/-->"
            strWebConfig = strWebConfig.Replace("x/>-->","/>");

            // The regex pulls a trailing comment of the form /> <!-- label= into the element, so
            // label becomes an attribute that the XmlSerializer reads. The second replace turns an
            // element ending in x/>--> back into a plain />.
            return GetWebConfigInfoFromString(strWebConfig);
        }

        public static configuration GetWebConfigInfoFromString(string strWebConfig)
        {
            try
            {
                // Renaming the xmlns attribute takes the default namespace out, so elements match
                // the serializer's names without a namespace.
                strWebConfig = strWebConfig.Replace("<configuration xmlns=", "<configuration noneed=");
                return configuration.FromXml(strWebConfig);
            }
            catch (Exception ex)
            {
                // The message carries the whole XML text, so it can be long.
                throw new Exception(string.Format("GetWebConfigInfo: Ошибка десериализации XML строки : {0} [{1}]", strWebConfig, ex.Message));
            }
        }

        /// <summary>
        /// Сохранение web.config'а
        /// </summary>
        public static void Save(AppSite app)
        {
            // Each file is edited as text rather than reserialized, so the comments, layout and
            // unknown nodes in it survive.
            if (app == null) return;

            if (app.FileParams == null) return;
            if (app.FileParams.Count == 0) return;

            if (Utils.IsStringEmpty(app.FolderRealNewApp)) return;

            foreach (var pair in app.FileParams)
            {
                var file = pair.Key;
                var parameters = pair.Value;

                var filePath = string.Format("{0}\\{1}", app.FolderRealNewApp, file);

                // Получаем файл
                var fileString = Utils.GetTextFromFile(filePath);

                // An empty file is skipped; later files in FileParams are still written.
                if (Utils.IsStringEmpty(fileString)) continue;
                
                //@note: здесь запись не через объектную сериализацию по учетам что Deserialize делает слишком грубо и это не всегда обратимо, +это будет
                //решением для обновлений в которые эту логику включили новую а к старой настройке не добавили 

                var listSectionsWithChange = new List<ConfigSectionWithAdds>();
                foreach (var @add in parameters)
                {
                    switch(@add.group)
                    {
                        case "appSettings":
                        case "SystemSettings":
                            // appSettings entries use lowercase key/value attributes and
                            // SystemSettings entries use capitalised ones. isAppSetting picks the
                            // form and must match how the add was loaded.
                            var namepart = @add.isAppSetting?"key":"Key";
                            var valuepart = @add.isAppSetting?"value":"Value";
                            // Matching is ordinal and needs exactly one space and double quotes. A
                            // key whose entry is not in the file is skipped, so no new entry is
                            // ever added.
                            var beginIdxApp = fileString.IndexOf(string.Format("<add {0}=\"{1}\"", namepart, @add.key), StringComparison.Ordinal);
                            if (beginIdxApp == -1)
                            {
                                //такой ветки настроек в файле просто еще не было
                                continue;                            
                            }
                            // The tail from the element's own "/>" onward, with the comment that
                            // may follow it, is kept, and everything before it is rewritten. Any
                            // other attributes on the element are therefore dropped. The value is
                            // XML-escaped.
                            var idxApp = Regex.Match(fileString.Substring(beginIdxApp), "/>");
                            {
                                var innerNodepos = idxApp.Index;//общая длина окончания строки записи настройки
                                //часть с завершающим от < по --
                                fileString = string.Format("{0}{1}{2}", 
                                    fileString.Substring(0, beginIdxApp),
                                    string.Format("<add {0}=\"{1}\" {2}=\"{3}\"", namepart, @add.key, valuepart, System.Security.SecurityElement.Escape(@add.Value)),
                                    fileString.Substring(beginIdxApp+innerNodepos));
                            }
                        continue;

                        default:
                            if (!string.IsNullOrEmpty(@add.group))
                            {
                                // The file is reparsed on every grouped parameter, so earlier text
                                // edits in this pass are included.
                                configuration webconfig = GetWebConfigInfoFromString(fileString);
                                if (webconfig != null)
                                {
                                    ConfigSectionWithAdds section = null;
                                    switch (@add.group)
                                    {
                                        case "HandlerServices":
                                            section = webconfig.HandlerServices.Services;
                                        break;

                                        case "DatabaseList":
                                            section = webconfig.DatabaseList.Databases;
                                        break;

                                        case "Storages":
                                            section = webconfig.Storages.FindChain(@add);
                                        break;
                                    }
                                    //кеш
                                    var dbcache = parameters.FindAll(delegate(@add s) { return s.group == "База данных кеша"; });
                                    var idxAppCache = fileString.IndexOf("<cache Type=\"PostgreSql\"", StringComparison.Ordinal);
                                    // Without a PostgreSql cache element only the cache is left
                                    // as it is; the section bookkeeping below still runs.
                                    if (dbcache.Count() > 0 && idxAppCache != -1)
                                    {
                                        var idxAppCache2 = Regex.Match(fileString.Substring(idxAppCache), "/>");
                                        var cacheInternalInner = idxAppCache2.Index;
                                        var server = dbcache.Find(s=>s.key =="CacheServer");
                                        var database = dbcache.Find(s=>s.key =="CacheDatabase");
                                        var userName = dbcache.Find(s=>s.key =="CacheUsername");
                                        var password = dbcache.Find(s=>s.key =="CachePassword");
                                        fileString = string.Format("{0}{1}{2}",
                                            fileString.Substring(0, idxAppCache),
                                            string.Format("<cache Type=\"PostgreSql\" Server=\"{0}\" Database=\"{1}\" Username=\"{2}\" Password = \"{3}\"", System.Security.SecurityElement.Escape(server.value), System.Security.SecurityElement.Escape(database.value), System.Security.SecurityElement.Escape(userName.value), System.Security.SecurityElement.Escape(password.value)),
                                            fileString.Substring(idxAppCache+cacheInternalInner));
                                        //убрать обертку коммента
                                        fileString = fileString.Replace("<!-- ************** Настройка кэша вэб сервера (по умолчанию sqlite) ***********-->", "<!--Настройка кэша вэб сервера-->");
                                        fileString = fileString.Replace("<!-- ************** Настройка кэша вэб сервера (по умолчанию sqlite) ***********", "<!--Настройка кэша вэб сервера-->");
                                        fileString = fileString.Replace("</WebCacheSection>-->","</WebCacheSection>");
                                    }
                                    if (section==null) continue;
                                    // Each section is queued once, by SectionName, and it collects
                                    // every parameter of its group from the first matching add.
                                    if (listSectionsWithChange.Any(s=>string.Equals(s.Description.SectionName, section.Description.SectionName))) continue;
                                    section.FoundOldAdds = parameters.FindAll(a=>string.Equals(@add.group, a.group)); 
                                    listSectionsWithChange.Add(section);
                                }
                            }
                        continue;
                    }
                }

                // Параметры из конфигов по ggroup
                foreach (var section in listSectionsWithChange)
                {
                    // Section rewrites run after all the in-place text edits, in the order the
                    // sections were first seen.
                    fileString = section.ReplaceContent(fileString);
                }

                // Сохранение в файл
                Utils.SaveTextToFile(filePath, fileString);
            }            
        }
    }

    [Serializable]
    public class configuration
    {
        /// <summary>
        /// Both lists are built lazily on first access and then cached. Later changes to the
        /// sections do not show up in All or Extended.
        /// </summary>
        private List<add> m_all;
        private List<add> m_extended;

        /// <summary>
        /// СИстемные настройки 
        /// </summary>
        [XmlElement(ElementName = "appSettings")]
        public appSettings Apps;
        /// <summary>
        /// Системные настройки, в новой версии перешли в SystemSettings, но Apps старый класс для обращений нельзя менять
        /// </summary>
        [XmlElement(ElementName = "SystemSettings")]
        public sysSettingsSection Syss;
        /// <summary>
        /// Сервисы обработчиков.
        /// </summary>
        [XmlElement(ElementName="HandlerServices")]
        public HandlerServices HandlerServices;
        /// <summary>
        /// ДБ
        /// </summary>
        [XmlElement(ElementName = "DatabaseList")]
        public DatabaseList DatabaseList;

        /// <summary>
        /// Базовые типы хранилиц фуик, сессий, логироввания и прочего
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "ViewCache")]
        public Storage ViewCache;
        [System.Xml.Serialization.XmlElement(ElementName = "SessionStorage")]
        public Storage SessionStorage;
        [System.Xml.Serialization.XmlElement(ElementName = "UserNameStorage")]
        public Storage UserNameStorage;
        [System.Xml.Serialization.XmlElement(ElementName = "OutcomeStorage")]
        public Storage OutcomeStorage;

        [XmlElement(ElementName = "WebCacheSection")]
        public WebCache WebCacheSection;


        [XmlIgnore]
        public List<add> All
        {
            get
            {
                if (m_all == null)
                {
                    m_all = new List<add>();
                    // SystemSettings entries come before appSettings ones, so ByKey returns the
                    // SystemSettings entry when both have the same key.
                    if (this.Syss != null) m_all.AddRange(this.Syss.Adds.ToList());
                    if (this.Apps != null) m_all.AddRange(this.Apps.Adds.ToList());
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
                    m_extended = new List<add>();
                    if (this.DatabaseList != null && this.DatabaseList.Databases!= null) m_extended.AddRange(this.DatabaseList.Databases.Adds); 
                    if (this.HandlerServices != null && this.HandlerServices.Services != null) m_extended.AddRange(this.HandlerServices.Services.Adds); 

                    // Storages returns a new list each time and may contain null elements; these
                    // are filtered out here.
                    var holders = Storages.Where(a=>a!=null && a.Chain!=null);
                    foreach (var w in holders)
                    {
                        m_extended.AddRange(w.Chain.Adds);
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
                return All.FindAll(delegate(add a) { return !Utils.IsStringEmpty(a.label); });
            }
        }

        public add ByKey(string key)
        {
            return All.Find(delegate(add a) { return Utils.IsStringsEqual(a.key, key); });
        }

        /// <summary>
        /// Returns null if the root does not deserialize to configuration; malformed XML throws.
        /// </summary>
        public static configuration FromXml(string strCfg)
        {
            StringReader strReader = new StringReader(strCfg);
            XmlSerializer serializer = new XmlSerializer(typeof(configuration));
            return serializer.Deserialize(strReader) as configuration;
        }

        [XmlIgnore]
        public StoragesList Storages
        {
            get
            {
                var lst = new StoragesList();
                lst.Add(ViewCache);
                lst.Add(SessionStorage);
                lst.Add(UserNameStorage);
                lst.Add(OutcomeStorage);
                return lst;
            }
        }
    }
    [Serializable]
    public class sysSettingsSection
    {
        [XmlElement(ElementName="SystemSettings")]
        public sysSettingsSysSettings Syss;
        [XmlIgnore]
        public add[] Adds
        {
            get
            {
                // The getter copies Key/Value into key/value and tags the group, so callers can
                // use the lowercase fields. It throws if Syss is missing; with no add elements it
                // is empty.
                foreach (var a in Syss.add ?? new add[0])
                {
                    a.key = a.Key;
                    a.value = a.Value;
                    a.group = "SystemSettings";
                }
                return Syss.add ?? new add[0];
            }
        }
    }
    [Serializable]
    public class sysSettingsSysSettings
    {
        [XmlElement(ElementName="add")]
        public add[] add;
    }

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
                // This is the reverse of the SystemSettings mapping: lowercase values go into
                // Key/Value and the entry is marked as an appSetting. With no add elements it is
                // empty.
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
}
