using System.IO;
using ServerManager;
using Xunit;

namespace ServerManager.Tests
{
	public class ConfigTests
	{
		[Fact]
		public void Smoke()
		{
			string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "web.config"), "<configuration><appSettings><add key=\"A\" value=\"1\" /> <!-- label="Первый" x/>--></appSettings></configuration>");
			configuration c = WebConfigProcessor.GetWebConfigInfo(Path.Combine(dir, "web.config"));
			Assert.Equal("Первый", c.ByKey("A").label.Trim());
		}
	}
}
