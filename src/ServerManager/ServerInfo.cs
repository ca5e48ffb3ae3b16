/*
 * Builds a snapshot of one IIS site on a local or remote host and edits its certificate settings.
 * The constructor opens the server's configuration, copies the first http and https bindings, and
 * lists the machine's server-authentication certificates and trusted roots. It then reads the
 * site's one-to-one client certificate mappings. The literal "local" selects this machine, and any
 * other value is passed to OpenRemote. Each static method opens its own ServerManager or
 * certificate store, changes the mapping list or the Root store, and commits. The mapping methods
 * find entries through FindElement by their base64 certificate text, so callers must pass the text
 * SaveCertString stored.
 */
using System;
using System.Linq;
using Microsoft.Web.Administration;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;

namespace ServerManager
{
	public class ServerInfo
	{

		/// <summary>
		/// Host name given to the constructor; the literal "local", compared through
		/// Utils.IsStringsEqual, stands for this machine.
		/// </summary>
		public string Server;

		public string SiteName;

		/// <summary>
		/// The Http fields stay null when the site has no http binding, and the Https fields stay
		/// null without an https binding.
		/// </summary>
		public string HttpAddressBinding;
		public string HttpPort;
		public string HttpDNSName;
		public string HttpsAddressBinding;
		public string HttpsPort;
		/// <summary>
		/// Holds either the base64 hash of the https binding followed by a fixed note, or, when a
		/// matching certificate is found in the My store, that certificate's serial number.
		/// </summary>
		public string HttpsCertInfo;

		/// <summary>
		/// Each entry is a two-element array: the serial number, then a display line with friendly
		/// name, subject, validity range and issuer.
		/// </summary>
		public List<string[]> ServerCerts;

		public List<ClientCertsType> ClientCerts;
		public List<ClientCertsType> RootCerts;

		/// <summary>
		/// Row shared by client mappings and root certificates: Cert64 is filled only for mappings
		/// and Serial only for roots. Dates are DateTime.ToString() in the current culture.
		/// </summary>
		public struct ClientCertsType
		{

			public string Cert64;
			public string Serial;
			public string Subject;
			public string IssuerName;
			public string BeginDate;
			public string EndDate;
			public string UserName;
			public bool Enabled;

		}

		//*******************************************************************
		public ServerInfo()
		{
		}

