/*
 * Tests WebConfigProcessor both ways on a fixture config written to a fresh temp folder. Reading
 * splits a file into Labeled settings (those followed by a label comment), Extended entries
 * flattened from DatabaseList, HandlerServices, ViewCache and SessionStorage into add objects with
 * group, Value and key, and the typed WebCacheSection. Writing takes the edited add lists of each
 * file, keyed by file name under an AppSite's FolderRealNewApp, and Save puts them back into those
 * files. Reading the written files again checks that each change landed and that the entries left
 * alone were kept.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ServerManager.Tests
{
	/// <summary>The settings of a configuration file as the browser gets them, and written back after editing.</summary>
	public class ConfigTests
	{
		/// <summary>
		/// Title and Mode carry a label comment and Hidden does not. The root element has a default
		/// namespace, and every assertion below expects the settings to be found in spite of it.
		/// </summary>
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
      <add name=""aux"" type=""0"" server=""db.local"" database=""""/>
    </databases>
  </DatabaseList>
  <HandlerServices>
    <services>
      <add session=""s1"" user=""sa"" password=""secret""/>
    </services>
  </HandlerServices>
  <ViewCache>
    <chain>
      <add name=""ViewCache"" type=""Some.HttpContextObjectStorage, Some"" />
      <add name=""ViewCacheMemory"" typecode=""Memory"">
        <removePolicy />
      </add>
    </chain>
  </ViewCache>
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

		/// <summary>
		/// Returns the folder, not the file. Each call makes its own random temp folder, so the two
		/// tests never share a web.config.
		/// </summary>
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

			// Mode is expected before Title, although Title comes first in the file.
			Assert.Equal(new[] { "Mode", "Title" }, config.Labeled.Select(a => a.key));
			Assert.Equal("Заголовок", config.ByKey("Title").label.Trim('"', ' '));
			// isAppSetting marks entries from appSettings (key/value). Mode comes from
			// SystemSettings, which uses Key/Value. ByKey still finds Hidden although it has no
			// label.
			Assert.False(config.ByKey("Mode").isAppSetting);
			Assert.True(config.ByKey("Hidden").isAppSetting);
			Assert.Equal(new[] { "DatabaseList", "DatabaseList", "HandlerServices", "Storages", "Storages", "Storages" }, config.Extended.Select(a => a.group));
			// Traced Values: databases give type.server.database, so "aux" with an empty database
			// ends in a dot. The handler gives user[******], with the password moved into key.
			// ViewCache entries give their type, or their typecode when there is no type. The
			// Redis storage gives Redis[Server=...;DefaultFormat=...;] and leaves out the property
			// named Other.
			Assert.Equal(new[] { "0.db.local.kassa", "0.db.local.", "sa[******]", "Some.HttpContextObjectStorage, Some", "Memory", "Redis[Server=redis:6379;DefaultFormat=json;]" }, config.Extended.Select(a => a.Value));
			Assert.Equal("secret", config.Extended[2].key);
			// Key with a capital K packs the storage's isolationPolicy attributes and its
			// removePolicy ttl into one string.
			Assert.Equal("#isolationPolicy:;true;;;2;#removePolicy:30", config.Extended[5].Key);
			Assert.Equal("pg", config.WebCacheSection.Database.Server);
			// Both a missing file and a config without settings give an empty All.
			Assert.Empty(WebConfigProcessor.GetWebConfigInfo(Path.Combine(Path.GetTempPath(), "none.config")).All);
			Assert.Empty(WebConfigProcessor.GetWebConfigInfoFromString("<configuration><appSettings></appSettings></configuration>").All);
		}

		[Fact]
		public void EditedSettingsAreWrittenBackInPlace()
		{
			string dir = Write(WebConfig);
			// other.config has no PostgreSql cache: its other sections are still saved.
			File.WriteAllText(Path.Combine(dir, "other.config"), WebConfig.Replace("PostgreSql", "SQLite"));
			var files = new Dictionary<string, List<add>>();
			foreach (string file in new[] { "web.config", "other.config" })
			{
				configuration read = WebConfigProcessor.GetWebConfigInfo(Path.Combine(dir, file));
				List<add> parameters = read.Labeled.Concat(read.Extended).ToList();
				parameters.Single(a => a.key == "Title").Value = "Tom & Jerry";
				parameters.Single(a => a.key == "Title").value = "Tom & Jerry";
				parameters.Single(a => a.key == "Mode").Value = "2";
				// Hidden goes into the list first and gets its new Value afterwards, through a
				// second ByKey call. The written h2 expects ByKey to hand back that same object.
				parameters.Add(read.ByKey("Hidden"));
				read.ByKey("Hidden").Value = "h2";
				// The database is edited in the same dotted form. Read back, "0.db2.local.kassa2"
				// must give server db2.local, so the server part may itself contain dots.
				parameters.Single(a => a.key == "main").Value = "0.db2.local.kassa2";
				add handler = parameters.Single(a => a.group == "HandlerServices");
				handler.Value = "admin[***]";
				// The password goes in through key and contains &, < and >, so Save must escape
				// it. The masked Value comes back as six stars, whatever was written.
				handler.key = "p&w<2>";
				parameters.Single(a => a.label == "ViewCacheMemory").Value = "WebCache";
				// A Redis Value for the storage makes Save write typecode="Redis", which the
				// assertions after Save expect in place of the old type attribute.
				parameters.Single(a => a.label == "SessionStorage").Value = "Redis[Server=r2:6380;DefaultFormat=xml;]";
				// The four Cache entries in the "База данных кеша" group carry the new
				// WebCacheSection database fields, checked after reading back as pg2, cache2, u2
				// and p2.
				parameters.Add(new add { key = "CacheServer", value = "pg2", group = "База данных кеша" });
				parameters.Add(new add { key = "CacheDatabase", value = "cache2", group = "База данных кеша" });
				parameters.Add(new add { key = "CacheUsername", value = "u2", group = "База данных кеша" });
				parameters.Add(new add { key = "CachePassword", value = "p2", group = "База данных кеша" });
				files.Add(file, parameters);
			}

			// Save goes through FileParams and rewrites each named file under FolderRealNewApp,
			// here web.config and other.config.
			WebConfigProcessor.Save(new AppSite { FolderRealNewApp = dir, FileParams = files });

			string text = File.ReadAllText(Path.Combine(dir, "web.config"));
			// The new value is escaped and the label comment after the element stays where it was.
			Assert.Contains("<add key=\"Title\" value=\"Tom &amp; Jerry\"/> <!-- label=\"Заголовок\" x/>-->", text);
			Assert.Contains("<add key=\"Hidden\" value=\"h2\"/>", text);
			// The untouched ViewCache entry keeps its type but is written as an open element, no
			// longer self-closing.
			Assert.Contains("<add name=\"ViewCache\" type=\"Some.HttpContextObjectStorage, Some\">", text);
			Assert.Contains("<add name=\"SessionStorage\" typecode=\"Redis\">", text);
			configuration config = WebConfigProcessor.GetWebConfigInfo(Path.Combine(dir, "web.config"));
			Assert.Equal("Tom & Jerry", config.ByKey("Title").value);
			Assert.Equal("2", config.ByKey("Mode").Value);
			Assert.Equal(new[] { "0.db2.local.kassa2", "0.db.local.", "admin[******]", "Some.HttpContextObjectStorage, Some", "WebCache", "Redis[Server=r2:6380;DefaultFormat=xml;]" }, config.Extended.Select(a => a.Value));
			Assert.Equal("p&w<2>", config.Extended[2].key);
			// The edited ViewCacheMemory entry reads back with a removePolicy Key that has an
			// empty ttl.
			Assert.Equal("#removePolicy:", config.Extended[4].Key);
			Assert.Equal("#isolationPolicy:;true;;;2;#removePolicy:30", config.Extended[5].Key);
			Assert.Equal("db2.local", config.DatabaseList.Databases.Add[0].Server);
			Assert.Equal(new[] { "pg2", "cache2", "u2", "p2" }, new[] { config.WebCacheSection.Database.Server, config.WebCacheSection.Database.Database, config.WebCacheSection.Database.Username, config.WebCacheSection.Database.Password });
			// other.config's database edit was saved as well, although that file has no PostgreSql
			// cache.
			Assert.Equal("0.db2.local.kassa2", WebConfigProcessor.GetWebConfigInfo(Path.Combine(dir, "other.config")).Extended[0].Value);
		}
	}
}
