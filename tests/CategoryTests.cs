/*
 * Exercises the server's AJAX actions over HTTP through the shared Host: categories, self,
 * versions, history and categoryVersions. Each test first builds its own case from the fixed
 * settings: it adds IIS applications with AddApp, publishes versions to the file repository with
 * Publish, or writes extra Settings files. It then checks the JSON the browser would receive.
 * Versions are published out of order, and with 1.2 beside 1.10 or 1.9, so that ordering by string
 * and ordering by number give different answers.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServerManager.Tests
{
	/// <summary>
	/// Every class in the "host" collection shares one Host instance, and xUnit runs the tests of a
	/// collection one after another, so no two tests touch the running server at once.
	/// </summary>
	[Collection("host")]
	public class CategoryTests
	{
		readonly Host host;

		public CategoryTests(Host host)
		{
			this.host = host;
			// xUnit creates a new CategoryTests for each test, so this Reset runs before every
			// test and clears whatever the previous test left in the shared host.
			host.Reset();
		}

		[Fact]
		public void CategoriesListApplicationsWithVersionsSslUserNameAndCluster()
		{
			// The location block gives app1's access element an sslFlags value, and the test
			// expects SSLImage to be lock.png because of it.
			string folder = host.AddApp("app1", Host.WebConfig("t"), "<location path=\"Default Web Site/app1\"><system.webServer><security><access sslFlags=\"40\" /></security></system.webServer></location>");
			host.Publish("Demo.Web", "1.2.0.0", "Новое в 1.2");
			host.Publish("Demo.Web", "1.10.0.0", "Новое в 1.10");
			File.WriteAllText(Path.Combine(host.Root, "Settings", "sitenames.json"), "[{\"Name\":\"Касса\",\"Path\":\"" + folder + "\"}]");
			// The only neighbour is this server's own base URL, with the handler path cut from
			// Url, and the cluster list names app1.
			File.WriteAllText(Path.Combine(host.Root, "Settings", "cluster.json"), "{\"Neighbors\":[\"" + host.Url.Replace("/ServerManager.ashx", "") + "\"],\"AppList\":[\"app1\"]}");

			JToken categories = host.Call("categories");

			Assert.Equal(new[] { "Sites", "Services" }, categories.Select(c => (string)c["Name"]));
			// idx is the category's position in the list, here 1 for Services.
			Assert.Equal(1, (int)categories[1]["idx"]);
			JToken app = categories[0]["AppSites"].Single();
			Assert.Equal("/app1", (string)app["Path"]);
			// Version is the installed version, read from BIN/App.dll, which AddApp copies from
			// Host.VersionedFile.
			Assert.Equal("1.0.0.0", (string)app["Version"]);
			Assert.Equal("1.10.0.0", (string)app["CurrVersion"]);
			Assert.Equal("Новое в 1.10", (string)app["CurrVersionHistory"]);
			Assert.Equal("docrequest.png", (string)app["Img_history"]);
			Assert.Equal("down.png", (string)app["Img_update"]);
			Assert.Equal("lock.png", (string)app["SSLImage"]);
			Assert.Equal("Касса", (string)app["Name"]);
			Assert.Equal("Pool1", (string)app["AppPool"]);
			// The neighbour (this same node, asked without cluster info) serves app1 in the same version.
			Assert.Equal("2_1_2", (string)app["ClusterInfo"]);
		}

		[Fact]
		public void UpdateImageComparesVersionsAsNumbers()
		{
			host.AddApp("app1", Host.WebConfig("t"));
			JToken app = host.FirstApp();
			Assert.Equal("", (string)app["CurrVersion"]);
			Assert.Equal("galka.png", (string)app["Img_update"]);
			host.Publish("Demo.Web", "0.9.0.0");
			Assert.Equal("galka.png", (string)host.FirstApp()["Img_update"]);
			host.Publish("Demo.Web", "1.0.0.0");
			Assert.Equal("galka.png", (string)host.FirstApp()["Img_update"]);
			host.Publish("Demo.Web", "1.0.0.1");
			Assert.Equal("down.png", (string)host.FirstApp()["Img_update"]);
		}

		[Fact]
		public void ApplicationsThatNoSettingRecognisesAreLeftOut()
		{
			string folder = host.AddApp("app1", Host.WebConfig("t"));
			// Removing web.config takes away the file named in the app's root setting in
			// applications.xml, so the folder matches no application and the list is empty.
			File.Delete(Path.Combine(folder, "web.config"));
			Assert.Empty(host.Call("categories")[0]["AppSites"]);
		}

		[Fact]
		public void WithoutUserCategoriesTheCategoriesComeFromApplicationsXml()
		{
			string settings = Path.Combine(host.Root, "Settings");
			// An empty usercategory.xml makes the server take its categories from the
			// CategoriesInfos block, which the next line adds to applications.xml.
			File.WriteAllText(Path.Combine(settings, "usercategory.xml"), "");
			string applications = Path.Combine(settings, "applications.xml");
			File.WriteAllText(applications, File.ReadAllText(applications).Replace("</appInfo>", "<CategoriesInfos><cat name=\"Web\"><app_id>web</app_id></cat></CategoriesInfos></appInfo>"));
			Assert.Equal("Web", (string)host.Call("categories").Single()["Name"]);
		}

		[Fact]
		public void SelfEntryDescribesThisServerManager()
		{
			host.Publish("Allabex.ServerManager", "3.1.0.0");
			JToken self = host.Call("self");
			// Path is "/" because the root application that Reset writes into IIS points at Root,
			// this ServerManager's own folder.
			Assert.Equal("SM", (string)self["ID"]);
			Assert.Equal("3.1.0.0", (string)self["CurrVersion"]);
			// Version is the assembly version of the ServerManager code itself, while CurrVersion
			// comes from the repository's Allabex.ServerManager product.
			Assert.Equal(typeof(AppSite).Assembly.GetName().Version.ToString(), (string)self["Version"]);
			Assert.Equal("DefaultAppPool", (string)self["AppPool"]);
			Assert.Equal("/", (string)self["Path"]);
		}

		[Fact]
		public void VersionsAndHistoryOfAProduct()
		{
			// Published as 1.9, 1.10, 1.2; the answer must list them newest first by number: 1.10,
			// 1.9, 1.2.
			host.Publish("Demo.Web", "1.9.0.0");
			host.Publish("Demo.Web", "1.10.0.0", "Исправления");
			host.Publish("Demo.Web", "1.2.0.0");
			var app = new JObject { ["AppName"] = "Demo.Web", ["UrlUpd"] = host.Repo };
			JToken versions = host.Call("versions", "app", app.ToString());
			Assert.Equal(new[] { "1.10.0.0", "1.9.0.0", "1.2.0.0" }, versions.Select(v => (string)v["label"]));
			Assert.Equal(new[] { "Просмотр", "", "" }, versions.Select(v => (string)v["value"]));
			Assert.Equal("Исправления", (string)host.Call("history", "product", "Demo.Web", "version", "1.10.0.0"));
			Assert.Equal("", (string)host.Call("history", "product", "Demo.Web", "version", "1.9.0.0"));

			// A repository folder that does not exist makes the update service constructor throw,
			// and the answer becomes a single entry labelled "Ошибка!".
			app["UrlUpd"] = Path.Combine(host.Dir, "nowhere");
			Assert.Equal("Ошибка!", (string)host.Call("versions", "app", app.ToString())[0]["label"]);
		}

		[Fact]
		public void CategoryVersionsListEachApplicationNewestFirst()
		{
			host.Publish("Demo.Web", "1.9.0.0");
			host.Publish("Demo.Web", "1.10.0.0");
			host.Publish("Demo.Web", "1.2.0.0");
			JToken versions = host.Call("categoryVersions", "name", "Sites").Single();
			Assert.Equal("Demo.Web", (string)versions["key"]);
			Assert.Equal("1.10.0.0", (string)versions["value"]);
			Assert.Equal(new[] { "1.10.0.0", "1.9.0.0", "1.2.0.0" }, versions["Versions"].Select(v => (string)v[0]));
			// Nothing is published for the Services category's product, so its list is empty.
			Assert.Empty(host.Call("categoryVersions", "name", "Services"));
			// An unknown category name fails with Host's AJAX error status, and the message names
			// the category in brackets.
			Assert.Contains("Не найдена категория [Nope]", host.Fail("categoryVersions", "name", "Nope"));
		}
	}
}
