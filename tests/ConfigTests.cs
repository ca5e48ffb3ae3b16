using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ServerManager.Tests
{
	/// <summary>The settings of a configuration file as the browser gets them, and written back after editing.</summary>
	public class ConfigTests
	{
		const string WebConfig = @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration xmlns=""http://schemas.microsoft.com/.NetConfiguration/v2.0"">
  <appSettings>
    <add key=""Title"" value=""Old"" /> <!-- label=""Заголовок"" x/>-->
    <add key=""Hidden"" value=""h"" />
  </appSettings>
  <SystemSettings>
    <SystemSettings>
      <add Key=""Mode"" Value=""1"" /> <!-- label=""Режим"" x/>-->
    </SystemSettings>
  </SystemSettings>
  <DatabaseList>
    <databases>
      <add name=""main"" type=""0"" server=""db.local"" database=""kassa""/>
    </databases>
  </DatabaseList>
  <HandlerServices>
    <services>
      <add session=""s1"" user=""sa"" password=""secret""/>
    </services>
  </HandlerServices>
  <SessionStorage>
    <chain>
      <add name=""SessionStorage"" type=""Some.RedisObjectStorage, Some"">
        <isolationPolicy users=""true"" key=""2"" />
        <removePolicy ttl=""30"" />
        <properties>
          <property name=""Server"" value=""redis:6379""/>
          <property name=""DefaultFormat"" value=""json""/>
          <property name=""Other"" value=""x""/>
        </properties>
      </add>
    </chain>
  </SessionStorage>
  <WebCacheSection>
    <cache Type=""PostgreSql"" Server=""pg"" Database=""cache"" Username=""u"" Password=""p""/>
  </WebCacheSection>
</configuration>
";

		static string Write(string text)
		{
			string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "web.config"), text);
			return dir;
		}

		[Fact]
		public void SettingsAreReadWithLabelsAndSectionsFlattened()
		{
			configuration config = WebConfigProcessor.GetWebConfigInfo(Path.Combine(Write(WebConfig), "web.config"));

			Assert.Equal(new[] { "Mode", "Title" }, config.Labeled.Select(a => a.key));
			Assert.Equal("Заголовок", config.ByKey("Title").label.Trim('"', ' '));
			Assert.False(config.ByKey("Mode").isAppSetting);
			Assert.True(config.ByKey("Hidden").isAppSetting);
			Assert.Equal(new[] { "DatabaseList", "HandlerServices", "Storages" }, config.Extended.Select(a => a.group));
			Assert.Equal("0.db.local.kassa", config.Extended[0].Value);
			Assert.Equal("sa[******]", config.Extended[1].Value);
			Assert.Equal("secret", config.Extended[1].key);
			Assert.Equal("Redis[Server=redis:6379;DefaultFormat=json;]", config.Extended[2].Value);
			Assert.Equal("#isolationPolicy:;true;;;2;#removePolicy:30", config.Extended[2].Key);
			Assert.Equal("pg", config.WebCacheSection.Database.Server);
			Assert.Empty(WebConfigProcessor.GetWebConfigInfo(Path.Combine(Path.GetTempPath(), "none.config")).All);
		}

		[Fact]
		public void EditedSettingsAreWrittenBackInPlace()
		{
			string dir = Write(WebConfig);
			configuration config = WebConfigProcessor.GetWebConfigInfo(Path.Combine(dir, "web.config"));
			List<add> parameters = config.Labeled.Concat(config.Extended).ToList();
			parameters.Single(a => a.key == "Title").Value = "New";
			parameters.Single(a => a.key == "Title").value = "New";
			parameters.Single(a => a.key == "Mode").Value = "2";
			parameters.Single(a => a.group == "DatabaseList").Value = "0.db2.local.kassa2";
			add handler = parameters.Single(a => a.group == "HandlerServices");
			handler.Value = "admin[***]";
			handler.key = "pw2";
			parameters.Single(a => a.group == "Storages").Value = "Redis[Server=r2:6380;DefaultFormat=xml;]";
			parameters.Add(new add { key = "CacheServer", value = "pg2", group = "База данных кеша" });
			parameters.Add(new add { key = "CacheDatabase", value = "cache2", group = "База данных кеша" });
			parameters.Add(new add { key = "CacheUsername", value = "u2", group = "База данных кеша" });
			parameters.Add(new add { key = "CachePassword", value = "p2", group = "База данных кеша" });

			WebConfigProcessor.Save(new AppSite { FolderRealNewApp = dir, FileParams = new Dictionary<string, List<add>> { { "web.config", parameters } } });

			string text = File.ReadAllText(Path.Combine(dir, "web.config"));
			Assert.Contains("<add key=\"Title\" value=\"New\"/> <!-- label=\"Заголовок\" x/>-->", text);
			Assert.Contains("<add key=\"Hidden\" value=\"h\" />", text);
			Assert.Contains("<add name=\"SessionStorage\" typecode=\"Redis\">", text);
			config = WebConfigProcessor.GetWebConfigInfo(Path.Combine(dir, "web.config"));
			Assert.Equal("2", config.ByKey("Mode").Value);
			Assert.Equal(new[] { "0.db2.local.kassa2", "admin[***]", "Redis[Server=r2:6380;DefaultFormat=xml;]" }, config.Extended.Select(a => a.Value));
			Assert.Equal("pw2", config.Extended[1].key);
			Assert.Equal("#isolationPolicy:;true;;;2;#removePolicy:30", config.Extended[2].Key);
			Assert.Equal("db2.local", config.DatabaseList.Databases.Add[0].Server);
			Assert.Equal(new[] { "pg2", "cache2", "u2", "p2" }, new[] { config.WebCacheSection.Database.Server, config.WebCacheSection.Database.Database, config.WebCacheSection.Database.Username, config.WebCacheSection.Database.Password });
		}
	}
}
