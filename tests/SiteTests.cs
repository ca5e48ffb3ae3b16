/*
 * Exercises the "adjust", "ssl", "remove" and "logs" actions on an application that AddApp
 * registers. Each test edits the JSON from FirstApp, sends it to an action, and checks the result
 * on disk, in the IIS configuration text from host.Iis, and in the application listing.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServerManager.Tests
{
	[Collection("host")]
	public class SiteTests
	{
		readonly Host host;

		public SiteTests(Host host)
		{
			this.host = host;
			host.Reset();
		}

		[Fact]
		public void AdjustMovesTheFolderAndChangesPathPoolAndName()
		{
			string folder = host.AddApp("app1", Host.WebConfig("t"));
			string moved = Path.Combine(host.Www, "moved");
			JObject app = host.FirstApp();
			app["Mode"] = "edit";
			app["PhisPath"] = moved;
			// Normalised to "/newapp": the space, backslash, plus and trailing slash are dropped
			// and a leading slash is added.
			app["Path"] = "new app\\+/";
			app["AppPool"] = "NewPool";
			app["Name"] = "Учёт";

			JToken adjusted = host.Call("adjust", "app", app.ToString());

			Assert.Equal("/newapp", (string)adjusted["Path"]);
			// In edit mode the folder is moved, not copied.
			Assert.False(Directory.Exists(folder));
			Assert.True(File.Exists(Path.Combine(moved, "BIN", "App.dll")));
			string iis = host.Iis;
			Assert.DoesNotContain("/app1", iis);
			Assert.Contains("<application path=\"/newapp\" applicationPool=\"NewPool\">", iis);
			Assert.Contains("physicalPath=\"" + moved + "\"", iis);
			Assert.Contains("<add name=\"NewPool\"", iis);
			JToken listed = host.FirstApp();
			Assert.Equal("Учёт", (string)listed["Name"]);
			Assert.Equal("NewPool", (string)listed["AppPool"]);
		}

		[Fact]
		public void AdjustCopyKeepsTheOriginal()
		{
			string folder = host.AddApp("app1", Host.WebConfig("t"));
			// The pool stays stopping: the copy goes ahead once the wait for it ends.
			File.WriteAllText(host.IisFile, host.Iis.Replace("state=\"Stopped\"", "state=\"Stopping\""));
			string copy = Path.Combine(host.Www, "copy");
			JObject app = host.FirstApp();
			app["Mode"] = "copy";
			app["PhisPath"] = copy;
			app["Path"] = "/copy";

			host.Call("adjust", "app", app.ToString());

			Assert.True(File.Exists(Path.Combine(folder, "BIN", "App.dll")));
			Assert.True(File.Exists(Path.Combine(copy, "BIN", "App.dll")));
			// Both applications are listed in the category, original first.
			Assert.Equal(new[] { "/app1", "/copy" }, host.Call("categories")[0]["AppSites"].Select(a => (string)a["Path"]));
		}

		[Fact]
		public void AdjustRefusesAnEmptyVirtualPath()
		{
			host.AddApp("app1", Host.WebConfig("t"));
			JObject app = host.FirstApp();
			// A path of only whitespace is rejected as empty.
			app["Path"] = " ";
			Assert.Contains("Виртуальный каталог не может быть пустым", host.Fail("adjust", "app", app.ToString()));
		}

		[Fact]
		public void SslFlagsAreSavedForTheApplication()
		{
			host.AddApp("app1", Host.WebConfig("t"));
			JObject app = host.FirstApp();
			// SSLImage is empty while the application has no SSL flags.
			Assert.Equal("", (string)app["SSLImage"]);
			app["sslFlags"] = 104;
			// The action answers with the flags it saved.
			Assert.Equal(104, (int)host.Call("ssl", "app", app.ToString()));
			// The flags go into a location element for "site/app".
			Assert.Contains("<location path=\"Default Web Site/app1\">", host.Iis);
			Assert.Equal("lock_y.png", (string)host.FirstApp()["SSLImage"]);
		}

		[Fact]
		public void RemoveDeletesTheFolderAndTheIisApplication()
		{
			string folder = host.AddApp("app1", Host.WebConfig("t"));
			// Paths are comma-separated. The unknown "/none" and the empty entry after the last
			// comma are skipped, and the call still answers "OK".
			Assert.Equal("OK", (string)host.Call("remove", "name", "Sites", "paths", "/app1,/none,"));
			Assert.False(Directory.Exists(folder));
			Assert.DoesNotContain("/app1", host.Iis);
			// An unknown category name fails the call.
			Assert.Contains("Не найдена категория [Nope]", host.Fail("remove", "name", "Nope", "paths", "/app1"));
		}

		[Fact]
		public void LogsAreReadEntryByEntry()
		{
			string folder = host.AddApp("app1", Host.WebConfig("t"));
			// A dashed line ending in CRLF starts each log entry.
			string line = "--------------------------------------------------\r\n";
			Directory.CreateDirectory(Path.Combine(folder, "Logs"));
			// Four entries are written, but only the last two have date, severity, user and thread
			// fields. The count below shows the first two are dropped.
			File.WriteAllText(Path.Combine(folder, "Logs", "app.log"),
				line + "LogConfiguration: started\r\n" + line + "short\r\n" +
				line + "2015-03-07 14:05:09,250 ERROR admin [12] Ошибка связи: нет ответа\r\n" +
				line + "2026-12-01 10:15:30,250 WARN alice 5 Не удалось открыть базу\r\n");

			JToken logs = host.Call("logs", "app", host.FirstApp().ToString());

			Assert.Equal(2, logs.Count());
			// The thread id 5 occurs in the date too: the message still begins after the thread field.
			Assert.Equal("5", (string)logs[1]["Thread"]);
			Assert.Equal("Не удалось открыть базу", ((string)logs[1]["Message"]).Trim());
			JToken entry = logs[0];
			// The comma-separated milliseconds ",250" become ".25" in the serialised date.
			Assert.Equal("2015-03-07T14:05:09.25", entry["EventDate"].ToString(Newtonsoft.Json.Formatting.None).Trim('"'));
			Assert.Equal("ERROR", (string)entry["Severity"]);
			Assert.Equal("admin", (string)entry["UserName"]);
			// A thread field keeps its brackets.
			Assert.Equal("[12]", (string)entry["Thread"]);
			Assert.Equal("Ошибка связи: нет ответа", ((string)entry["Message"]).Trim());
		}
	}
}
