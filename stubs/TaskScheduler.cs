// Stand-in for Microsoft.Win32.TaskScheduler (the Windows Task Scheduler wrapper): the served
// TaskScheduler package fails here ("The Task Scheduler library version for this system cannot be
// determined"). Task definitions are kept in tasks.xml under the state folder of
// ServerManager.Stubs.StandInState; there is no scheduler service, so only a RegistrationTrigger
// fires: it runs the ExecAction at once, and the task reads Running while that process, kept in
// this process, runs. TaskTriggerType, DaysOfTheWeek and MonthsOfTheYear keep Windows' values.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ServerManager.Stubs;

namespace Microsoft.Win32.TaskScheduler
{
	public enum TaskTriggerType { Event = 0, Time = 1, Daily = 2, Weekly = 3, Monthly = 4, MonthlyDOW = 5, Idle = 6, Registration = 7, Boot = 8, Logon = 9, SessionStateChange = 11, Custom = 12 }

	public enum TaskState { Unknown = 0, Disabled = 1, Queued = 2, Ready = 3, Running = 4 }

	[Flags]
	public enum DaysOfTheWeek : short { Sunday = 1, Monday = 2, Tuesday = 4, Wednesday = 8, Thursday = 16, Friday = 32, Saturday = 64, AllDays = 127 }

	[Flags]
	public enum MonthsOfTheYear : short { January = 1, February = 2, March = 4, April = 8, May = 16, June = 32, July = 64, August = 128, September = 256, October = 512, November = 1024, December = 2048, AllMonths = 4095 }

	public sealed class TaskService : IDisposable
	{
		public TaskFolder RootFolder { get { return new TaskFolder(); } }

		public TaskDefinition NewTask()
		{
			return new TaskDefinition();
		}

		/// <summary>
		/// This Dispose does nothing. The library's TaskService releases its connection to the Task
		/// Scheduler service when disposed.
		/// </summary>
		public void Dispose() { }
	}

	public sealed class TaskFolder
	{
		static readonly Dictionary<string, Process> running = new Dictionary<string, Process>();

		readonly string file = StandInState.File(null, "tasks.xml");

		XDocument Load()
		{
			return File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("tasks"));
		}

		static XElement Find(XDocument doc, string name)
		{
			return doc.Root.Elements("task").FirstOrDefault(t => string.Equals((string)t.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));
		}

		public TaskCollection Tasks
		{
			get
			{
				var tasks = new TaskCollection();
				foreach (XElement t in Load().Root.Elements("task"))
				{
					string name = (string)t.Attribute("name");
					var definition = new TaskDefinition();
					definition.RegistrationInfo.Description = (string)t.Attribute("description");
					foreach (XElement tr in t.Elements("trigger"))
						definition.Triggers.Add(new Trigger((TaskTriggerType)(int)tr.Attribute("type"), (string)tr.Attribute("text")) { StartBoundary = DateTime.Parse((string)tr.Attribute("start"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) });
					foreach (XElement a in t.Elements("exec"))
						definition.Actions.Add(new ExecAction((string)a.Attribute("path"), (string)a.Attribute("arguments"), (string)a.Attribute("workingDirectory")));
					Process process;
					lock (running)
						running.TryGetValue(file + "|" + name.ToLowerInvariant(), out process);
					// State is fixed here when Tasks is read, so a held Task keeps showing Running
					// after its process exits. The library's Task.State asks the scheduler each
					// time it is read.
					tasks.Add(new Task(name, definition, process != null && !process.HasExited ? TaskState.Running : TaskState.Ready));
				}
				return tasks;
			}
		}

		public void DeleteTask(string name, bool exceptionOnNotExists)
		{
			XDocument doc = Load();
			XElement task = Find(doc, name);
			if (task == null)
			{
				if (exceptionOnNotExists)
					throw new FileNotFoundException("The task does not exist", name);
				return;
			}
			task.Remove();
			doc.Save(file);
		}

		public Task RegisterTaskDefinition(string path, TaskDefinition definition)
		{
			XDocument doc = Load();
			XElement old = Find(doc, path);
			if (old != null)
				old.Remove();
			doc.Root.Add(new XElement("task", new XAttribute("name", path), new XAttribute("description", definition.RegistrationInfo.Description ?? string.Empty),
				definition.Triggers.Select(t => new XElement("trigger", new XAttribute("type", (int)t.TriggerType), new XAttribute("start", t.StartBoundary.ToString("o", CultureInfo.InvariantCulture)), new XAttribute("text", t.ToString()))),
				definition.Actions.Select(a => new XElement("exec", new XAttribute("path", a.Path), new XAttribute("arguments", a.Arguments ?? string.Empty), new XAttribute("workingDirectory", a.WorkingDirectory ?? string.Empty)))));
			doc.Save(file);

			if (definition.Triggers.Any(t => t.TriggerType == TaskTriggerType.Registration))
			{
				foreach (ExecAction action in definition.Actions)
				{
					var start = new ProcessStartInfo(action.Path, action.Arguments ?? string.Empty) { UseShellExecute = false };
					if (!string.IsNullOrEmpty(action.WorkingDirectory))
						start.WorkingDirectory = action.WorkingDirectory;
					Process process = Process.Start(start);
					lock (running)
						running[file + "|" + path.ToLowerInvariant()] = process;
				}
			}
			return Tasks[path];
		}
	}

