// Stand-in for Microsoft.Web.Administration, the IIS configuration API: it needs IIS and no
// registry serves it. Sites, bindings, applications, virtual directories, application pools (with
// their run state) and <location> sections live in an XML file shaped like applicationHost.config,
// under the state folder of ServerManager.Stubs.StandInState (OpenRemote: that server's subfolder).
// Attribute values come back typed (bool, int, string); names match case-insensitively; a missing
// "enabled" reads true and a missing "sslFlags" reads 0, as IIS's schema defaults say.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using ServerManager.Stubs;

namespace Microsoft.Web.Administration
{
	public enum ObjectState { Starting = 0, Started = 1, Stopping = 2, Stopped = 3, Unknown = 4 }

	public enum ManagedPipelineMode { Integrated = 0, Classic = 1 }

	public sealed class ServerManager : IDisposable
	{
		readonly string file;
		XDocument doc;
		string loaded;
		bool changed;

		public ServerManager() : this(null) { }

		ServerManager(string server)
		{
			file = StandInState.File(server, "applicationHost.config");
		}

		/// <summary>The file as another ServerManager last committed it, while this one holds no changes.</summary>
		XDocument Doc
		{
			get
			{
				string text = File.Exists(file) ? File.ReadAllText(file) : "<configuration />";
				if (doc == null || (!changed && text != loaded))
				{
					doc = XDocument.Parse(text);
					loaded = text;
					doc.Changed += (sender, e) => changed = true;
				}
				return doc;
			}
		}

		/// <summary>
		/// No connection is made: the server name only selects a subfolder of the state folder, and
		/// an unknown server gives no error. IIS instead opens the remote machine's configuration
		/// and fails when it can't reach it.
		/// </summary>
		public static ServerManager OpenRemote(string serverName)
		{
			return new ServerManager(serverName);
		}

		XElement Host { get { return ConfigurationElement.Child(Doc.Root, "system.applicationHost"); } }

		public SiteCollection Sites { get { return new SiteCollection(ConfigurationElement.Child(Host, "sites")); } }

		public ApplicationPoolCollection ApplicationPools { get { return new ApplicationPoolCollection(ConfigurationElement.Child(Host, "applicationPools")); } }

		public Configuration GetApplicationHostConfiguration()
		{
			return new Configuration(Doc.Root);
		}

		public void CommitChanges()
		{
			Doc.Save(file);
			loaded = File.ReadAllText(file);
			changed = false;
		}

		/// <summary>
		/// The body is empty in this stub, while the real ServerManager releases its underlying
		/// configuration objects here.
		/// </summary>
		public void Dispose() { }
	}

	public class Configuration
	{
		readonly XElement root;

		internal Configuration(XElement root) { this.root = root; }

		public ConfigurationSection GetSection(string sectionPath, string locationPath)
		{
			string path = (locationPath ?? string.Empty).TrimEnd('/');
			XElement location = root.Elements("location").FirstOrDefault(l => string.Equals((string)l.Attribute("path"), path, StringComparison.OrdinalIgnoreCase));
			if (location == null)
			{
				location = new XElement("location", new XAttribute("path", path));
				root.Add(location);
			}
			XElement section = location;
			foreach (string part in sectionPath.Split('/'))
				section = ConfigurationElement.Child(section, part);
			return new ConfigurationSection(section);
		}
	}

	public class ConfigurationAttribute
	{
		internal ConfigurationAttribute(object value) { Value = value; }

		public object Value { get; private set; }
	}

	public class ConfigurationElement
	{
		static readonly Dictionary<string, object> defaults = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { "enabled", true }, { "sslFlags", 0 } };

		internal readonly XElement Element;

		internal ConfigurationElement(XElement element) { Element = element; }

