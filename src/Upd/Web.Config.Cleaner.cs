/*
 * Classes that map the storage-chain and predefined-database sections of web.config for XML
 * serialization. They also convert each element to and from a flat add record and write it back as
 * indented XML text. BuildAdd packs an element into an add: label is the name, Value encodes the
 * type code and key properties, and Key encodes the policies as "#name:payload" segments. The
 * ToString(add) and ToXml methods reverse that encoding into markup. StorageChain.ReplaceContent
 * uses them to rewrite the chain sections of the config text, grouping the collected old adds by
 * storage type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using ServerManager;

namespace Upd
{
    [XmlType(AnonymousType = true)]
    [ConfigSectionDescription(SectionName = "chain", AddKeyElement = "name")]
    [XmlRoot(IsNullable = false)]
    [Serializable()]
    public class StorageChain : ConfigSectionWithAdds<StorageChainElement>
    {
        /// <summary>
        /// Название цепочки
        /// </summary>
        public string Name
        {
            // Returns the first element's name, or an empty string when Add is null or empty.
            get
            {
                if (Add == null)
                    return string.Empty;

                foreach (StorageChainElement el in Add)
                {
                    return el.Name;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Тип цепочки
        /// </summary>
        public string Type
        {
            // Returns the type of the first element whose name maps to a known chain type. For
            // example, elements "X" and "SessionStorageMemory" give "SessionStorage".
            get
            {
                if (Add == null)
                    return string.Empty;

                foreach (StorageChainElement el in Add)
                {
                    string result = ResolveChainTypeByElementName(el.Name);
                    if (!string.IsNullOrEmpty(result))
                        return result;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Определение типа цепочки по имени элемента
        /// </summary>
        /// <param name="name">имя элемента</param>
        /// <returns>Тип цепочки</returns>
        private string ResolveChainTypeByElementName (string name)
        {
            // Each chain type accepts both its plain name and the name with the "Memory" suffix.
            // Any other name gives an empty string.
            switch (name)
            {
                //ViewCache
                case "ViewCacheMemory":
                case "ViewCache":
                    return "ViewCache";
                //SessionObjectStore
                case "SessionStorageMemory":
                case "SessionStorage":
                    return "SessionStorage";
                //UserNameStore
                case "UserNameStorageMemory":
                case "UserNameStorage":
                    return "UserNameStorage";
                //OutcomeStore
                case "OutcomeStorageMemory":
                case "OutcomeStorage":
                    return "OutcomeStorage";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Case-insensitive search for a bare opening tag such as "&lt;ViewCache&gt;". A tag with
        /// attributes does not match, and then the result is -1.
        /// </summary>
        private int GetStorageStartIdx(string strWebConfig,string storageType)
        {
            return strWebConfig.IndexOf(string.Format("<{0}>", storageType), StringComparison.InvariantCultureIgnoreCase);
        }

        private int GetStorageEndIdx(string strWebConfig, string storageType)
        {
            // The search starts at the storage's opening tag, so only a closing tag after it is
            // found. A start of -1 makes IndexOf throw ArgumentOutOfRangeException.
            return strWebConfig.IndexOf(string.Format("</{0}>", storageType), GetStorageStartIdx(strWebConfig, storageType), StringComparison.InvariantCultureIgnoreCase);
        }

        private int GetStartIdx(string strWebConfig ,string storageType)
        {
            // Finds the section's own opening tag, named by Description.SectionName, at or after
            // the storage's opening tag.
            return strWebConfig.IndexOf(string.Format("<{0}>", Description.SectionName), GetStorageStartIdx(strWebConfig,storageType), StringComparison.InvariantCultureIgnoreCase);
        }

        private int GetEndIdx(string strWebConfig, string storageType)
        {
            int lastIdx = strWebConfig.IndexOf(string.Format("</{0}>", Description.SectionName), GetStartIdx(strWebConfig, storageType), StringComparison.InvariantCultureIgnoreCase);
            int storageEndIdx = GetStorageEndIdx(strWebConfig, storageType);
            // A closing section tag past the storage's end belongs to a later storage. In that
            // case -1 is returned, which makes the Substring in ReplaceContent throw, so that
            // storage type is skipped.
            if (lastIdx > storageEndIdx)
            {
                return -1;
            }
            return lastIdx;
        }

        /// <summary>
        /// Перенос данных из Foundation-цепочек, которых не окажется после чистки в соответствующие цепочки Upd 
        /// </summary>
        /// <param name="strWebConfig">секция chains в конфиге web.config</param>
        public override string ReplaceContent(string strWebConfig)
        {
            // With no old adds collected, the text is returned unchanged.
            if (!FoundOldAdds.Any())
            {
                return strWebConfig;
            }

            List<string> storageTypes = new List<string>();
            // Collects the distinct target types in the order they are first seen. Labels that map
            // to no type are all collected under the empty type.
            foreach (add el in FoundOldAdds)
            {
                string destStorageType = ResolveChainTypeByElementName(el.label);
                if (!storageTypes.Contains(destStorageType))
                {
                    storageTypes.Add(destStorageType);
                }
            }

            string ret = string.Copy(strWebConfig);
            foreach (string storageType in storageTypes)
            {
                // Picks every collected add whose label maps to the current storage type.
                List<add> fdpAdds = FoundOldAdds.FindAll(delegate(add a) { return String.Equals(ResolveChainTypeByElementName(a.label), storageType); });
                // Any failure while locating tags or splicing is swallowed. ret then keeps its
                // text from before this type, and the loop moves on to the next type.
                try
                {
                    StringBuilder adds = new StringBuilder();
                    foreach (add el in fdpAdds)
                    {
                        // Each add is turned back into an indented add element by
                        // StorageChainElement.ToString(add).
                        adds.AppendFormat("{0}\r\n", new StorageChainElement().ToString(el));
                    }
                    // Keeps the text through the section's opening tag (its index plus the name
                    // length plus 2 for the angle brackets). It then writes CRLF, the new adds and
                    // 8 spaces, and continues from the section's closing tag. Everything between
                    // the tags is replaced, e.g. "<ViewCache><chain>old</chain>" becomes
                    // "<ViewCache><chain>\r\n" + adds + "        </chain>".
                    ret = string.Format("{0}\r\n{1}{2}{3}", ret.Substring(0, this.GetStartIdx(ret, storageType) + Description.SectionName.Length + 2), adds, new string(' ', 8), ret.Substring(this.GetEndIdx(ret, storageType)));
                }
                catch { }
            }
            return ret;
        }

    }

    /// <summary>
    /// Конфигурация цепочек
    /// </summary>
    [XmlRoot(IsNullable = false)]
    [XmlType(AnonymousType = true)]
    [Serializable()]
    public class StorageChainElement : ISectionAddableElement
    {
        /// <summary>
        /// Название цепочки Folder.Type.Name
        /// </summary>
        [XmlAttribute("name")]
        public string Name { get; set; }

        /// <summary>
        /// Путь к сборке реализации типизатора 
        /// </summary>
        [XmlAttribute("type")]
        public string StorageTypeName { get; set; }

        /// <summary>
        /// Код типизатора WebCache,Memory,HttpContext,File,Redis
        /// </summary>
        [XmlAttribute("typecode")]
        public string StorageTypeCode { get; set; }

        /// <summary>
        /// Конфигурация секции политик изоляции
        /// </summary>
        [XmlElement("isolationPolicy")]
        public StorageChainIsolationPolicyElement IsolationPolicyConfig { get; set; }

        /// <summary>
        /// Конфигурация секции политик cдрс
        /// </summary>
        [XmlElement("removePolicy")]
        public StorageChainRemovePolicyElement RemovePolicyConfig { get; set; }

        /// <summary>
        /// Конфигурация доп. настроек типизаторов
        /// </summary>
        [XmlElement("properties")]
        public StoragePrivatePropertiesElementCollection PrivatePropertiesConfig { get; set; }


        /// <summary>
        /// The Value, Key and label built here are read back by ToString(add), so the two encodings
        /// must stay in step.
        /// </summary>
        public add BuildAdd()
        {
            //Для совместимости версий определяем код провайдера по строке StorageTypeName (в ней может быть указано наименование класса без кода) 
            if ((string.IsNullOrEmpty(StorageTypeCode)) && (!string.IsNullOrEmpty(StorageTypeName)))
            {
                string StorageType = string.Empty;
                if (StorageTypeName.Contains("WebCacheObjectStorage"))  StorageType = "WebCache";
                if (StorageTypeName.Contains("MemoryObjectStorage")) StorageType = "Memory";
                if (StorageTypeName.Contains("FileObjectStorage"))  StorageType = "File";
                if (StorageTypeName.Contains("RedisObjectStorage")) StorageType = "Redis";

                if (!string.IsNullOrEmpty(StorageType))
                {
                    StorageTypeCode = StorageType;
                    StorageTypeName = string.Empty;
                }
            }

            // Only Redis and File add a bracketed property summary. For other codes, Value is just
            // the code; a class name with no known code stands in its place.
            string Value = string.Format("{0}{1}", string.IsNullOrEmpty(StorageTypeCode) ? StorageTypeName : StorageTypeCode, PrivatePropertiesConfig == null ? string.Empty : PrivatePropertiesConfig.GetShortDescription(StorageTypeCode));

            // Example: code "Redis" with properties Server=h and DefaultFormat=Json gives Value
            // "Redis[Server=h;DefaultFormat=Json;]".
            StringBuilder keys = new StringBuilder();
            if (IsolationPolicyConfig != null)
            {
                // Each policy is written through its ToString. For example, Key
                // "#isolationPolicy:true;;;;;#removePolicy:30" holds both policies, and a missing
                // policy adds no segment.
                keys.AppendFormat("#isolationPolicy:{0}", IsolationPolicyConfig);
            }
            if (RemovePolicyConfig != null)
            {
                keys.AppendFormat("#removePolicy:{0}", RemovePolicyConfig);
            }

            // Value and value carry the same string. The lowercase key is not set here, unlike in
            // PredefinedDatabase.BuildAdd.
            return new add()
            {
                group = "Storages",
                Key = keys.ToString(),
                label = Name,
                value = Value,
                Value = Value
            };
        }

        /// <summary>
        /// Writes the add as an element indented by 12 spaces, with its policy and property
        /// children indented by 16.
        /// </summary>
        public string ToString(add add)
        {
            // The text before the first "[" is the type code, or a class name, which holds dots and
            // goes back into type. The text after it is the property summary.
            string[] valuesName = add.Value.Split(new char[] { '[' });
            string code = valuesName[0];
            // A code with a dot, such as a class name, becomes a type attribute. Otherwise, e.g.
            // "Redis", it becomes typecode="Redis".
            StringBuilder strAdd = new StringBuilder(string.Format("{0}<add name=\"{1}\" {3}=\"{2}\">\r\n", new string(' ', 12), add.label, code, code.Contains(".") ? "type" : "typecode"));

            // Empty entries are dropped, so the leading '#' of Key yields no empty command.
            string[] cmds = add.Key.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string cmd in cmds)
            {
                // Each command has the form "name:payload", split at the first ':'; the payload
                // may be empty. Names other than the two known policies produce no markup.
                string[] values = cmd.Split(new char[] { ':' }, 2);
                switch (values[0])
                {
                    case "isolationPolicy":
                        strAdd.Append(StorageChainIsolationPolicyElement.ToXml(values[1]));
                        break;
                    case "removePolicy":
                        strAdd.Append(StorageChainRemovePolicyElement.ToXml(values[1]));
                        break;
                }
            }

            string valuableProperties = string.Empty;
            if (valuesName.Length > 1)
            {
                // "Server=h;DefaultFormat=Json;]" becomes "Server=h;DefaultFormat=Json;" with the
                // closing bracket removed.
                valuableProperties = valuesName[1].TrimEnd(new char[] { ']' });
            }
            // Adds a properties block only when the code and the summary yield at least one pair.
            strAdd.Append(StoragePrivatePropertiesElementCollection.ToXml(code, valuableProperties));

            strAdd.AppendFormat("{0}</add>", new string(' ', 12));

            return strAdd.ToString();
        }

    }

    /// <summary>
    /// КЗП
    /// </summary>
    [XmlType(AnonymousType = true)]
    [XmlRoot(IsNullable = false)]
    public class StorageChainRemovePolicyElement
    {
        [XmlAttribute("ttl")]
        public string MinutesTTL { get; set; }

        /// <summary>
        /// A missing TTL gives an empty payload, so the Key segment is just "#removePolicy:".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}", MinutesTTL ?? string.Empty);
        }

        /// <summary>
        /// An empty payload gives an element with no attributes. For example, "30" gives
        /// removePolicy ttl="30".
        /// </summary>
        public static string ToXml(string fdpPart)
        {
            StringBuilder attrs = new StringBuilder();

            if (!string.IsNullOrEmpty(fdpPart))
            {
                attrs.AppendFormat("ttl=\"{0}\"", fdpPart);

            }
            return string.Format("{0}<removePolicy {1} />\r\n", new string(' ', 16), attrs);
        }
    }

    /// <summary>
    /// ПИ
    /// </summary>
    [XmlType(AnonymousType = true)]
    [XmlRoot(IsNullable = false)]
    public class StorageChainIsolationPolicyElement
    {
        [XmlAttribute("database")]
        public string IsolateDatabase { get; set; }

        [XmlAttribute("users")]
        public string IsolateUsers { get; set; }

        [XmlAttribute("sessions")]
        public string IsolateSessions { get; set; }

        [XmlAttribute("desktops")]
        public string IsolateDesktop { get; set; }

        [XmlAttribute("key")]
        public string KeyIsolationLevel { get; set; }

        public override string ToString()
        {
            // Always five fields, each ending in ';', so each attribute's position in the string
            // identifies it for ToXml.
            return string.Format("{0};{1};{2};{3};{4};",
                IsolateDatabase ?? string.Empty,
                IsolateUsers ?? string.Empty,
                IsolateSessions ?? string.Empty,
                IsolateDesktop ?? string.Empty,
                KeyIsolationLevel ?? string.Empty);
        }

        public static string ToXml(string fdpPart)
        {
            StringBuilder attrs = new StringBuilder();

            // Position i selects the attribute name. The trailing ';' produces a sixth, empty
            // field that is skipped, and empty fields are omitted. For example, "true;;false;;;"
            // gives database="true" sessions="false".
            string[] values = fdpPart.Split(new char[] { ';' });

            for (int i = 0; i < values.Length; i++)
            {
                string el = values[i];
                if (!string.IsNullOrEmpty(el))
                {
                    string attrName = string.Empty;
                    switch (i)
                    { 
                        case 0: attrName = "database";
                            break;
                        case 1: attrName = "users";
                            break;
                        case 2: attrName = "sessions";
                            break;
                        case 3: attrName = "desktops";
                            break;
                        case 4: attrName = "key";
                            break;
                    }
                    if (!string.IsNullOrEmpty(attrName))
                    {
                        attrs.AppendFormat("{0}=\"{1}\" ", attrName, el);
                    }
                }
            }
            
            return string.Format("{0}<isolationPolicy {1} />\r\n", new string(' ', 16), attrs);
            
        }
    }

    [XmlType(AnonymousType = true)]
    [XmlRoot(IsNullable = false)]
    [Serializable()]
    public class StoragePrivatePropertiesElementCollection 
    {
        [XmlElement("property")]
        public StoragePrivatePropertyElement[] Properties { get; set; }

        /// <summary>
        /// Only Redis and File have a filter. Every other code returns an empty string, so its
        /// Value carries no brackets.
        /// </summary>
        public string GetShortDescription(string typeCode)
        {
            List<string> propFilter = new List<string>();

            switch (typeCode)
            {
                case "Redis":
                    propFilter.Add("Server");
                    propFilter.Add("DefaultFormat");
                    break;
                case "File":
                    propFilter.Add("CacheKeys");
                    propFilter.Add("DefaultFormat");
                    break;
            }

            if (propFilter.Count == 0)
                return string.Empty;

            StringBuilder properties = new StringBuilder();
            // Names are matched case-insensitively and written in filter order. Missing properties
            // are left out, so "[]" results when none match.
            foreach (string propName in propFilter)
            {
                StoragePrivatePropertyElement el =
                    Properties.FirstOrDefault(p => string.Equals(p.Name, propName, StringComparison.InvariantCultureIgnoreCase));
                if (el != null)
                {
                    properties.Append(string.Format("{0}={1};", el.Name, el.Value));
                }
            }
            return string.Format("[{0}]", properties);
        }

        /// <summary>
        /// Only File, Redis and RedisSe yield properties. WebCache, Memory, HttpContext and unknown
        /// codes return an empty string.
        /// </summary>
        public static string ToXml(string typeCode, string valuableProperties)
        {
            Dictionary<string, string> props = new Dictionary<string, string>();
            
            switch (typeCode)
            {
                case "WebCache":
                case "Memory":
                case "HttpContext":
                    //Свойства не включаются в краткое описание 
                    break;
                case "File":
                case "Redis":
                case "RedisSe":
                    if (!string.IsNullOrEmpty(valuableProperties))
                    {
                        string[] kvps = valuableProperties.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string el in kvps)
                        {
                            // Each pair is split on '='. A repeated property name makes
                            // Dictionary.Add throw.
                            string[] kvp = el.Split(new char[] { '=' });
                            props.Add(kvp[0], kvp[1]);
                        }
                    }
                    break;
            }

            // No pairs means no properties element at all.
            if (props.Keys.Count <= 0)
                return string.Empty;

            StringBuilder propsList = new StringBuilder();
            propsList.AppendFormat("{0}<properties>\r\n", new string(' ', 16));
            foreach (var el in props)
            {
                // Values are escaped with SecurityElement.Escape, so characters such as & and
                // quotes become XML entities.
                propsList.AppendFormat("{0}<property name=\"{1}\" value=\"{2}\"/>\r\n", new string(' ', 20), el.Key, System.Security.SecurityElement.Escape(el.Value));
            }
            propsList.AppendFormat("{0}</properties>\r\n", new string(' ', 16));

            return propsList.ToString();
        }
    }

    [XmlType(AnonymousType = true)]
    [XmlRoot(IsNullable = false)]
    public class StoragePrivatePropertyElement
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("value")]
        public string Value { get; set; }

 
    }

    [Serializable()]
    public class DatabaseList
    {
        [XmlElement("databases")]
        public Databases Databases { get; set; }
    }

    /// <summary>
    /// The description attribute names the section "databases" and its add key "name".
    /// </summary>
    [XmlType(AnonymousType = true)]
    [ConfigSectionDescription(SectionName = "databases", AddKeyElement = "name")]
    [XmlRoot(IsNullable = false)]
    [Serializable()]
    public class Databases : ConfigSectionWithAdds<PredefinedDatabase>
    {
    }

    [Serializable()]
    public class PredefinedDatabase : ISectionAddableElement
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("server")]
        public string Server { get; set; }

        [XmlAttribute("database")]
        public string Database { get; set; }

        /// <summary>
        /// Example: Server "." and Database "Main" give "..Main". Name fills key, Key and label
        /// alike.
        /// </summary>
        public add BuildAdd()
        {
            var value = string.Format("{0}.{1}", Server, Database);
            return new add()
            {
                group = "DatabaseList",
                key = Name,
                Key = Name,
                label = Name,
                value = value,
                Value = value,
            };
        }

        public string ToString(add add)
        {
            // Splits at the last dot: the server before it (which may hold dots, or be "."), the
            // database after it. The round trip matches when the database name holds no ".".
            string[] valuesName = { add.Value.Substring(0, add.Value.LastIndexOf('.')), add.Value.Substring(add.Value.LastIndexOf('.') + 1) };
            // The name attribute comes from add.Key, not label. For example, "..Main" gives
            // server="." and database="Main". A Value without a dot makes Substring throw.
            return string.Format(
                "{3}<add name=\"{0}\" server=\"{1}\" database=\"{2}\"/>", 
                add.Key,
                valuesName[0],
                valuesName[1],
                new string(' ', 12));
        }
    }
    
}