	public sealed class TaskCollection : List<Task>
	{
		public bool Exists(string taskName)
		{
			return this[taskName] != null;
		}

		public Task this[string name]
		{
			get { return this.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)); }
		}
	}

	public sealed class Task
	{
		internal Task(string name, TaskDefinition definition, TaskState state)
		{
			Name = name;
			Definition = definition;
			State = state;
		}

		public string Name { get; private set; }

		public TaskDefinition Definition { get; private set; }

		public TaskState State { get; private set; }
	}

	public sealed class TaskDefinition
	{
		public TaskDefinition()
		{
			RegistrationInfo = new TaskRegistrationInfo();
			Triggers = new List<Trigger>();
			Actions = new List<ExecAction>();
		}

		public TaskRegistrationInfo RegistrationInfo { get; private set; }

		public List<Trigger> Triggers { get; private set; }

		public List<ExecAction> Actions { get; private set; }
	}

	public sealed class TaskRegistrationInfo
	{
		public string Description { get; set; }
	}

	public sealed class ExecAction
	{
		public ExecAction(string path, string arguments, string workingDirectory)
		{
			Path = path;
			Arguments = arguments;
			WorkingDirectory = workingDirectory;
		}

		public string Path { get; private set; }

		public string Arguments { get; private set; }

		public string WorkingDirectory { get; private set; }
	}

	/// <summary>A trigger read back from tasks.xml keeps its type, start and text.</summary>
	public class Trigger
	{
		readonly string text;

		/// <summary>
		/// The library's Trigger is abstract, and a task read back from the scheduler gives its
		/// concrete trigger class. Here every trigger read back from tasks.xml is this base class,
		/// so a cast to DailyTrigger or TimeTrigger fails.
		/// </summary>
		internal Trigger(TaskTriggerType type, string text)
		{
			TriggerType = type;
			this.text = text;
		}

		public TaskTriggerType TriggerType { get; private set; }

		public DateTime StartBoundary { get; set; }

		protected string At { get { return StartBoundary.ToString("HH:mm", CultureInfo.InvariantCulture); } }

		protected string Starting { get { return StartBoundary.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); } }

		public override string ToString()
		{
			return text;
		}
	}

	public sealed class RegistrationTrigger : Trigger
	{
		public RegistrationTrigger() : base(TaskTriggerType.Registration, null) { }

		public override string ToString()
		{
			return "When the task is created or modified";
		}
	}

	public sealed class TimeTrigger : Trigger
	{
		public TimeTrigger(DateTime startBoundary) : base(TaskTriggerType.Time, null)
		{
			StartBoundary = startBoundary;
		}

		public override string ToString()
		{
			return string.Format("At {0} on {1}", At, Starting);
		}
	}

	public sealed class DailyTrigger : Trigger
	{
		public DailyTrigger(short daysInterval) : base(TaskTriggerType.Daily, null)
		{
			DaysInterval = daysInterval;
		}

		public short DaysInterval { get; set; }

		public override string ToString()
		{
			return string.Format(DaysInterval == 1 ? "At {0} every day, starting {2}" : "At {0} every {1} days, starting {2}", At, DaysInterval, Starting);
		}
	}

	public sealed class WeeklyTrigger : Trigger
	{
		public WeeklyTrigger(DaysOfTheWeek daysOfWeek, short weeksInterval) : base(TaskTriggerType.Weekly, null)
		{
			DaysOfWeek = daysOfWeek;
			WeeksInterval = weeksInterval;
		}

		public DaysOfTheWeek DaysOfWeek { get; set; }

		public short WeeksInterval { get; set; }

		public override string ToString()
		{
			return string.Format("At {0} every {1} of every {2} week(s), starting {3}", At, DaysOfWeek, WeeksInterval, Starting);
		}
	}

	public sealed class MonthlyTrigger : Trigger
	{
		public MonthlyTrigger(int dayOfMonth, MonthsOfTheYear monthsOfYear) : base(TaskTriggerType.Monthly, null)
		{
			DaysOfMonth = new[] { dayOfMonth };
			MonthsOfYear = monthsOfYear;
		}

		public int[] DaysOfMonth { get; set; }

		public MonthsOfTheYear MonthsOfYear { get; set; }

		public override string ToString()
		{
			return string.Format("At {0} on day {1} of {2}, starting {3}", At, string.Join(", ", DaysOfMonth), MonthsOfYear, Starting);
		}
	}
}
