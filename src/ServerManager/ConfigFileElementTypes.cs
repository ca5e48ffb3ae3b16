/*
 * XML-serializable element types for the storageChain, databases and WebCacheSection parts of a
 * configuration file. The storageChain element classes each flatten their attributes into a
 * compact FDP string through ToString, and a static ToXml turns such a string back into an
 * indented XML fragment for writing to the file. PredefinedDatabase works the same way through
 * ISectionAddableElement: BuildAdd packs type, server and database into one dot-joined add value,
 * and ToString(add) splits that value apart again into an add line. Indentation is fixed per
 * element, with 16 spaces for storageChain children, 20 for property lines and 12 for database
 * lines.
 */
using Allabex.WCF.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using System.Xml;

namespace ServerManager
{
    /// <summary>
    /// Элемент removePolicy секции storageChain
    /// </summary>
    [XmlTypeAttribute(AnonymousType = true)]
    [XmlRootAttribute(IsNullable = false)]
    public class StorageChainRemovePolicyElement
    {
        /// <summary>
        /// Время жизни
        /// </summary>
        [XmlAttribute("ttl")]
        public string MinutesTTL { get; set; }

        /// <summary>
        /// На основе данных объекта получает строковое предсталение FDP
        /// </summary>
        public override string ToString()
        {
            // The FDP form of removePolicy is just the ttl text, or empty when it is unset.
            return string.Format("{0}", MinutesTTL ?? string.Empty);            
        }

        /// <summary>
        /// Получает XML-строку для записи в файл на основе FDP
        /// </summary>
        public static string ToXml(string fdpPart)
        {
            StringBuilder sb = new StringBuilder();
            // An empty fdpPart gives a removePolicy element with no attributes rather than no
            // element at all.
            if (!string.IsNullOrEmpty(fdpPart))
            {
                sb.AppendFormat("ttl=\"{0}\"", fdpPart);
            }

            return string.Format("{0}<removePolicy {1} />\r\n", new string(' ', 16), sb);
        }
    }


    /// <summary>
    /// Элемент isolationPolicy секции storageChain
    /// </summary>
    [XmlTypeAttribute(AnonymousType = true)]
    [XmlRootAttribute(IsNullable = false)]
    public class StorageChainIsolationPolicyElement
    {
        /// <summary>
        /// Изолирование базы
        /// </summary>
        [XmlAttribute("database")]
        public string IsolateDatabase { get; set; }

        /// <summary>
        /// Изолирование пользователей
        /// </summary>
        [XmlAttribute("users")]
        public string IsolateUsers { get; set; }

        /// <summary>
        /// Изолирование сессий
        /// </summary>
        [XmlAttribute("sessions")]
        public string IsolateSessions { get; set; }

        /// <summary>
        /// Изолирование текущих рабочих столов
        /// </summary>
        [XmlAttribute("desktops")]
        public string IsolateDesktop { get; set; }

        /// <summary>
        /// Степень изоляции ключей
        /// </summary>
        [XmlAttribute("key")]
        public string KeyIsolationLevel { get; set; }


        /// <summary>
        /// На основе данных объекта получает строковое предсталение FDP
        /// </summary>
        public override string ToString()
        {
            // Always five fields in attribute order, with null shown as empty. For example,
            // database "true" and key "2" with the rest unset gives "true;;;;2;".
            return string.Format("{0};{1};{2};{3};{4};", IsolateDatabase ?? string.Empty, 
                IsolateUsers ?? string.Empty, IsolateSessions ?? string.Empty,
                IsolateDesktop ?? string.Empty, KeyIsolationLevel ?? string.Empty);
        }