		//*******************************************************************
		public ServerInfo(string server, string siteName)
		{
			// Failures to open the manager or to read the mapping section propagate, while
			// certificate store failures are swallowed.
			Microsoft.Web.Administration.ServerManager mgr;

			if (Utils.IsStringsEqual(server, "local")) {
				mgr = new Microsoft.Web.Administration.ServerManager();
			}
			else {
				mgr = Microsoft.Web.Administration.ServerManager.OpenRemote(server);
			}

			this.Server = server;

			Site site = mgr.Sites[siteName];
			this.SiteName = site.Name;

			// Only the first binding for each protocol is read; any further http or https bindings
			// are ignored.
			Binding bindingHTTP = site.Bindings.FirstOrDefault(p => Utils.IsStringsEqual("http", p.Protocol));
			if (bindingHTTP != null) {
				this.HttpAddressBinding = bindingHTTP.EndPoint.Address.ToString();
				this.HttpPort = bindingHTTP.EndPoint.Port.ToString();
				this.HttpDNSName = bindingHTTP.Host;
			}

			Binding bindingHTTPS = site.Bindings.FirstOrDefault(p => Utils.IsStringsEqual("https", p.Protocol));
			if (bindingHTTPS != null) {
				this.HttpsAddressBinding = bindingHTTPS.EndPoint.Address.ToString();
				this.HttpsPort = bindingHTTPS.EndPoint.Port.ToString();
				// Placeholder set first so it remains when the store cannot be opened or no
				// certificate matches; an unset CertificateHash gives an empty base64 part.
				this.HttpsCertInfo = "HASH:[" + Convert.ToBase64String(bindingHTTPS.CertificateHash ?? new byte[0]) + "] (Удаленное хранилище сертификатов - недоступно!)";

				// Errors while reading the My store are swallowed, leaving ServerCerts null, empty
				// or partly filled.
				try {
					X509Store store;
					if (Utils.IsStringsEqual(server, "local")) {
						store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
					}
					else {
						// A remote store is addressed by the \\host\Store name form under
						// LocalMachine.
						store = new X509Store(string.Format("\\\\{0}\\My", server), StoreLocation.LocalMachine);
					}

					store.Open(OpenFlags.ReadOnly);

					this.ServerCerts = new List<string[]>();
					foreach (X509Certificate2 myCert in store.Certificates) {
						if (myCert.Extensions["2.5.29.37"] != null && ((X509EnhancedKeyUsageExtension)myCert.Extensions["2.5.29.37"]).EnhancedKeyUsages["1.3.6.1.5.5.7.3.1"] != null) {
							string[] c = new string[] {
								myCert.SerialNumber,
								String.Format("{0} ({1}, действителен: [{2}-{3}], выдан: {4})", myCert.FriendlyName, myCert.SubjectName.Name, myCert.NotBefore, myCert.NotAfter, myCert.IssuerName.Name)
							};
							ServerCerts.Add(c);

							// Matches the binding by comparing both hashes as base64; on a match
							// HttpsCertInfo holds the same serial as c[0].
							if (Convert.ToBase64String(myCert.GetCertHash()) == Convert.ToBase64String(bindingHTTPS.CertificateHash ?? new byte[0])) {
								HttpsCertInfo = c[0];
							}
						}
					}

					store.Close();
				}
				catch {
				}
			}

			// Created before the try, so RootCerts is an empty list, not null, when the Root store
			// cannot be opened.
			this.RootCerts = new List<ClientCertsType>();
			try {
				X509Store store;
				if (Utils.IsStringsEqual(server, "local")) {
					store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
				}
				else {
					store = new X509Store(string.Format("\\\\{0}\\Root", server), StoreLocation.LocalMachine);
				}

				store.Open(OpenFlags.ReadOnly);

				// Once the Root store has opened, this gives ServerCerts an empty list if the
				// https block did not create one.
				if (this.ServerCerts == null)
					this.ServerCerts = new List<string[]>();
				foreach (X509Certificate2 myCert in store.Certificates) {
					ClientCertsType item = new ClientCertsType();
					item.Serial = myCert.SerialNumber;
					item.Subject = myCert.Subject;
					item.BeginDate = myCert.NotBefore.ToString();
					item.EndDate = myCert.NotAfter.ToString();
					item.IssuerName = myCert.IssuerName.Name;
					// Root entries have no mapping, so Enabled is always true and UserName is the
					// fixed label "root".
					item.Enabled = true;
					item.UserName = "root";

					this.RootCerts.Add(item);
				}

				store.Close();
			}
			catch {
			}

			// Unlike the store reads, this part has no try, so a missing section or a bad mapping
			// aborts the constructor.
			this.ClientCerts = new List<ClientCertsType>();

			Configuration config = mgr.GetApplicationHostConfiguration();
			// The section is read at the site's location path, so the mappings returned are the
			// ones in effect for this site.
			ConfigurationSection section = config.GetSection("system.webServer/security/authentication/iisClientCertificateMappingAuthentication", siteName);
			ConfigurationElementCollection collection = section.GetCollection("oneToOneMappings");
			foreach (ConfigurationElement c in collection) {
				ConfigurationAttribute attributeCert = c.GetAttribute("certificate");
				string certificate = attributeCert.Value.ToString();

				ConfigurationAttribute attributeUserName = c.GetAttribute("userName");
				string userName = attributeUserName.Value.ToString();

				ConfigurationAttribute attributeEnabled = c.GetAttribute("enabled");
				bool enabled = (bool)attributeEnabled.Value;

				// The stored text is decoded as bare base64; a value that is not valid base64
				// throws FormatException.
				X509Certificate2 objCert = new X509Certificate2(Convert.FromBase64String(certificate));
				ClientCertsType item = new ClientCertsType();
				item.Cert64 = certificate;
				item.Subject = objCert.Subject;
				item.BeginDate = objCert.NotBefore.ToString();
				item.EndDate = objCert.NotAfter.ToString();
				item.Enabled = enabled;
				item.UserName = userName;
				item.IssuerName = objCert.IssuerName.Name;

				this.ClientCerts.Add(item);
			}
		}

