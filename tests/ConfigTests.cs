/*
 * Checks BaseConfig's round trip under Plugins. A first Load with no file writes "{}" and keeps
 * the defaults. Save writes the public properties but not ConfigName, and a second instance's Load
 * reads the saved values back.
 */
using Newtonsoft.Json.Linq;
using Plugin;

namespace Plugin.Tests
{
    public class ConfigTests
    {
        private class TestConfig : BaseConfig
        {
            public override string ConfigName => "ConfigTests";
            public int Count { get; set; } = 5;
            public string Name { get; set; } = "default";
        }

        [Fact]
        public void LoadCreatesTheFileAndSaveWritesThePublicProperties()
        {
            var path = Path.Combine("Plugins", "ConfigTests.dat");
            Directory.CreateDirectory("Plugins");
            // File.Delete does nothing when the file is absent, so every run starts without one.
            File.Delete(path);

            var config = new TestConfig();
            config.Load();
            Assert.Equal("{}", File.ReadAllText(path));
            Assert.Equal((5, "default"), (config.Count, config.Name));

            config.Count = 9;
            config.Name = "saved";
            config.Save();
            Assert.Null(JObject.Parse(File.ReadAllText(path))["ConfigName"]);

            var loaded = new TestConfig();
            loaded.Load();
            Assert.Equal((9, "saved"), (loaded.Count, loaded.Name));
        }
    }
}