        /// <summary>
        /// Получает XML-строку для записи в файл на основе FDP
        /// </summary>
        public static string ToXml(string fdpPart)
        {
            StringBuilder sb = new StringBuilder();

            // fdpPart must not be null, since Split is called on it directly.
            var vals = fdpPart.Split(';');
            // The position in the split string picks the attribute name. Empty positions are
            // skipped, and positions past index 4 get no name and are dropped. So "true;;;;2;"
            // yields database="true" key="2", and its trailing empty sixth field is ignored.
            for (int i = 0; i < vals.Length; i++)
            {
                string sVal = vals[i];
                if (!string.IsNullOrEmpty(sVal))
                {
                    string sAttrName = string.Empty;
                    switch (i)
                    {
                        case 0:
                            sAttrName = "database";
                            break;
                        case 1:
                            sAttrName = "users";
                            break;
                        case 2:
                            sAttrName = "sessions";
                            break;
                        case 3:
                            sAttrName = "desktops";
                            break;
                        case 4:
                            sAttrName = "key";
                            break;

                    }
                    if (!string.IsNullOrEmpty(sAttrName))
                    {
                        // Each attribute carries a trailing space, which leaves a double space
                        // before "/>".
                        sb.AppendFormat("{0}=\"{1}\" ", sAttrName, sVal);
                    }
                }
            }

            return string.Format("{0}<isolationPolicy {1} />\r\n", new string(' ', 16), sb);
        }
    }

    /// <summary>
    /// Элемент properties (любая node в файле) секции storageChain
    /// </summary>
    [XmlTypeAttribute(AnonymousType = true)]
    [Serializable()]
    [XmlRootAttribute(IsNullable = false)]
    public class StoragePrivatePropertiesElementCollection
    {
        /// <summary>
        /// Возвращает краткое описание приоритетных свойств
        /// </summary>
        public string GetShortDescription(string typeCode)
        {
            // Only File and Redis have priority property names. Any other type code returns an
            // empty string.
            List<string> sdpNames = new List<string>();
            switch (typeCode)
            {
                case "File":
                    sdpNames.Add("CacheKeys");
                    sdpNames.Add("DefaultFormat");
                    break;
                case "Redis":
                    sdpNames.Add("Server");
                    sdpNames.Add("DefaultFormat");
                    break;
            }

            if(sdpNames.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            foreach (var propName in sdpNames)
            {
                // Names match case-insensitively. A priority property missing from Properties is
                // simply left out.
                StoragePrivatePropertyElement propertyData = this.Properties.FirstOrDefault(p => string.Equals(p.Name, propName, StringComparison.InvariantCultureIgnoreCase));
                if(propertyData != null)
                {
                    sb.Append(string.Format("{0}={1};", propertyData.Name, propertyData.Value));
                }
            }
            // For example, File with CacheKeys=a and DefaultFormat=json gives
            // "[CacheKeys=a;DefaultFormat=json;]". If neither property is found, the result is
            // "[]".
            return string.Format("[{0}]", sb);
        }

        /// <summary>
        /// Получает XML-строку для записи в файл на основе FDP
        /// </summary>
        public static string ToXml(string typeCode, string valuableProperties)
        {
            Dictionary<string, string> propertyFdp = new Dictionary<string, string>();

            // Only File, Redis and RedisSe take private properties. WebCache, Memory, HttpContext
            // and unknown codes fall through with an empty dictionary.
            switch (typeCode)
            {
                case "WebCache":
                case "Memory":
                case "HttpContext":
                    break;

                case "File":
                case "Redis":
                case "RedisSe":
                    if (!string.IsNullOrEmpty(valuableProperties))
                    {
                        // Expects "name=value;name=value". Each entry is split at its first '='
                        // only, so a value may itself contain '='. An entry with no '=' throws
                        // IndexOutOfRangeException, and a repeated name throws ArgumentException
                        // from Dictionary.Add.
                        var propArr = valuableProperties.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var pr in propArr)
                        {
                            var parr = pr.Split(new char[] { '=' }, 2);
                            propertyFdp.Add(parr[0], parr[1]);
                        }
                    }
                    break;
            }

            // With no pairs, no properties element is written at all.
            if (propertyFdp.Keys.Count <= 0)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0}<properties>\r\n", new string(' ', 16));
            foreach (var key in propertyFdp)
            {
                // Only the value goes through SecurityElement.Escape, which replaces the
                // XML-special characters &, <, >, " and '.
                sb.AppendFormat("{0}<property name=\"{1}\" value=\"{2}\"/>\r\n", new string(' ', 20), key.Key, System.Security.SecurityElement.Escape(key.Value));
            }
            sb.AppendFormat("{0}</properties>\r\n", new string(' ', 16));

            return sb.ToString();
        }

