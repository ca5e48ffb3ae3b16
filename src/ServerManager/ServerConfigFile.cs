/*
 * Maps configuration sections made of <add> elements to XML-serializable classes and writes them
 * back into raw config text. Each section class names its tag in a ConfigSectionDescription
 * attribute. Deserialized elements become generic add records through BuildAdd. ReplaceContent
 * turns a list of such records (FoundOldAdds, which must be set before the call) back into <add>
 * lines through the element type's ToString(add). Replacement splices strings between the
 * section's opening and closing tags rather than rewriting XML, and storage chains override it so
 * each chain is spliced inside its own storage-type wrapper element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace ServerManager
{
    /// <summary>
    /// Names the tag a section class is found under; SectionName drives both the tag search and the
    /// splice offset in ReplaceContent.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ConfigSectionDescriptionAttribute : Attribute 
    { 
        public string SectionName { get; set; }

        public string AddKeyElement { get; set; }

        public string WebCacheSection { get; set; }

    }

    [ConfigSectionDescription]
    public class ConfigSectionWithAdds
    {
        public const int TAB_SIZE = 4;

        /// <summary>
        /// Not serialized; it must be set before ReplaceContent, which calls Any() on it.
        /// </summary>
        [XmlIgnore]
        public List<add> FoundOldAdds { get; set; }

        /// <summary>
        /// Looks the attribute up by reflection on the runtime type, inherited ones included, and
        /// returns the first found or null. A subclass that declares its own attribute gets its
        /// SectionName; the base class's attribute sets none.
        /// </summary>
        public ConfigSectionDescriptionAttribute Description 
        { 
            get
            {
                object[] attrs = this.GetType().GetCustomAttributes(typeof(ConfigSectionDescriptionAttribute), true);

                if (attrs == null || attrs.Length == 0)
                    return null; 

                return attrs[0] as ConfigSectionDescriptionAttribute;
            }
        }
        /// <summary>
        /// A base section has no element type to write, so the text is returned unchanged.
        /// </summary>
        public virtual string ReplaceContent(string strWebConfig)
        {
            return strWebConfig;
        }

        /// <summary>
        /// Finds the first opening tag, ignoring case; a tag written with attributes or extra
        /// whitespace, such as &lt;services x="1"&gt;, does not match.
        /// </summary>
        protected virtual int GetStartIdx(string strWebConfig)
        {
            return strWebConfig.IndexOf(string.Format("<{0}>", Description.SectionName), StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Searches for the closing tag from the opening tag's position; a -1 start index makes
        /// IndexOf throw, so callers check the start first.
        /// </summary>
        protected virtual int GetEndIdx(string strWebConfig)
        {
            return strWebConfig.IndexOf(string.Format("</{0}>", Description.SectionName), GetStartIdx(strWebConfig), StringComparison.InvariantCultureIgnoreCase);
        }
    }
    /// <summary>
    /// Binds a section to its element type T, which both reads the XML (as Add) and writes records
    /// back (ToString(add)).
    /// </summary>
    public class ConfigSectionWithAdds<T> : ConfigSectionWithAdds where T : ISectionAddableElement, new()
    {
        public override string ReplaceContent(string strWebConfig)
        {
            // The || chain short-circuits, so GetEndIdx only runs once the opening tag is known to
            // exist.
            if (!FoundOldAdds.Any() || GetStartIdx(strWebConfig) == -1 || GetEndIdx(strWebConfig) == -1)
                return strWebConfig;

            try
        
            {
                StringBuilder newContent = GetNewSectionContent();

                // Keeps everything through the opening tag (name length plus 2 for '<' and '>'),
                // then a line break, the new lines, eight spaces of indent, and everything from
                // the closing tag on; the old inner content is dropped. For <services> at index 10
                // the first part ends at 10 + 8 + 2 = 20, just past '>'.
                return String.Format("{0}\r\n{1}{2}{3}",
                    strWebConfig.Substring(0, GetStartIdx(strWebConfig) + Description.SectionName.Length + 2),
                    newContent, new String(' ', 2 * TAB_SIZE),
                    strWebConfig.Substring(GetEndIdx(strWebConfig)));
            }
            catch
            {
                // Any failure while building or splicing leaves the config text untouched.
                return strWebConfig;
            }
        }

        protected virtual StringBuilder GetNewSectionContent()
        {
            StringBuilder item = new StringBuilder();

            // One line per record, each ended by CRLF, in FoundOldAdds order.
            foreach (add existAdd in FoundOldAdds)
                item.AppendFormat("{0}\r\n", new T().ToString(existAdd));

            return item;
        }

        /// <summary>
        /// Converts the deserialized elements into add records through BuildAdd, in document order,
        /// and gives an empty list when Add is null. Each get builds a new list and calls BuildAdd
        /// again.
        /// </summary>
        [XmlIgnore]
        public List<add> Adds
        { 
            get 
            {
                List<add> items = new List<add>();

                List<T> myAdds = new List<T>();

                if (this.Add != null)
                    myAdds.AddRange(this.Add);

                    items.AddRange(myAdds.Select(el => el.BuildAdd()));

                return items;
            } 
        }

        /// <summary>
        /// The section's &lt;add&gt; children as filled by XmlSerializer; Adds treats a null array
        /// as no elements.
        /// </summary>
        [XmlElement("add")]
        public T[] Add { get; set; }

    }

    /// <summary>
    /// Wrapper whose &lt;services&gt; child deserializes into a Services section.
    /// </summary>
    [Serializable()]
    public class HandlerServices
    {
        [XmlElement("services")]
        public Services Services { get; set; }
    }

    /// <summary>
    /// Section of &lt;add session user password&gt; lines under a &lt;services&gt; tag.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(IsNullable = false)]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [Serializable()]
    [ConfigSectionDescription(SectionName = "services", AddKeyElement = "session")]
    public class Services : ConfigSectionWithAdds<HandlerServiceElement>
    {
    }

    public class HandlerServiceElement : ISectionAddableElement
    {
        /// <summary>
        /// The value shows the password only as asterisks of the same length, while key keeps the
        /// real password so ToString can write it back. User "sa" with password "abc" gives value
        /// "sa[***]"; an empty password gives "sa[]".
        /// </summary>
        public add BuildAdd()
        {
            string value = string.Format("{0}[{1}]", this.SqlUserName, string.IsNullOrEmpty(this.SqlPassword) ? string.Empty : new String('*', this.SqlPassword.Length));


            return new add { group = "HandlerServices", key= this.SqlPassword, label = this.SessionID, value = value, Value = value };
        }

        public string ToString(add add)
        {
            // The user name is taken from the text before the first '['; a null Value throws.
            string[] val = add.Value.Split(new char[] { '[' });
            string sqlUserName = val[0];
            // A null key writes an empty password attribute.
            string sqlUserPass = add.key ?? string.Empty;

            // Attribute values are XML-escaped, and the line is indented 12 spaces, one level
            // deeper than the 8-space indent put before the section's closing tag.
            return string.Format("{3}<add session=\"{0}\" user=\"{1}\" password=\"{2}\"/>", System.Security.SecurityElement.Escape(add.label), System.Security.SecurityElement.Escape(sqlUserName), System.Security.SecurityElement.Escape(sqlUserPass), new string(' ', 3 * ConfigSectionWithAdds.TAB_SIZE));
        }
    
        [XmlAttribute("session")]
        public string
        SessionID{ get; set; }
        [XmlAttribute("user")]
        public string SqlUserName { get; set; }
        [XmlAttribute("password")]
        public string SqlPassword { get; set; }
    }

    /// <summary>
    /// Storage type codes; BuildAdd on chain elements assigns some of them when it recognises a
    /// type name.
    /// </summary>
    [Serializable()]
    public class Storage
    {
        public const string TYPE_CODE_WEBCACHE = "WebCache";

        public const string TYPE_CODE_MEMORY = "Memory";

        public const string TYPE_CODE_HTTP_CONTEXT = "HttpContext";

        public const string TYPE_CODE_FILE = "File";

        public const string TYPE_CODE_REDIS = "Redis";

        public const string TYPE_CODE_REDIS_SE = "RedisSe";

        [XmlElement("chain")]
        public StorageChain Chain { get; set; }
    }

    public class StoragesList : List<Storage>
    {
        /// <summary>
        /// Returns the chain of the first storage whose chain name equals the record's label,
        /// compared ordinally and case-sensitively, or null when none matches. Null storages and
        /// null chains are skipped.
        /// </summary>
        public StorageChain FindChain(add add)
        {
            Storage c = this.FirstOrDefault(storage => storage != null && storage.Chain != null && String.Equals(storage.Chain.Name, add.label));

            if (c == null)
                return null;

            return c.Chain;
        }
    }

    /// <summary>
    /// One &lt;chain&gt; section; its &lt;add&gt; elements name the storages in the chain, and the
    /// first element's name serves as the chain's name.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(IsNullable = false)]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [Serializable()]
    [ConfigSectionDescription(SectionName = "chain", AddKeyElement = "name")]
    public class StorageChain : ConfigSectionWithAdds<StorageChainElement>
    {
        public string Name
        {
            get
            {
                if (this.Add == null)
                    return String.Empty;

                // Returns on the first element, so only that one counts; an empty array gives an
                // empty string.
                foreach (StorageChainElement add in this.Add)
                    return add.Name;


                return string.Empty;
            }
        }

        /// <summary>
        /// Chain type from the first element whose name is a known storage name, so unknown names
        /// earlier in the array are passed over.
        /// </summary>
        public string Type
        {
            get
            {
                if (this.Add == null)
                    return string.Empty;

                foreach (StorageChainElement add in this.Add)
                {
                    string chainTypeByElementName = ResolveChainTypeByElementName(add.Name);

                    if (!string.IsNullOrEmpty(chainTypeByElementName))
                        return chainTypeByElementName;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Names with and without the Memory suffix map to the same type: "SessionStorageMemory"
        /// and "SessionStorage" both give "SessionStorage". Matching is case-sensitive, and any
        /// other name, null included, gives an empty string.
        /// </summary>
        private string ResolveChainTypeByElementName(string name)
        {
            switch (name)
            {
                case "ViewCacheMemory":
                case "ViewCache":
                    return "ViewCache";

                case "SessionStorageMemory":
                case "SessionStorage":
                    return "SessionStorage";

                case "UserNameStorageMemory":
                case "UserNameStorage":
                    return "UserNameStorage";

                case "OutcomeStorageMemory":
                case "OutcomeStorage":
                    return "OutcomeStorage";

                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Finds the storage-type wrapper element, such as &lt;SessionStorage&gt;, that holds a
        /// chain section.
        /// </summary>
        private int GetStorageStartIdx(string strWebConfig, string storageType)
        {
            return strWebConfig.IndexOf(string.Format("<{0}>", storageType), StringComparison.InvariantCultureIgnoreCase);      
        }

        private int GetStorageEndIdx(string strWebConfig, string storageType)
        {
            return strWebConfig.IndexOf(string.Format("</{0}>", storageType), 
                GetStorageStartIdx(strWebConfig, storageType), StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// First &lt;chain&gt; opening tag at or after the wrapper's start; when the wrapper is
        /// missing, the -1 start index makes IndexOf throw.
        /// </summary>
        private int GetStartIdx(string strWebConfig, string storageType)
        {
            return strWebConfig.IndexOf(string.Format("<{0}>", Description.SectionName), 
                GetStorageStartIdx(strWebConfig,storageType), StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// A closing tag lying past the wrapper's own closing tag gives -1, so a chain section
        /// outside the wrapper is not used; that -1 then makes the Substring in ReplaceContent
        /// throw.
        /// </summary>
        private int  GetEndIdx(string strWebConfig, string storageType)
        {
            int result = strWebConfig.IndexOf(string.Format("</{0}>", Description.SectionName), GetStartIdx(strWebConfig, storageType), StringComparison.InvariantCultureIgnoreCase);

            return result > GetStorageEndIdx(strWebConfig, storageType) ? -1 : result;
        }

        /// <summary>
        /// Groups the records by the storage type their label resolves to, keeping first-seen
        /// order, and rewrites each type's chain section in turn.
        /// </summary>
        public override string ReplaceContent(string strWebConfig)
        {
            if (!FoundOldAdds.Any())
                return strWebConfig;

            List<string> storages = new List<string>();

            foreach (add add in FoundOldAdds)
            {
                var storage = this.ResolveChainTypeByElementName(add.label);

                if (!storages.Contains(storage))
                    storages.Add(storage); 
            }

            // Each pass searches and splices the text left by the previous pass, because earlier
            // splices shift every later position.
            string result = string.Copy(strWebConfig);

            foreach (string storageType in storages)
            {
                // Records whose labels resolve to the same type all go into one chain section, in
                // FoundOldAdds order; labels with no known type form an empty-string group.
                var storageContents = FoundOldAdds.FindAll(a => string.Equals( ResolveChainTypeByElementName(a.label), storageType));

                // A failure for one type, such as a missing wrapper or chain, skips that type and
                // keeps the text from earlier passes.
                try
                {
                    StringBuilder item = new StringBuilder();
                
                    foreach (add storageContent in storageContents)
                        item.AppendFormat("{0}\r\n", new StorageChainElement().ToString(storageContent));

                    // Same splice as the base ReplaceContent, but with the chain tags searched
                    // within this type's wrapper.
                    result = String.Format("{0}\r\n{1}{2}{3}",
                        result.Substring(0, GetStartIdx(result, storageType) + Description.SectionName.Length + 2),
                        item, new String(' ', 2 * TAB_SIZE),
                        result.Substring(GetEndIdx(result, storageType)));
                }
                catch { }
            }

            return result;
        }
    }

    /// <summary>
    /// One storage in a chain, with a name, a storage given either as a type name or as a type
    /// code, optional isolation and remove policies, and storage-specific properties.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute(IsNullable = false)]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [Serializable()]
    public class StorageChainElement : ISectionAddableElement
    {
        public add BuildAdd()
        {
            // Runs only when no code is set but a type name is. The name is searched for known
            // class names, and a later match overrides an earlier one.
            if(string.IsNullOrEmpty(this.StorageTypeCode) && ! string.IsNullOrEmpty(this.StorageTypeName))
            {
                // Ищем тип по имени
                string typeCode = string.Empty;

                if (this.StorageTypeName.Contains("WebCacheObjectStorage"))
                    typeCode = Storage.TYPE_CODE_WEBCACHE;

                if (this.StorageTypeName.Contains("MemoryObjectStorage"))
                    typeCode = Storage.TYPE_CODE_MEMORY;

                if (this.StorageTypeName.Contains("FileObjectStorage"))
                    typeCode = Storage.TYPE_CODE_FILE;

                if (this.StorageTypeName.Contains("RedisObjectStorage"))
                    typeCode = Storage.TYPE_CODE_REDIS;

                // On a match the element itself changes: the code is set and the name cleared, so
                // later calls skip this branch.
                if(!string.IsNullOrEmpty(typeCode))
                {
                    this.StorageTypeCode = typeCode;
                    this.StorageTypeName = string.Empty;
                }
            }

            // Value is the type code (or, for a type name with no known code, that name) followed by
            // the short text of the properties, which ToString reads back after the first '['.
            string value = string.Format("{0}{1}", 
                string.IsNullOrEmpty(this.StorageTypeCode) ? this.StorageTypeName : this.StorageTypeCode,this.PrivatePropertiesConfig == null ? string.Empty : this.PrivatePropertiesConfig.GetShortDescription(this.StorageTypeCode));

            // Key holds the policies as #name:value pieces, each value being the policy object's
            // text; ToString(add) splits them back on '#' and the first ':'. With only a remove
            // policy, the key is "#removePolicy:" followed by that policy's text.
            StringBuilder key = new StringBuilder();

            if (IsolationPolicyConfig != null)
                key.AppendFormat("#isolationPolicy:{0}", IsolationPolicyConfig);

            if (RemovePolicyConfig != null)
                key.AppendFormat("#removePolicy:{0}", RemovePolicyConfig);

            // The label carries the element name, which ToString writes back as the name attribute
            // and which StorageChain uses to pick the chain type.
            return new add{ group = "Storages", Key = key.ToString(), label = this.Name, value = value, Value = value };
        }

        public string ToString(add add)
        {
            // val[0] is the code or type name, and val[1], when present, holds the properties.
            string [] val = add.Value.Split(new char[] { '[' });
            string typecode = val[0];

            // A type name, which holds its namespace's dots, goes back into type; a code into typecode.
            StringBuilder result = new StringBuilder
                            (string.Format("{0}<add name=\"{1}\" {3}=\"{2}\">\r\n", new string(' ', 3 * ConfigSectionWithAdds.TAB_SIZE), add.label, typecode, typecode.Contains(".") ? "type" : "typecode"));

            // Each "#" piece is split at its first ':' into the name and its value; unknown names
            // are skipped.
            string[] options = add.Key.Split(new char[] {'#'}, StringSplitOptions.RemoveEmptyEntries);
            string[] kv;

            foreach (var opt in options)
            {
                kv = opt.Split(new char[] { ':' }, 2);
                switch(kv[0])
                {
                    case "isolationPolicy":
                        result.Append(StorageChainIsolationPolicyElement.ToXml(kv[1]));
                        break;

                    case "removePolicy":
                        result.Append(StorageChainRemovePolicyElement.ToXml(kv[1]));
                        break;
                }
            }

            string propIn = string.Empty;

            // Only the text between the first and second '[' is used, with trailing ']' removed;
            // with no '[' the properties text stays empty.
            if (val.Length > 1 )
                propIn = val[1].TrimEnd(']');

            // Properties come last, after any policies, and the closing </add> is indented like
            // the opening line.
            result.Append( StoragePrivatePropertiesElementCollection.ToXml(typecode, propIn));

            result.AppendFormat("{0}</add>", new string(' ', 3 * ConfigSectionWithAdds.TAB_SIZE));

            return result.ToString();

        }

        [System.Xml.Serialization.XmlAttributeAttribute("name")]
        public string Name { get; set; }

        /// <summary>
        /// Type name of the storage; BuildAdd clears it once it derives a code from it.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute("type")]
        public string StorageTypeName { get; set; }
    
        /// <summary>
        /// Short type code such as Storage.TYPE_CODE_REDIS, which BuildAdd prefers over the type
        /// name.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute("typecode")]
        public string StorageTypeCode { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("isolationPolicy")]
        public StorageChainIsolationPolicyElement IsolationPolicyConfig { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("removePolicy")]
        public StorageChainRemovePolicyElement RemovePolicyConfig { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("properties")]
        public StoragePrivatePropertiesElementCollection PrivatePropertiesConfig { get; set; }
    }
}
