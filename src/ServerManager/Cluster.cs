using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web;
using Newtonsoft.Json;
using Upd;

namespace ServerManager
{
	/// <summary>
	/// Other ServerManager instances serving the same applications, named in Settings/cluster.json:
	/// {"Neighbors": ["http://host/ServerManager/"], "AppList": ["app"]}. Without that file there is
	/// no cluster. A neighbour is asked for its categories with neighbor=1, and such a request is
	/// answered without cluster info, so two nodes never ask each other without end.
	/// </summary>
	public class Cluster
	{
		public const string NeighborParameter = "neighbor";

		public List<string> Neighbors { get; set; }

		/// <summary>
		/// Virtual paths, without slashes, of the applications that the cluster's nodes share.
		/// </summary>
		public List<string> AppList { get; set; }

		Dictionary<string, List<Category>> m_neighborsSitesInfo;

		public Cluster()
		{
			Neighbors = new List<string>();
			AppList = new List<string>();
		}

		[JsonIgnore]
		public bool HasNeighbors
		{
			get { return Neighbors.Count > 0; }
		}

		/// <summary>
		/// The current request's cluster.
		/// </summary>
		public static Cluster Current
		{
			get
			{
				var items = HttpContext.Current.Items;
				if (items["Cluster"] == null)
				{
					string settings = Utils.GetTextFromFile(Path.Combine(Path.Combine(Utils.RootFolder, "Settings"), "cluster.json"));
					items["Cluster"] = HttpContext.Current.Request[NeighborParameter] == "1" || Utils.IsStringEmpty(settings)
						? new Cluster()
						: JsonConvert.DeserializeObject<Cluster>(settings);
				}
				return (Cluster)items["Cluster"];
			}
		}

		/// <summary>
		/// Each neighbour's categories, or null for one that can't be read.
		/// </summary>
		[JsonIgnore]
		public Dictionary<string, List<Category>> NeighborsSitesInfo
		{
			get
			{
				if (m_neighborsSitesInfo == null)
				{
					m_neighborsSitesInfo = new Dictionary<string, List<Category>>();
					foreach (string neighbor in Neighbors)
						m_neighborsSitesInfo[neighbor] = GetCategories(neighbor);
				}
				return m_neighborsSitesInfo;
			}
		}

		static List<Category> GetCategories(string neighbor)
		{
			try
			{
				var request = WebRequest.Create(string.Format("{0}/ServerManager.ashx?action=categories&{1}=1", neighbor.TrimEnd('/'), NeighborParameter));
				request.Timeout = 30000;
				using (var response = request.GetResponse())
				using (var reader = new StreamReader(response.GetResponseStream()))
					return JsonConvert.DeserializeObject<List<Category>>(reader.ReadToEnd());
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
