/*
 * Describes web.config sections that hold lists of add elements and rewrites them as text. Each
 * section class names its tag through ConfigSectionDescriptionAttribute. XmlSerializer fills its
 * typed elements, Adds turns them into generic add items through BuildAdd, and ReplaceContent
 * writes FoundOldAdds back between the section's opening and closing tags using the element type's
 * ToString.
 */
namespace Upd
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Text;
  using System.Xml.Serialization;
  using ServerManager;

  [AttributeUsage(AttributeTargets.Class)]
  public class ConfigSectionDescriptionAttribute : Attribute
  {
    public string SectionName { get; set; }
    public string AddKeyElement { get; set; }
  }

  [ConfigSectionDescription]
  public class ConfigSectionWithAdds
  {
    /// <summary>
    /// Indentation unit. Generated add lines are indented three of these.
    /// </summary>
    public const int TAB_SIZE = 4;

    [XmlIgnore]
    public List<add> FoundOldAdds { get; set; }

    public ConfigSectionDescriptionAttribute Description
    {
      get
      {
        // Read from the runtime type with inheritance, so Services reports its own "services"
        // name.
        object[] attributes = GetType().GetCustomAttributes(typeof(ConfigSectionDescriptionAttribute), true);

        if (attributes.Length == 0)
        {
          return null;
        }

        return attributes[0] as ConfigSectionDescriptionAttribute;
      }
    }

    public virtual string ReplaceContent(string strWebConfig)
    {
      return strWebConfig;
    }

    protected virtual int GetStartIdx(string strWebConfig)
    {
      // Case-insensitive search for the bare opening tag; a tag written with attributes is not
      // found.
      return strWebConfig.IndexOf(string.Format("<{0}>", Description.SectionName), StringComparison.InvariantCultureIgnoreCase);
    }

    protected virtual int GetEndIdx(string strWebConfig)
    {
      // Searches onward from the opening tag, so it must not be called while GetStartIdx is -1.
      // ReplaceContent checks that first.
      return strWebConfig.IndexOf(string.Format("</{0}>", Description.SectionName), GetStartIdx(strWebConfig), StringComparison.InvariantCultureIgnoreCase);
    }
  }

  public class ConfigSectionWithAdds<T> : ConfigSectionWithAdds where T : ISectionAddableElement, new()
  {
    public override string ReplaceContent(string strWebConfig)
    {
      // Empty FoundOldAdds, or a missing opening or closing tag, leaves the text unchanged.
      if (!FoundOldAdds.Any() || GetStartIdx(strWebConfig) == -1 || GetEndIdx(strWebConfig) == -1)
      {
        return strWebConfig;
      }

      try
      {
        var sb = GetNewSectionContent();

        // Example: for '<services>' at index 100, text up to 110 is kept, followed by a newline,
        // the generated lines, eight spaces, and the rest from '</services>' on. Any failure
        // returns the original text.
        return string.Format("{0}\r\n{1}{2}{3}",
                             strWebConfig.Substring(0,
                                                          GetStartIdx(strWebConfig) + Description.SectionName.Length + 2),
                             sb,
                             new string(' ', 8),
                             strWebConfig.Substring(GetEndIdx(strWebConfig)));
      }
      catch
      {
        return strWebConfig;
      }
    }

    protected virtual StringBuilder GetNewSectionContent()
    {
      StringBuilder sb = new StringBuilder();

      foreach (add addItem in FoundOldAdds)
      {
        // One line per item, each ended with CRLF and built by a new T.
        sb.AppendFormat("{0}\r\n", (new T()).ToString(addItem));
      }

      return sb;
    }

    [XmlIgnore]
    public List<add> Adds
    {
      get
      {
        List<add> result = new List<add>();
        var curAdd = new List<T>();

        if (Add != null)
        {
          curAdd.AddRange(Add);
        }

        // Built fresh on each read; no add elements give an empty list.
        result.AddRange(curAdd.Select(el => el.BuildAdd()));

        return result;
      }
    }

    [XmlElement("add")]
    public T[] Add { get; set; }
  }

  [Serializable]
  public class HandlerServices
  {
    [XmlElement("services")]
    public Services Services { get; set; }
  }

  [Serializable]
  [XmlType(AnonymousType = true)]
  [XmlRoot(IsNullable = false)]
  [ConfigSectionDescription(SectionName = "services", AddKeyElement = "session")]
  public class Services : ConfigSectionWithAdds<HandlerServiceElement>
  {
  }

  public class HandlerServiceElement : ISectionAddableElement
  {
    public add BuildAdd()
    {
      // The value shows the user and one '*' per password character, so user sa with password abc
      // gives sa[***]. The password itself travels in key and the session in label.
      string val = string.Format("{0}[{1}]", SqlUserName, string.IsNullOrEmpty(SqlPassword) ? string.Empty : new string('*', SqlPassword.Length));
      return new add()
      {
        group = "HandlerServices",
        key = SqlPassword,
        label = SessionID,
        value = val,
        Value = val
      };
    }

    public string ToString(add add)
    {
      // The user is the text before the first '[', empty when there is none. This breaks if the
      // user name itself contains '['.
      string[] valParts = add.Value.Split(new[] { '[' });
      string user = valParts[0];
      string password = add.key ?? string.Empty; 
      // Reverses BuildAdd: session comes from label and password from key, all escaped, indented
      // twelve spaces.
      return string.Format(@"{3}<add session=""{0}"" user=""{1}"" password=""{2}""/>",
                          System.Security.SecurityElement.Escape(add.label), System.Security.SecurityElement.Escape(user), System.Security.SecurityElement.Escape(password), new string(' ', 3 * ConfigSectionWithAdds.TAB_SIZE));
    }
    
    [XmlAttribute("session")]
    public string SessionID { get; set; }

    [XmlAttribute("user")]
    public string SqlUserName { get; set; }

    [XmlAttribute("password")]
    public string SqlPassword { get; set; }
  }

  [Serializable]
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
    public StorageChain FindChain(add add)
    {
      // Matches a chain whose Name equals the label exactly, skipping null storages and chains.
      // Returns null when none matches.
      var sectionByLabel = this.FirstOrDefault(c => c != null && c.Chain != null && string.Equals(c.Chain.Name, add.label));

      if (sectionByLabel == null)
      {
        return null;
      }

      return sectionByLabel.Chain;
    }
  }
}