		internal static XElement Child(XElement parent, string name)
		{
			XElement child = parent.Elements().FirstOrDefault(e => string.Equals(e.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
			if (child == null)
				parent.Add(child = new XElement(name));
			return child;
		}

		public string ElementTagName { get { return Element.Name.LocalName; } }

		public object this[string attributeName]
		{
			get { return GetAttributeValue(attributeName); }
			set { SetAttributeValue(attributeName, value); }
		}

		public ConfigurationAttribute GetAttribute(string attributeName)
		{
			return new ConfigurationAttribute(GetAttributeValue(attributeName));
		}

		public object GetAttributeValue(string attributeName)
		{
			XAttribute attribute = Attribute(attributeName);
			if (attribute == null)
				return defaults.ContainsKey(attributeName) ? defaults[attributeName] : null;
			bool flag;
			int number;
			// The type is guessed from the text rather than taken from a schema as IIS does. Any
			// attribute reading "true" or "false" comes back as bool and any whole number as int,
			// so a string attribute holding "8080" reads as an int here.
			if (bool.TryParse(attribute.Value, out flag))
				return flag;
			if (int.TryParse(attribute.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
				return number;
			return attribute.Value;
		}

		/// <summary>
		/// No schema check is made, so any attribute name is written, whereas IIS throws for an
		/// attribute that the element's schema does not define.
		/// </summary>
		public void SetAttributeValue(string attributeName, object value)
		{
			string text = value is bool ? value.ToString().ToLowerInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture);
			XAttribute attribute = Attribute(attributeName);
			if (attribute != null)
				attribute.Value = text;
			else
				Element.SetAttributeValue(attributeName, text);
		}

		internal string Text(string attributeName)
		{
			XAttribute attribute = Attribute(attributeName);
			return attribute == null ? null : attribute.Value;
		}

		XAttribute Attribute(string name)
		{
			return Element.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
		}
	}

	public class ConfigurationSection : ConfigurationElement
	{
		internal ConfigurationSection(XElement element) : base(element) { }

		public ConfigurationElementCollection GetCollection(string collectionName)
		{
			return new ConfigurationElementCollection(Child(Element, collectionName));
		}
	}

	public class ConfigurationElementCollectionBase<T> : ConfigurationElement, IEnumerable<T> where T : ConfigurationElement
	{
		readonly string tag;
		readonly Func<XElement, T> wrap;

		internal ConfigurationElementCollectionBase(XElement element, string tag, Func<XElement, T> wrap) : base(element)
		{
			this.tag = tag;
			this.wrap = wrap;
		}

		public T CreateElement()
		{
			return wrap(new XElement(tag));
		}

		public T Add(T element)
		{
			Element.Add(element.Element);
			return element;
		}

		public void Remove(T element)
		{
			element.Element.Remove();
		}

		public T this[int index] { get { return this.ElementAt(index); } }

		internal T Find(string attributeName, string value)
		{
			return this.FirstOrDefault(e => string.Equals(e.Text(attributeName), value, StringComparison.OrdinalIgnoreCase));
		}

		public IEnumerator<T> GetEnumerator()
		{
			return Element.Elements().Where(e => string.Equals(e.Name.LocalName, tag, StringComparison.OrdinalIgnoreCase)).Select(wrap).ToList().GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}

	public class ConfigurationElementCollection : ConfigurationElementCollectionBase<ConfigurationElement>
	{
		internal ConfigurationElementCollection(XElement element) : base(element, "add", e => new ConfigurationElement(e)) { }

		public ConfigurationElement CreateElement(string elementTagName)
		{
			return new ConfigurationElement(new XElement(elementTagName));
		}
	}

	public sealed class SiteCollection : ConfigurationElementCollectionBase<Site>
	{
		internal SiteCollection(XElement element) : base(element, "site", e => new Site(e)) { }

		public new Site this[string name] { get { return Find("name", name); } }
	}

	public sealed class Site : ConfigurationElement
	{
		internal Site(XElement element) : base(element) { }

		public string Name { get { return Text("name"); } }

		public ApplicationCollection Applications { get { return new ApplicationCollection(Element); } }

		public BindingCollection Bindings { get { return new BindingCollection(Child(Element, "bindings")); } }
	}

	public sealed class BindingCollection : ConfigurationElementCollectionBase<Binding>
	{
		internal BindingCollection(XElement element) : base(element, "binding", e => new Binding(e)) { }
	}

	/// <summary>bindingInformation is "address:port:host", with "*" for any address.</summary>
	public sealed class Binding : ConfigurationElement
	{
		internal Binding(XElement element) : base(element) { }

		string[] Information { get { return (Text("bindingInformation") ?? "*:80:").Split(':'); } }

		public string Protocol { get { return Text("protocol"); } }

		public string Host { get { return Information.Length > 2 ? Information[2] : string.Empty; } }

		public IPEndPoint EndPoint
		{
			get
			{
				string[] info = Information;
				return new IPEndPoint(info[0] == "*" || info[0] == string.Empty ? IPAddress.Any : IPAddress.Parse(info[0]), int.Parse(info[1], CultureInfo.InvariantCulture));
			}
		}

		/// <summary>The certificateHash attribute holds the hash as hex digits.</summary>
		/// <summary>Null when no certificate is assigned to the binding.</summary>
		public byte[] CertificateHash
		{
			get
			{
				string hex = Text("certificateHash");
				if (hex == null)
					return null;
				return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
			}
		}
	}

	public sealed class ApplicationCollection : ConfigurationElementCollectionBase<Application>
	{
		internal ApplicationCollection(XElement element) : base(element, "application", e => new Application(e)) { }

		public new Application this[string path] { get { return Find("path", path); } }
	}

	public sealed class Application : ConfigurationElement
	{
		internal Application(XElement element) : base(element) { }

		public string Path { get { return Text("path"); } }

		public string ApplicationPoolName
		{
			get { return Text("applicationPool"); }
			set { SetAttributeValue("applicationPool", value); }
		}

		public VirtualDirectoryCollection VirtualDirectories { get { return new VirtualDirectoryCollection(Element); } }
	}

	public sealed class VirtualDirectoryCollection : ConfigurationElementCollectionBase<VirtualDirectory>
	{
		internal VirtualDirectoryCollection(XElement element) : base(element, "virtualDirectory", e => new VirtualDirectory(e)) { }
	}

	public sealed class VirtualDirectory : ConfigurationElement
	{
		internal VirtualDirectory(XElement element) : base(element) { }

		public string PhysicalPath { get { return Text("physicalPath"); } }
	}

	public sealed class ApplicationPoolCollection : ConfigurationElementCollectionBase<ApplicationPool>
	{
		internal ApplicationPoolCollection(XElement element) : base(element, "add", e => new ApplicationPool(e)) { }

		public new ApplicationPool this[string name] { get { return Find("name", name); } }

		public ApplicationPool Add(string name)
		{
			ApplicationPool pool = CreateElement();
			pool.SetAttributeValue("name", name);
			return Add(pool);
		}
	}

	/// <summary>The run state, which IIS keeps in its worker process manager, is the "state" attribute here.</summary>
	public sealed class ApplicationPool : ConfigurationElement
	{
		internal ApplicationPool(XElement element) : base(element) { }

		public string Name { get { return Text("name"); } }

		public ObjectState State
		{
			get { return (ObjectState)Enum.Parse(typeof(ObjectState), Text("state") ?? "Started", true); }
		}

		/// <summary>
		/// Start and Stop only edit the document, so the new state lasts only after CommitChanges
		/// and no pool actually starts or halts. IIS starts or stops the pool at once.
		/// </summary>
		public ObjectState Start()
		{
			SetAttributeValue("state", ObjectState.Started);
			return State;
		}

		public ObjectState Stop()
		{
			SetAttributeValue("state", ObjectState.Stopped);
			return State;
		}

		public string ManagedRuntimeVersion { set { SetAttributeValue("managedRuntimeVersion", value); } }

		public ManagedPipelineMode ManagedPipelineMode { set { SetAttributeValue("managedPipelineMode", value); } }

		public bool AutoStart { set { SetAttributeValue("autoStart", value); } }

		public ApplicationPoolProcessModel ProcessModel { get { return new ApplicationPoolProcessModel(Child(Element, "processModel")); } }

		public ApplicationPoolRecycling Recycling { get { return new ApplicationPoolRecycling(Child(Element, "recycling")); } }
	}

	public sealed class ApplicationPoolProcessModel : ConfigurationElement
	{
		internal ApplicationPoolProcessModel(XElement element) : base(element) { }

		public long MaxProcesses { set { SetAttributeValue("maxProcesses", value); } }

		public bool LoadUserProfile { set { SetAttributeValue("loadUserProfile", value); } }

		public TimeSpan IdleTimeout { set { SetAttributeValue("idleTimeout", value); } }
	}

	public sealed class ApplicationPoolRecycling : ConfigurationElement
	{
		internal ApplicationPoolRecycling(XElement element) : base(element) { }

		public bool DisallowOverlappingRotation { set { SetAttributeValue("disallowOverlappingRotation", value); } }

		public ApplicationPoolPeriodicRestart PeriodicRestart { get { return new ApplicationPoolPeriodicRestart(Child(Element, "periodicRestart")); } }
	}

	public sealed class ApplicationPoolPeriodicRestart : ConfigurationElement
	{
		internal ApplicationPoolPeriodicRestart(XElement element) : base(element) { }

		public ScheduleCollection Schedule { get { return new ScheduleCollection(Child(Element, "schedule")); } }
	}

	public sealed class ScheduleCollection : ConfigurationElementCollectionBase<ConfigurationElement>
	{
		internal ScheduleCollection(XElement element) : base(element, "add", e => new ConfigurationElement(e)) { }

		public ConfigurationElement Add(TimeSpan time)
		{
			ConfigurationElement schedule = CreateElement();
			schedule.SetAttributeValue("value", time);
			return Add(schedule);
		}
	}
}
