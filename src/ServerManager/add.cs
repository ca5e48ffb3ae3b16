using System;
using System.Xml.Serialization;

namespace ServerManager
{
	/// <summary>
	/// One setting of a configuration file as a flat record: appSettings spell it key/value,
	/// SystemSettings Key/Value, and a label comes from the "&lt;!-- label=" comment merged into the
	/// element. The browser gets it as JSON and sends the edited values back the same way.
	/// </summary>
	[Serializable]
	public class add
	{
		[XmlAttribute("key")]
		public string key;

		[XmlAttribute("value")]
		public string value;

		[XmlAttribute("Key")]
		public string Key;

		[XmlAttribute("Value")]
		public string Value;

		[XmlAttribute("label")]
		public string label;

		[XmlIgnore]
		public string group;

		[XmlIgnore]
		public bool isAppSetting;
	}
}