		/// <summary>
		/// Imports each base64 certificate into the Root store of this machine or the named host
		/// and returns "OK". Input must be bare base64 without PEM armor. Any error is rethrown
		/// through ErrorManager.ErrorAJAX, and certificates added before the failing one stay in
		/// the store.
		/// </summary>
		public static string AddRootCert(string server, List<string> certs64)
		{
			try {
				X509Store store;
				if (Utils.IsStringsEqual(server, "local")) {
					store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
				}
				else {
					store = new X509Store(string.Format("\\\\{0}\\Root", server), StoreLocation.LocalMachine);
				}

				store.Open(OpenFlags.ReadWrite);

				foreach (string cert64 in certs64) {
					X509Certificate2 c = new X509Certificate2(Convert.FromBase64String(cert64));
					store.Add(c);
				}

				store.Close();
			}
			catch (Exception ex) {
				throw ErrorManager.ErrorAJAX(ex);
			}

			return "OK";
		}

		/// <summary>
		/// Adds one mapping per certificate, all with the same user name and password, and commits
		/// once at the end. Returns "ERROR" for a null list. Otherwise it returns "OK" followed by
		/// each already-mapped certificate, one per line, and skips those. Example: for [A, B] with
		/// B already mapped, only A is added and the result is "OK" + B + "\n".
		/// </summary>
		public static string SaveCertString(string server, string siteName, string user, string pass, List<string> certs64)
		{
			string result = "OK";

			if (certs64 == null)
				return "ERROR";


			using (Microsoft.Web.Administration.ServerManager mgr = Utils.IsStringsEqual(server, "local") ? new Microsoft.Web.Administration.ServerManager() : Microsoft.Web.Administration.ServerManager.OpenRemote(server)) {

				Configuration config = mgr.GetApplicationHostConfiguration();
				ConfigurationSection section = config.GetSection("system.webServer/security/authentication/iisClientCertificateMappingAuthentication", siteName);
				ConfigurationElementCollection collection = section.GetCollection("oneToOneMappings");

				foreach (string cert64 in certs64) {

					ConfigurationElement addElement = collection.CreateElement("add");
					addElement["userName"] = user;
					addElement["password"] = pass;
					// Strips the PEM armor and line breaks (LF or CRLF) so the stored value matches
					// the bare base64 form that FindElement compares against.
					string base64 = cert64.Replace("-----BEGIN CERTIFICATE-----", "");
					base64 = base64.Replace("-----END CERTIFICATE-----", "");
					base64 = base64.Replace("\n", "").Replace("\r", "");
					base64 = base64.Trim();
					addElement["certificate"] = base64;

					// The check runs before Add, so a certificate repeated within the same list is
					// caught on its second occurrence; the prepared addElement is then dropped.
					ConfigurationElement cPOS = ServerInfo.FindElement(collection, "add", new string[] { "certificate", base64 });
					if (cPOS != null) {
						result += base64 + "\n";

						continue;
					}

					collection.Add(addElement);
				}

				mgr.CommitChanges();
			}

			return result;
		}

		/// <summary>
		/// Removes the mapping for each given text, which must equal the stored base64 apart from
		/// case. The first text with no mapping throws before CommitChanges, so none of this call's
		/// removals are saved.
		/// </summary>
		public static void RemoveCertString(string server, string siteName, List<string> certs64)
		{

			using (Microsoft.Web.Administration.ServerManager mgr = Utils.IsStringsEqual(server, "local") ? new Microsoft.Web.Administration.ServerManager() : Microsoft.Web.Administration.ServerManager.OpenRemote(server)) {

				Configuration config = mgr.GetApplicationHostConfiguration();
				ConfigurationSection section = config.GetSection("system.webServer/security/authentication/iisClientCertificateMappingAuthentication", siteName);
				ConfigurationElementCollection collection = section.GetCollection("oneToOneMappings");

				foreach (string cert64 in certs64) {

					ConfigurationElement cPOS = ServerInfo.FindElement(collection, "add", new string[] { "certificate", cert64 });
					if (cPOS == null) {
						throw new InvalidOperationException("Element not found!");
					}
					collection.Remove(cPOS);
				}

				mgr.CommitChanges();
			}
		}

