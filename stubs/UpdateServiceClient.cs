// Stand-in for the update service client (namespaces Allabex.WCF.Common and
// Allabex.WCF.UpdateService.*), the maker's own library, which can't be had. It does the work on an
// update repository folder named by the url (a folder path or a file:// URL):
// <product>/<version>/ holds that version's files: its zip, an optional index.json naming the file
// to download, and an optional history.txt. Versions are listed in ascending order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Allabex.WCF.Common;
using Allabex.WCF.UpdateService.Common;
using Allabex.WCF.UpdateService.Common.DTO;

namespace Allabex.WCF.Common
{
	public class ConnectionParams
	{
		public ConnectionParams(string url)
		{
			Url = url;
		}

		public string Url { get; private set; }

		/// <summary>Seconds.</summary>
		public int Timeout { get; set; }

		public bool UseProxy { get; set; }

		public ProxyConnectionParams Proxy { get; set; }
	}

	public class ProxyConnectionParams
	{
		public ProxyConnectionParams(string url)
		{
			Url = url;
		}

		public string Url { get; private set; }

		public bool BypassProxyOnLocal { get; set; }

		public bool UseDefaultWebProxy { get; set; }
	}
}

namespace Allabex.WCF.UpdateService.Common
{
	/// <summary>One file of a version, by its name inside the version's folder.</summary>
	public class UpdateItem
	{
		public string RelativeName { get; set; }
	}
}

namespace Allabex.WCF.UpdateService.Common.DTO
{
	public class FileContentDTO
	{
		public byte[] FileContent { get; set; }
	}
}

namespace Allabex.WCF.UpdateService.Client
{
	public class UpdateService : IDisposable
	{
		public const string IndexFile = "index.json";
		public const string HistoryFile = "history.txt";

		readonly string repository;

		public UpdateService(ConnectionParams connectionParams)
		{
			Uri uri;
			repository = Uri.TryCreate(connectionParams.Url, UriKind.Absolute, out uri) && uri.IsFile ? uri.LocalPath : connectionParams.Url;
			if (string.IsNullOrEmpty(repository) || !Directory.Exists(repository))
				throw new DirectoryNotFoundException(string.Format("Update repository {0} is not reachable", connectionParams.Url));
		}

		public List<string> GetAvailableUpdateVersions(string productCode)
		{
			string product = Path.Combine(repository, productCode);
			if (!Directory.Exists(product))
				return new List<string>();
			Version v;
			return Directory.GetDirectories(product).Select(Path.GetFileName)
				.Where(name => Version.TryParse(name, out v))
				.OrderBy(name => Version.Parse(name)).ToList();
		}

		string VersionFolder(string productCode, Version version)
		{
			string name = GetAvailableUpdateVersions(productCode).FirstOrDefault(n => Version.Parse(n) == version);
			if (name == null)
				throw new ArgumentException(string.Format("{0} has no version {1}", productCode, version));
			return Path.Combine(Path.Combine(repository, productCode), name);
		}

		public byte[] GetFileContent(string productCode, Version version, string fileName, bool compressed)
		{
			string file = Path.Combine(VersionFolder(productCode, version), fileName);
			return File.Exists(file) ? File.ReadAllBytes(file) : null;
		}

		public FileContentDTO GetVersionHistory(string productCode, Version version)
		{
			byte[] content = GetFileContent(productCode, version, HistoryFile, false);
			return content == null ? null : new FileContentDTO { FileContent = content };
		}

		/// <summary>The version's files but its index and history, by name.</summary>
		public List<UpdateItem> GetUpdateItems(string productCode, Version version, bool compressed)
		{
			return Directory.GetFiles(VersionFolder(productCode, version)).Select(Path.GetFileName)
				.Where(name => name != IndexFile && name != HistoryFile).OrderBy(name => name, StringComparer.Ordinal)
				.Select(name => new UpdateItem { RelativeName = name }).ToList();
		}

		public void GetUpdateItem(string productCode, Version version, UpdateItem item, string targetFolder, ref bool cancel)
		{
			if (cancel)
				return;
			Directory.CreateDirectory(targetFolder);
			File.Copy(Path.Combine(VersionFolder(productCode, version), item.RelativeName), Path.Combine(targetFolder, item.RelativeName), true);
		}

		public void Dispose() { }
	}
}
