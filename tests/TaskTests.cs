/*
 * Exercises the task actions and the error responses. Start sends a task that runs /bin/sleep 2,
 * either immediately or with a schedule serialised as JSON under "shedule". taskGet then reports
 * the task's Type, BeginDateTime, Running state and Text. ErrorTests calls an unknown action and
 * checks the message and the HTTP status with and without the extAjax header.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServerManager.Tests
{
	[Collection("host")]
	public class TaskTests
	{
		readonly Host host;

		public TaskTests(Host host)
		{
			this.host = host;
			host.Reset();
		}

		JToken Start(string id, bool now, object shedule)
		{
			// Sleeping 2 seconds keeps the task running long enough to observe Running and to be
			// refused a second start.
			var pairs = new List<string> { "id", id, "description", "Обновление", "file", "/bin/sleep", "args", "2", "now", now ? "true" : "false" };
			// With no schedule the "shedule" key is left out entirely.
			if (shedule != null)
				pairs.AddRange(new[] { "shedule", JObject.FromObject(shedule).ToString() });
			return host.Call("taskStart", pairs.ToArray());
		}

		[Fact]
		public void TaskStartedNowRunsAndCantStartTwice()
		{
			Assert.Equal("", (string)Start("now", true, null));
			JToken task = host.Call("taskGet", "id", "now");
			Assert.True((bool)task["Running"]);
			// A task started now reports Type 7.
			Assert.Equal(7, (int)task["Type"]);
			Assert.Equal("Задача уже запущена. Ожидайте завершения", (string)Start("now", true, null));
			// 2.5 seconds outlasts the 2-second sleep, so the task has finished and can start
			// again.
			Thread.Sleep(2500);
			Assert.False((bool)host.Call("taskGet", "id", "now")["Running"]);
			Assert.Equal("", (string)Start("now", true, null));
		}

		[Fact]
		public void ScheduledTasksKeepTheirKindAndStart()
		{
			var begin = new DateTime(2026, 12, 16, 10, 30, 0);
			foreach (int type in new[] { 1, 2, 3, 4 })
			{
				Assert.Equal("", (string)Start("task" + type, false, new { Type = type, BeginDateTime = begin }));
				JToken task = host.Call("taskGet", "id", "task" + type);
				Assert.Equal(type, (int)task["Type"]);
				Assert.Equal(begin, (DateTime)task["BeginDateTime"]);
				Assert.False((bool)task["Running"]);
			}
			// Type 3's text names the weekday of the start, and type 4's text names its day of the
			// month.
			Assert.Contains("Wednesday", (string)host.Call("taskGet", "id", "task3")["Text"]);
			Assert.Contains("day 16", (string)host.Call("taskGet", "id", "task4")["Text"]);
		}

		[Fact]
		public void UnsupportedOrMissingScheduleRegistersNothing()
		{
			Assert.Equal("Данный вид события не поддерживается - 6", (string)Start("idle", false, new { Type = 6 }));
			Assert.Equal("Не переданы настройки старта события", (string)Start("none", false, null));
			// An id with no registered task reports Type 0.
			Assert.Equal(0, (int)host.Call("taskGet", "id", "idle")["Type"]);
			Assert.Equal(0, (int)host.Call("taskGet", "id", "none")["Type"]);

			// An existing task stays as it was.
			Start("daily", false, new { Type = 2, BeginDateTime = DateTime.Today });
			// A rejected schedule leaves the existing task's Type 2 in place.
			Assert.Equal("Данный вид события не поддерживается - 6", (string)Start("daily", false, new { Type = 6 }));
			Assert.Equal(2, (int)host.Call("taskGet", "id", "daily")["Type"]);
		}

		[Fact]
		public void RemovedTaskIsGone()
		{
			Start("daily", false, new { Type = 2, BeginDateTime = DateTime.Today });
			Assert.Equal("OK", (string)host.Call("taskRemove", "id", "daily"));
			// After removal taskGet returns no Text.
			Assert.Null((string)host.Call("taskGet", "id", "daily")["Text"]);
			// Removing the same task a second time fails.
			host.Fail("taskRemove", "id", "daily");
		}
	}

	[Collection("host")]
	public class ErrorTests
	{
		readonly Host host;

		/// <summary>
		/// No Reset is needed here, because the test depends on no apps or tasks.
		/// </summary>
		public ErrorTests(Host host)
		{
			this.host = host;
		}

		[Fact]
		public void FailedCallAnswersWithTheAjaxErrorStatusAndMessage()
		{
			string message = host.Fail("nothing");
			Assert.StartsWith("Ошибка AJAX-вызова!", message);
			Assert.Contains("Неизвестное действие [nothing]", message);
			Assert.Contains("СТЕК:", message);

			var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(host.Url + "?action=nothing");
			request.Headers["extAjax"] = "true";
			// With the extAjax header the error comes back with status 555. Without it, as below,
			// the status is 500.
			var e = Assert.Throws<System.Net.WebException>(() => request.GetResponse());
			Assert.Equal(555, (int)((System.Net.HttpWebResponse)e.Response).StatusCode);

			e = Assert.Throws<System.Net.WebException>(() => System.Net.WebRequest.Create(host.Url + "?action=nothing").GetResponse());
			Assert.Equal(500, (int)((System.Net.HttpWebResponse)e.Response).StatusCode);
		}
	}
}
