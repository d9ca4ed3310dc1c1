/*
 * Stores a subclass's settings as JSON in a "<ConfigName>.dat" file under a "Plugins" folder
 * relative to the working directory. Save writes the whole object, while Load fills this same
 * instance in place.
 */
using Newtonsoft.Json;
using System.IO;

namespace Plugin
{
    public abstract class BaseConfig
    {
        // 排除属性序列化
        [JsonIgnore]
        public abstract string ConfigName { get; }
        public void Save()
        {
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(this);
            // The file is overwritten on each save.
            System.IO.File.WriteAllText(System.IO.Path.Combine("Plugins", this.ConfigName + ".dat"), json);
        }
        private T Load<T>() where T : BaseConfig
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(System.IO.File.ReadAllText(System.IO.Path.Combine("Plugins", this.ConfigName + ".dat")));
        }
        public void Load()
        {
            //if dat not exist,create it and set default
            if (!System.IO.File.Exists(System.IO.Path.Combine("Plugins", this.ConfigName + ".dat")))
            {
                System.IO.File.WriteAllText(System.IO.Path.Combine("Plugins", this.ConfigName + ".dat"), "{}");
            }
            // PopulateObject changes only the properties named in the file. With "{}", every
            // property keeps its initialized default.
            Newtonsoft.Json.JsonConvert.PopulateObject(System.IO.File.ReadAllText(System.IO.Path.Combine("Plugins", this.ConfigName + ".dat")), this);
        }
    }
}
