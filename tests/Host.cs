using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServerManager.Tests
{
	/// <summary>
	/// The application in its real host: start.sh's nginx and fastcgi-mono-server4 on free loopback
	/// ports, serving a temp copy of the application root with its own Settings, the stand-ins' state
	/// in a temp folder. Reset gives each test fresh settings, IIS state, repository and sites.
	/// </summary>
	public sealed class Host : IDisposable
	{
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "sm-tests-" + Guid.NewGuid().ToString("N"));
		public readonly string Url;
		readonly string repoRoot;
		readonly string port;

		public string Root { get { return Path.Combine(Dir, "root"); } }
		public string State { get { return Path.Combine(Dir, "state"); } }
		public string Repo { get { return Path.Combine(Dir, "repo"); } }
		public string Www { get { return Path.Combine(Dir, "www"); } }
		public string IisFile { get { return Path.Combine(State, "applicationHost.config"); } }

		/// <summary>A file with a version resource (1.0.0.0): the version an installed application shows.</summary>
		public static string VersionedFile { get { return typeof(Microsoft.Web.Administration.ServerManager).Assembly.Location; } }

		public Host()
		{
			repoRoot = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(repoRoot, "start.sh")))
				repoRoot = Path.GetDirectoryName(repoRoot.TrimEnd('/'));
			Directory.CreateDirectory(Path.Combine(Root, "Settings"));
			File.Copy(Path.Combine(repoRoot, "src", "Web.config"), Path.Combine(Root, "Web.config"));
			Reset();
			port = FreePort().ToString();
			var start = new ProcessStartInfo("bash", Path.Combine(repoRoot, "start.sh")) { UseShellExecute = false, RedirectStandardOutput = true };
			start.EnvironmentVariables["SM_ROOT"] = Root;
			start.EnvironmentVariables["SM_PORT"] = port;
			start.EnvironmentVariables["SM_FASTCGI_PORT"] = FreePort().ToString();
			start.EnvironmentVariables["SM_RUN"] = Path.Combine(Dir, "run");
			start.EnvironmentVariables["SERVERMANAGER_STATE"] = State;
			using (var process = Process.Start(start))
			{
				Url = process.StandardOutput.ReadToEnd().Trim();
				process.WaitForExit();
				Assert.True(process.ExitCode == 0, "start.sh failed: " + Url);
			}
		}

		static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int free = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return free;
		}

		public void Dispose()
		{
			var stop = new ProcessStartInfo("bash", Path.Combine(repoRoot, "start.sh") + " stop") { UseShellExecute = false };
			stop.EnvironmentVariables["SM_PORT"] = port;
			stop.EnvironmentVariables["SM_RUN"] = Path.Combine(Dir, "run");
			using (var process = Process.Start(stop))
				process.WaitForExit();
			Directory.Delete(Dir, true);
		}

		/// <summary>Settings with a web application (category Sites) and a service (category Services), no IIS applications.</summary>
		public void Reset()
		{
			foreach (string dir in new[] { State, Repo, Www, Path.Combine(Root, "TEMP") })
			{
				if (Directory.Exists(dir))
					Directory.Delete(dir, true);
				Directory.CreateDirectory(dir);
			}
			foreach (string file in Directory.GetFiles(Path.Combine(Root, "Settings")))
				File.Delete(file);
			File.WriteAllText(Path.Combine(Root, "Settings", "applications.xml"), string.Format(
				"<appInfo urlupd=\"{0}\" pathToCreate=\"{1}\"><Applications>" +
				"<app id=\"web\" name=\"Web\" AppType=\"Application\" Logs=\"Logs\" Temp=\"Temp\"><root>web.config</root><dllVersion>BIN\\App.dll</dllVersion><update>Demo.Web</update></app>" +
				"<app id=\"svc\" name=\"Service\" type=\"WinService\"><dllVersion>Service.exe</dllVersion><update>Demo.Service</update></app>" +
				"</Applications></appInfo>", Repo, Www));
			File.WriteAllText(Path.Combine(Root, "Settings", "usercategory.xml"),
				"<userCategories><Categories><cat name=\"Sites\" site=\"Default Web Site\"><app_id>web</app_id></cat>" +
				"<cat name=\"Services\" type=\"WinService\"><app_id>svc</app_id></cat></Categories></userCategories>");
			WriteIis("");
		}

		/// <summary>IIS state: Default Web Site with the root application (this ServerManager), the given applications and two pools.</summary>
		public void WriteIis(string applications, string locations = "")
		{
			File.WriteAllText(IisFile, string.Format(
				"<configuration><system.applicationHost><applicationPools><add name=\"DefaultAppPool\" state=\"Started\" /><add name=\"Pool1\" state=\"Stopped\" /></applicationPools>" +
				"<sites><site name=\"Default Web Site\" id=\"1\"><application path=\"/\" applicationPool=\"DefaultAppPool\"><virtualDirectory path=\"/\" physicalPath=\"{0}\" /></application>{1}" +
				"<bindings><binding protocol=\"http\" bindingInformation=\"127.0.0.1:8081:sm.local\" /></bindings></site></sites></system.applicationHost>{2}</configuration>",
				Root, applications, locations));
		}

		/// <summary>An installed web application at www/name, registered in IIS as /name in Pool1; returns its folder.</summary>
		public string AddApp(string name, string webConfig, string locations = "")
		{
			string folder = Path.Combine(Www, name);
			Directory.CreateDirectory(Path.Combine(folder, "BIN"));
			File.Copy(VersionedFile, Path.Combine(folder, "BIN", "App.dll"));
			File.WriteAllText(Path.Combine(folder, "web.config"), webConfig);
			WriteIis(string.Format("<application path=\"/{0}\" applicationPool=\"Pool1\"><virtualDirectory path=\"/\" physicalPath=\"{1}\" /></application>", name, folder), locations);
			return folder;
		}

		/// <summary>A version in the update repository: its zip holds site/ with the given files (name, text).</summary>
		public string Publish(string product, string version, string history = null, string zipName = "package.zip", params string[] files)
		{
			string folder = Path.Combine(Repo, product, version);
			string site = Path.Combine(Dir, "pkg", product + version, "site");
			Directory.CreateDirectory(folder);
			Directory.CreateDirectory(Path.Combine(site, "BIN"));
			File.Copy(typeof(Host).Assembly.Location, Path.Combine(site, "BIN", "App.dll"), true);
			for (int i = 0; i < files.Length; i += 2)
				File.WriteAllText(Path.Combine(site, files[i]), files[i + 1]);
			new FastZip().CreateZip(Path.Combine(folder, zipName), Path.GetDirectoryName(site), true, null);
			if (history != null)
				File.WriteAllText(Path.Combine(folder, "history.txt"), history);
			return folder;
		}

		public static string WebConfig(string title)
		{
			return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<configuration>\r\n  <appSettings>\r\n" +
				"    <add key=\"Title\" value=\"" + title + "\" /> <!-- label=\"Заголовок\" x/>-->\r\n" +
				"  </appSettings>\r\n</configuration>\r\n";
		}

		public string Iis { get { return File.ReadAllText(IisFile); } }

		/// <summary>The call's status and answer.</summary>
		public Tuple<int, string> Send(string action, params string[] pairs)
		{
			var body = new StringBuilder();
			for (int i = 0; i < pairs.Length; i += 2)
				body.AppendFormat("{0}={1}&", Uri.EscapeDataString(pairs[i]), Uri.EscapeDataString(pairs[i + 1]));
			var request = (HttpWebRequest)WebRequest.Create(Url + "?isAjax=1&action=" + action);
			request.Method = "POST";
			request.ContentType = "application/x-www-form-urlencoded";
			request.Timeout = 120000;
			byte[] bytes = Encoding.UTF8.GetBytes(body.ToString());
			using (Stream stream = request.GetRequestStream())
				stream.Write(bytes, 0, bytes.Length);
			HttpWebResponse response;
			try
			{
				response = (HttpWebResponse)request.GetResponse();
			}
			catch (WebException e) when (e.Response != null)
			{
				response = (HttpWebResponse)e.Response;
			}
			using (response)
			using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
				return Tuple.Create((int)response.StatusCode, reader.ReadToEnd());
		}

		/// <summary>The answer of a call that must succeed, as JSON.</summary>
		public JToken Call(string action, params string[] pairs)
		{
			Tuple<int, string> answer = Send(action, pairs);
			Assert.True(answer.Item1 == 200, answer.Item2);
			return JToken.Parse(answer.Item2);
		}

		/// <summary>The message of a call that must fail with the AJAX error status.</summary>
		public string Fail(string action, params string[] pairs)
		{
			Tuple<int, string> answer = Send(action, pairs);
			Assert.Equal(555, answer.Item1);
			return answer.Item2;
		}

		/// <summary>The first application of the first category, as the browser has it.</summary>
		public JObject FirstApp()
		{
			return (JObject)Call("categories")[0]["AppSites"][0];
		}
	}

	[CollectionDefinition("host")]
	public class HostCollection : ICollectionFixture<Host>
	{
	}
}