        /// <summary>
        /// Массив свойств
        /// </summary>
        [XmlElement("property")]
        public StoragePrivatePropertyElement[] Properties
        {
            // Bound to the repeated property child elements. GetShortDescription searches this
            // array.
            get;
            set;
        }
    }

    /// <summary>
    /// section (storageChain) -> properties -> property (name, value)
    /// </summary>
    [XmlTypeAttribute(AnonymousType = true)]
    [XmlRootAttribute(IsNullable = false)]
    public class StoragePrivatePropertyElement
    {
        /// <summary>
        /// Название свойства
        /// </summary>
        [XmlAttribute("name")]
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Значение свойства
        /// </summary>
        [XmlAttribute("value")]
        public string Value
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Wrapper whose single databases element deserializes into Databases.
    /// </summary>
    [Serializable()]
    public class DatabaseList
    {
        [XmlElement("databases")]
        public Databases Databases { get; set; }
    }

    /// <summary>
    /// ConfigSectionDescription declares the section name and the name attribute as the add key.
    /// Item handling is inherited from ConfigSectionWithAdds&lt;PredefinedDatabase&gt;.
    /// </summary>
    [XmlTypeAttribute(AnonymousType = true)]
    [Serializable()]
    [XmlRootAttribute(IsNullable = false)]
    [ConfigSectionDescription(SectionName = "databases", AddKeyElement = "name")]
    public class Databases : ConfigSectionWithAdds<PredefinedDatabase>
    {

    }

    /// <summary>
    /// Элемент databases конфигурационного файла
    /// </summary>
    [Serializable()]
    public class PredefinedDatabase : ISectionAddableElement
    {

        #region ISectionAddableElement

        /// <summary>
        /// Создает Add для текущего элемента
        /// </summary>
        public add BuildAdd()
        {
            // A null Type becomes "0". For example, Type null, Server "db.local" and Database
            // "main" give "0.db.local.main".
            string val = string.Format("{0}.{1}.{2}", Type ?? "0", Server, Database);
            // key/Key and value/Value receive identical values, and all items share the
            // DatabaseList group.
            return new add()
            {
                group = "DatabaseList",
                key = this.Name,
                Key = this.Name,
                label = this.Name,
                value = val,
                Value = val
            };
        }

        /// <summary>
        /// Получает строковое представление для XML-файла на основе Add
        /// </summary>
        public string ToString(add add)
        {
            // Reverses BuildAdd: the first segment is the type, the last is the database, and
            // everything between is joined back as the server so dotted server names survive.
            // "0.db.local.main" gives type 0, server db.local and database main. A value with no
            // dot makes the Join count -1 and throws.
            var parts = add.Value.Split(new char[] { '.' });
            string server = string.Join(".", parts, 1, parts.Length - 2);
            // Unlike the storageChain ToXml methods, this line has no trailing line break.
            return string.Format("{4}<add name=\"{0}\" type=\"{1}\" server=\"{2}\" database=\"{3}\"/>",
                add.Key, parts[0], server, parts[parts.Length - 1], new string(' ', 12));
        }
        #endregion

        [XmlAttribute("type")]
        public string Type
        {
            get;
            set;
        }

        [XmlAttribute("name")]
        public string Name
        {
            get;
            set;
        }

        [XmlAttribute("server")]
        public string Server
        {
            get;
            set;
        }

        [XmlAttribute("database")]
        public string Database
        {
            get;
            set;
        }

    }

    /// <summary>
    /// Holds exactly one cache element describing the cache store connection.
    /// </summary>
    [XmlTypeAttribute(AnonymousType = true)]
    [Serializable()]
    [XmlRootAttribute(IsNullable = false)]
    [ConfigSectionDescription(SectionName = "WebCacheSection", AddKeyElement = "cache")]
    public class WebCache
    {
        [XmlElement("cache")]
        public CacheDatabase Database
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Uses public fields with capitalized attribute names, unlike the lowercase attributes of the
    /// other elements.
    /// </summary>
    [Serializable()]
    public class CacheDatabase
    {
        [XmlAttribute("Type")]
        public string Type;

        [XmlAttribute("Server")]
        public string Server;

        [XmlAttribute("Database")]
        public string Database;

        [XmlAttribute("Username")]
        public string Username;

        [XmlAttribute("Password")]
        public string Password;

    }
}