		/// <summary>
		/// Deletes every Root certificate whose serial matches an entry in list, including invalid
		/// ones, because validOnly is false. A serial with no match removes nothing. Errors are
		/// rethrown through ErrorManager.ErrorAJAX, and removals done before the error remain.
		/// </summary>
		public static void RemoveRootCert(string server, List<string> list)
		{
			try {
				X509Store store;
				if (Utils.IsStringsEqual(server, "local")) {
					store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
				}
				else {
					store = new X509Store(string.Format("\\\\{0}\\Root", server), StoreLocation.LocalMachine);
				}

				store.Open(OpenFlags.ReadWrite);

				foreach (string serial in list) {
					store.RemoveRange(store.Certificates.Find(X509FindType.FindBySerialNumber, serial, false));
				}

				store.Close();
			}
			catch (Exception ex) {
				throw ErrorManager.ErrorAJAX(ex);
			}
		}

		/// <summary>
		/// Flips the enabled flag of each listed mapping, so a certificate passed twice ends
		/// unchanged. A missing mapping throws before CommitChanges and discards the other toggles.
		/// </summary>
		public static void StateCertString(string server, string siteName, List<string> certs64)
		{

			using (Microsoft.Web.Administration.ServerManager mgr = Utils.IsStringsEqual(server, "local") ? new Microsoft.Web.Administration.ServerManager() : Microsoft.Web.Administration.ServerManager.OpenRemote(server)) {

				Configuration config = mgr.GetApplicationHostConfiguration();
				ConfigurationSection section = config.GetSection("system.webServer/security/authentication/iisClientCertificateMappingAuthentication", siteName);
				ConfigurationElementCollection collection = section.GetCollection("oneToOneMappings");

				foreach (string cert64 in certs64) {

					ConfigurationElement cPOS = ServerInfo.FindElement(collection, "add", new string[] { "certificate", cert64 });
					if (cPOS == null) {
						throw new InvalidOperationException("Element not found!");
					}

					cPOS["enabled"] = !((bool)cPOS["enabled"]);
				}

				mgr.CommitChanges();
			}
		}

		/// <summary>
		/// Sets the same user name and password on every listed mapping; as in RemoveCertString,
		/// nothing is committed unless every certificate is found.
		/// </summary>
		public static void ChangeCertUser(string server, string siteName, string user, string pass, List<string> certs64)
		{

			using (Microsoft.Web.Administration.ServerManager mgr = Utils.IsStringsEqual(server, "local") ? new Microsoft.Web.Administration.ServerManager() : Microsoft.Web.Administration.ServerManager.OpenRemote(server)) {

				Configuration config = mgr.GetApplicationHostConfiguration();
				ConfigurationSection section = config.GetSection("system.webServer/security/authentication/iisClientCertificateMappingAuthentication", siteName);
				ConfigurationElementCollection collection = section.GetCollection("oneToOneMappings");

				foreach (string cert64 in certs64) {

					ConfigurationElement cPOS = ServerInfo.FindElement(collection, "add", new string[] { "certificate", cert64 });
					if (cPOS == null) {
						throw new InvalidOperationException("Element not found!");
					}
					cPOS["userName"] = user;
					cPOS["password"] = pass;
				}

				mgr.CommitChanges();
			}
		}

		/// <summary>
		/// Returns the first element with the given tag whose attributes match every pair in
		/// keyValues, laid out as name, value, name, value. Values are compared as strings,
		/// ignoring case. An attribute with no value counts as null and matches only a null
		/// expected value. Returns null when nothing matches.
		/// </summary>
		private static ConfigurationElement FindElement(ConfigurationElementCollection collection, string elementTagName, params string[] keyValues)
		{
			foreach (ConfigurationElement element in collection) {
				if (String.Equals(element.ElementTagName, elementTagName, StringComparison.OrdinalIgnoreCase)) {
					bool matches = true;

					for (int i = 0; i < keyValues.Length; i += 2) {
						object o = element.GetAttributeValue(keyValues[i]);
						string value = null;
						if (o != null) {
							value = o.ToString();
						}

						if (!String.Equals(value, keyValues[i + 1], StringComparison.OrdinalIgnoreCase)) {
							matches = false;
							break;
						}
					}
					if (matches) {
						return element;
					}
				}
			}
			return null;
		}

	}


}
