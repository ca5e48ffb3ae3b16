/*
 * Exercises the "download" and "install" actions through the shared host fixture. Each test
 * registers an application folder and publishes package versions, then calls "download" to stage a
 * version and checks the JSON it returns. The install tests pass that same JSON, after optional
 * edits, back to "install". Each test reads the outcome from files on disk, from host.Iis and from
 * FirstApp.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServerManager.Tests
{
	/// <summary>
	/// Tests in one xUnit collection don't run in parallel, and every class here resets and changes
	/// the same host.
	/// </summary>
	[Collection("host")]
	public class InstallTests
	{
		readonly Host host;

		public InstallTests(Host host)
		{
			this.host = host;
			// xUnit builds a new instance for every test, so this Reset clears apps, packages and
			// IIS state left over from the test before.
			host.Reset();
		}

		/// <summary>
		/// Writes the version and mode into the caller's object, so the caller's copy changes too.
		/// Returns the host's answer: the application JSON with staging folders and FileParams
		/// added, which install takes back as it is.
		/// </summary>
		JObject Download(JObject app, string version, string mode)
		{
			app["CurrVersion"] = version;
			app["Mode"] = mode;
			return (JObject)host.Call("download", "app", app.ToString());
		}

		/// <summary>
		/// First throws when no web.config parameter has this key, so a parameter missing from the
		/// answer fails the test here.
		/// </summary>
		static JObject Param(JObject app, string key)
		{
			return (JObject)app["FileParams"]["web.config"].First(p => (string)p["key"] == key);
		}

		[Fact]
		public void DownloadUnpacksTheVersionAndMergesCurrentSettings()
		{
			host.AddApp("app1", Host.WebConfig("Текущий"));
			host.Publish("Demo.Web", "1.2.0.0", null, "package.zip", "web.config", Host.WebConfig("По умолчанию"));
			string indexed = host.Publish("Demo.Web", "1.3.0.0", null, "real.zip", "web.config", Host.WebConfig("Из index.json"));
			File.WriteAllText(Path.Combine(indexed, "decoy.zip"), "not a zip");
			File.WriteAllText(Path.Combine(indexed, "index.json"), "{\"name\":\"real.zip\"}");

			JObject app = Download(host.FirstApp(), "1.2.0.0", "update");
			string unpacked = (string)app["FolderRealNewApp"];
			Assert.True(File.Exists(Path.Combine(unpacked, "BIN", "App.dll")));
			Assert.Equal("site", Path.GetFileName(unpacked));
			// The downloaded package is kept in TEMP under the name AppName_version.zip.
			Assert.True(File.Exists(Path.Combine(host.Root, "TEMP", "Demo.Web_1.2.0.0.zip")));
			// The value comes from the application's current web.config ("Текущий"), not from the
			// package default ("По умолчанию").
			Assert.Equal("Текущий", (string)Param(app, "Title")["Value"]);
			// Quotes and spaces are trimmed before the label is compared.
			Assert.Equal("Заголовок", ((string)Param(app, "Title")["label"]).Trim('"', ' '));

			app = Download(host.FirstApp(), "1.3.0.0", "update");
			Assert.Contains("Из index.json", File.ReadAllText(Path.Combine((string)app["FolderRealNewApp"], "web.config")));
		}

		[Fact]
		public void CopyTakesTheApplicationWithoutItsLogsAndTemp()
		{
			string folder = host.AddApp("app1", Host.WebConfig("Текущий"));
			// Of these three folders only Data is expected in the copy.
			foreach (string dir in new[] { "Logs", "Temp", "Data" })
			{
				Directory.CreateDirectory(Path.Combine(folder, dir));
				File.WriteAllText(Path.Combine(folder, dir, "f.txt"), dir);
			}

			JObject app = Download(host.FirstApp(), "1.0.0.0", "copy");

			string copy = (string)app["FolderUnziped"];
			// FolderRealNewApp reports the same folder as FolderUnziped, written with forward
			// slashes.
			Assert.Equal(copy.Replace('\\', '/'), (string)app["FolderRealNewApp"]);
			Assert.True(File.Exists(Path.Combine(copy, "BIN", "App.dll")));
			Assert.True(File.Exists(Path.Combine(copy, "Data", "f.txt")));
			Assert.False(Directory.Exists(Path.Combine(copy, "Logs")));
			Assert.False(Directory.Exists(Path.Combine(copy, "Temp")));
			Assert.Equal("Текущий", (string)Param(app, "Title")["Value"]);
		}

		[Fact]
		public void InstallReplacesFilesKeepsConfigsAndRestartsThePool()
		{
			string folder = host.AddApp("app1", Host.WebConfig("Текущий"));
			// These files and the Handlers folder are not in the package. After install only
			// notes.txt remains.
			File.WriteAllText(Path.Combine(folder, "BIN", "Old.dll"), "old");
			File.WriteAllText(Path.Combine(folder, "old.aspx"), "old");
			File.WriteAllText(Path.Combine(folder, "notes.txt"), "kept");
			Directory.CreateDirectory(Path.Combine(folder, "Handlers"));
			File.WriteAllText(Path.Combine(folder, "Handlers", "h.ashx"), "old");
			// The package's install.bat touches a marker file in the application folder, which
			// proves the script ran during install.
			host.Publish("Demo.Web", "1.2.0.0", null, "package.zip", "web.config", Host.WebConfig("По умолчанию"),
				"install.bat", "touch \"" + folder + "/installed\"\n");
			JObject app = Download(host.FirstApp(), "1.2.0.0", "update");
			// Editing the returned parameter is how install gets the new web.config value.
			Param(app, "Title")["Value"] = "Изменён";

			// An empty answer means the install succeeded.
			Assert.Equal("", (string)host.Call("install", "app", app.ToString()));

			Assert.False(File.Exists(Path.Combine(folder, "BIN", "Old.dll")));
			Assert.False(File.Exists(Path.Combine(folder, "old.aspx")));
			Assert.False(Directory.Exists(Path.Combine(folder, "Handlers")));
			Assert.True(File.Exists(Path.Combine(folder, "notes.txt")));
			// The package's App.dll has the test assembly's bytes, so this proves the file was
			// replaced with the package's copy.
			Assert.Equal(File.ReadAllBytes(typeof(Host).Assembly.Location), File.ReadAllBytes(Path.Combine(folder, "BIN", "App.dll")));
			Assert.Contains("<add key=\"Title\" value=\"Изменён\"/>", File.ReadAllText(Path.Combine(folder, "web.config")));
			Assert.True(File.Exists(Path.Combine(folder, "installed")), "install.bat did not run");
			// The staging folder is deleted once the install finishes.
			Assert.False(Directory.Exists((string)app["FolderUnziped"]));
			Assert.Contains("<add name=\"Pool1\" state=\"Started\" />", host.Iis);
		}

		[Fact]
		public void NewInstallCreatesTheIisApplicationAndItsPool()
		{
			host.Publish("Demo.Web", "1.2.0.0", null, "package.zip", "web.config", Host.WebConfig("По умолчанию"));
			string folder = Path.Combine(host.Www, "fresh");
			// No application exists yet, so the JSON supplies the category, repository, folders,
			// virtual path and pool itself.
			var app = new JObject
			{
				["CategoryName"] = "Sites", ["AppName"] = "Demo.Web", ["UrlUpd"] = host.Repo, ["PathToCreate"] = host.Www,
				["PhisPath"] = folder, ["Path"] = "/fresh", ["AppPool"] = "FreshPool"
			};
			app = Download(app, "1.2.0.0", "new");

			Assert.Equal("", (string)host.Call("install", "app", app.ToString()));

			Assert.True(File.Exists(Path.Combine(folder, "BIN", "App.dll")));
			string iis = host.Iis.Replace('\\', '/');
			Assert.Contains("<application path=\"/fresh\" applicationPool=\"FreshPool\">", iis);
			Assert.Contains("physicalPath=\"" + folder + "\"", iis);
			Assert.Contains("<add name=\"FreshPool\" managedRuntimeVersion=\"v4.0\"", iis);
			// The new application is now the first listed, with the requested virtual path.
			Assert.Equal("/fresh", (string)host.FirstApp()["Path"]);
		}
	}
}
