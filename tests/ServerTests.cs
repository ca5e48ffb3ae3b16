/*
 * Exercises the service actions and the server-info and certificate actions. Services writes a
 * services.xml into the host's state folder, and States reads its State attributes back to see
 * what start, stop and delete changed. The certificate tests add, toggle, reassign and remove
 * client mappings and root certificates for one site. Each test checks the result through
 * "serverInfo".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServerManager.Tests
{
	[Collection("host")]
	public class ServerTests
	{
		/// <summary>
		/// A base64 certificate, sent bare or wrapped in PEM lines, and decoded locally to read its
		/// serial.
		/// </summary>
		const string Cert = "MIICGDCCAYGgAwIBAgIUQZ/VW+1yW6tZHpB1JuLZaC5zgnIwDQYJKoZIhvcNAQELBQAwHTEbMBkGA1UEAwwSU2VydmVyTWFuYWdlciB0ZXN0MCAXDTI2MTIxMzEzNTIyOFoYDzIxMjYxMTE5MTM1MjI4WjAdMRswGQYDVQQDDBJTZXJ2ZXJNYW5hZ2VyIHRlc3QwgZ8wDQYJKoZIhvcNAQEBBQADgY0AMIGJAoGBAJzPVNwDkTHolCpQl/wPYRGJlLm8A8sCl1AxWqsI4LEN7cmN+ulUsHRhK/Y3swtefzcGaR+wKTlzHjVvzKi+/jPqkC5RykjVwXGCJExnBAUyCR64djC9Q1Ly8N+JUxbm8tqwmVsfX8NwuQHhJhUyOEE0ibcL4p9H3ATsJGp2G5jJAgMBAAGjUzBRMB0GA1UdDgQWBBT/D6+nbkL3UM/BvxVRXVj+ZyYHqDAfBgNVHSMEGDAWgBT/D6+nbkL3UM/BvxVRXVj+ZyYHqDAPBgNVHRMBAf8EBTADAQH/MA0GCSqGSIb3DQEBCwUAA4GBAJT7sIbBmku3iXaLN8axJZXTmTrOQceQoe8oOm7UMISRyJb/KkL9D6A5qb7Zj09NtbzgzVk53V2DM+rv4uZUZQY5uDPcPlOWHlwxk4ECHdLfXB0MdrLtBUpjQK3zUr8hewYFNsBE9FdNzQKTLfk46giS6ud0S2XozbUoDAhYR4xf";
		const string Site = "Default Web Site";
		readonly Host host;

		public ServerTests(Host host)
		{
			this.host = host;
			host.Reset();
		}

		string Services(params string[] rows)
		{
			string file = Path.Combine(host.State, "services.xml");
			File.WriteAllText(file, "<services>" + string.Concat(rows) + "</services>");
			return file;
		}

		/// <summary>
		/// PathName quotes the executable and adds a -k argument. ProcessId is the name's length
		/// for a running service and 0 otherwise, so "Twin" running gets 4 and any stopped service
		/// gets 0.
		/// </summary>
		static string Service(string name, string exe, string state)
		{
			return string.Format("<service Name=\"{0}\" PathName=\"&quot;{1}&quot; -k\" StartName=\"LocalSystem\" State=\"{2}\" Status=\"OK\" ProcessId=\"{3}\" />", name, exe, state, state == "Running" ? name.Length : 0);
		}

		[Fact]
		public void ServicesAreListedStartedStoppedAndDeleted()
		{
			string exe = Path.Combine(host.Www, "svc", "Service.exe");
			Directory.CreateDirectory(Path.GetDirectoryName(exe));
			// The executable is a copy of Host.VersionedFile, so its version is the one the
			// listing reports.
			File.Copy(Host.VersionedFile, exe);
			// Twin's path is unquoted, with an argument.
			string file = Services(Service("DemoSvc", exe, "Stopped"), Service("Twin", exe, "Running").Replace("&quot;", ""), Service("Other", "/usr/bin/other", "Running"));
			host.Publish("Demo.Service", "2.0.0.0");

			JToken services = host.Call("services")["WinServices"];
			// Only DemoSvc and Twin, which share the copied executable, are listed. Other is not.
			Assert.Equal(new[] { "DemoSvc", "Twin" }, services.Select(s => (string)s["Name"]));
			Assert.Equal("1.0.0.0", (string)services[0]["Version"]);
			Assert.Equal("2.0.0.0", (string)services[0]["CurrVersion"]);
			Assert.Equal("down.png", (string)services[0]["Img_update"]);
			Assert.Equal("Stopped", (string)services[0]["State"]);

			host.Call("serviceStartStop", "names", "[\"DemoSvc\"]", "start", "true");
			// Twin was already running and Other is untouched, so all three read Running.
			Assert.Equal(new[] { "Running", "Running", "Running" }, States(file));
			// "false" stops each named service. Other keeps running.
			host.Call("serviceStartStop", "names", "[\"DemoSvc\",\"Twin\"]", "start", "false");
			Assert.Equal(new[] { "Stopped", "Stopped", "Running" }, States(file));
			// An unknown service name fails with "Not found".
			Assert.Contains("Not found", host.Fail("serviceStartStop", "names", "[\"Nope\"]", "start", "true"));
		}

		static string[] States(string file)
		{
			return XDocument.Load(file).Root.Elements().Select(s => (string)s.Attribute("State")).ToArray();
		}

		[Fact]
		public void DeletingAServiceUninstallsItEndsItsProcessAndRemovesItsFolder()
		{
			// The folder name contains a space, so the executable path must be quoted to run.
			string exe = Path.Combine(host.Www, "svc dir", "Service.exe");
			Directory.CreateDirectory(Path.GetDirectoryName(exe));
			// -u uninstalls the service; the executable and its config stay in the folder.
			File.WriteAllText(exe, "#!/bin/sh\n[ \"$1\" = -u ] && touch \"$0.uninstalled\"\n");
			File.WriteAllText(exe + ".config", "<configuration />");
			// The script must be executable for the uninstall call to run it.
			Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
			string file = Services(Service("DemoSvc", exe, "Running"), Service("Twin", exe, "Running"));

			// With removeFolder false, the executable and its folder stay in place.
			Assert.Equal("OK", (string)host.Call("serviceDelete", "names", "[\"Twin\"]", "removeFolder", "false"));
			Assert.True(File.Exists(exe));
			Assert.True(File.Exists(exe + ".uninstalled"));
			// DemoSvc runs the same executable and is left running.
			Assert.Equal(new[] { "Running", "Stopped" }, States(file));

			// With removeFolder true, the whole folder that held the executable is deleted.
			Assert.Equal("OK", (string)host.Call("serviceDelete", "names", "[\"DemoSvc\"]", "removeFolder", "true"));
			Assert.False(Directory.Exists(Path.GetDirectoryName(exe)));
			Assert.Equal(new[] { "Stopped", "Stopped" }, States(file));
		}

		[Fact]
		public void ServerInfoShowsBindingsAndCertificateMappings()
		{
			// An https binding with no certificate assigned yet.
			File.WriteAllText(host.IisFile, host.Iis.Replace("<bindings>", "<bindings><binding protocol=\"https\" bindingInformation=\"127.0.0.1:8443:\" />"));
			JToken info = host.Call("serverInfo", "site", Site);
			Assert.Equal("127.0.0.1", (string)info["HttpAddressBinding"]);
			Assert.Equal("8081", (string)info["HttpPort"]);
			Assert.Equal("sm.local", (string)info["HttpDNSName"]);
			Assert.Equal("8443", (string)info["HttpsPort"]);
			// No client certificate mappings exist yet.
			Assert.Empty(info["ClientCerts"]);

			string pem = "-----BEGIN CERTIFICATE-----\r\n" + Cert + "\r\n-----END CERTIFICATE-----\r\n";
			// A PEM block with CRLF line ends is accepted.
			Assert.Equal("OK", (string)host.Call("certAdd", "site", Site, "user", "bob", "pass", "1", "certs", new JArray(pem).ToString()));
			// The same certificate sent again as bare base64 is echoed back after "OK". The single
			// mapping below shows it was not added a second time and kept its first user.
			Assert.Equal("OK" + Cert + "\n", (string)host.Call("certAdd", "site", Site, "user", "eve", "pass", "2", "certs", new JArray(Cert).ToString()));
			JToken mapping = host.Call("serverInfo", "site", Site)["ClientCerts"].Single();
			Assert.Equal("CN=ServerManager test", (string)mapping["Subject"]);
			Assert.Equal("bob", (string)mapping["UserName"]);
			Assert.True((bool)mapping["Enabled"]);

			string certs = new JArray(Cert).ToString();
			// certState flips Enabled, here from true to false.
			host.Call("certState", "site", Site, "certs", certs);
			host.Call("certUser", "site", Site, "user", "alice", "pass", "3", "certs", certs);
			mapping = host.Call("serverInfo", "site", Site)["ClientCerts"].Single();
			Assert.False((bool)mapping["Enabled"]);
			Assert.Equal("alice", (string)mapping["UserName"]);

			host.Call("certRemove", "site", Site, "certs", certs);
			Assert.Empty(host.Call("serverInfo", "site", Site)["ClientCerts"]);
			// Removing or toggling a mapping that no longer exists fails with "Element not
			// found!".
			Assert.Contains("Element not found!", host.Fail("certRemove", "site", Site, "certs", certs));
			Assert.Contains("Element not found!", host.Fail("certState", "site", Site, "certs", certs));
			// Without a certs parameter, certAdd answers "ERROR" rather than failing.
			Assert.Equal("ERROR", (string)host.Call("certAdd", "site", Site, "user", "bob", "pass", "1"));
		}

		[Fact]
		public void RootCertificatesAreAddedAndRemoved()
		{
			string serial = new X509Certificate2(Convert.FromBase64String(Cert)).SerialNumber;
			// The finally block removes the root certificate even when an assertion fails, so the
			// machine store isn't left changed.
			try
			{
				Assert.Equal("OK", (string)host.Call("rootAdd", "certs", new JArray(Cert).ToString()));
				Assert.Contains(host.Call("serverInfo", "site", Site)["RootCerts"], c => (string)c["Serial"] == serial && (string)c["UserName"] == "root");
			}
			finally
			{
				host.Call("rootRemove", "serials", new JArray(serial).ToString());
			}
			Assert.DoesNotContain(host.Call("serverInfo", "site", Site)["RootCerts"], c => (string)c["Serial"] == serial);
			// Text that isn't base64 makes the call fail with the AJAX error message.
			Assert.Contains("Ошибка AJAX-вызова!", host.Fail("rootAdd", "certs", "[\"not base64\"]"));
		}
	}
}
