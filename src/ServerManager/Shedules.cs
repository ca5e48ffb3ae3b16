using System;

namespace ServerManager
{
	/// <summary>
	/// Start settings of a scheduled task: Type is a TaskTriggerType value, Text the trigger as the
	/// scheduler describes it.
	/// </summary>
	public class Shedules
	{
		public int Type { get; set; }
		public DateTime BeginDateTime { get; set; }
		public string Text { get; set; }
		public bool Running { get; set; }
	}

	/// <summary>
	/// index.json of a version on the update service: the file to download.
	/// </summary>
	public class FileIndex
	{
		public string name { get; set; }
	}
}
