/*
 * Plain holder pairing a site's name with a path.
 */
using System;

namespace ServerManager
{

	public class SiteName
	{
		public String Name { get; set; }
		public String Path { get; set; }
	}

}
