using System.IO;
using Newtonsoft.Json;

namespace BrabeRex.Lite {
    internal sealed class LauncherPreferences {
        /// <summary>"ru", "en", or null for the system language.</summary>
        public string Language { get; set; }
        /// <summary>
        /// A missing file, or one holding null, gives the defaults; read and parse errors are
        /// thrown as IOException and JsonException.
        /// </summary>
        public static LauncherPreferences Load(string path) {
            if(!File.Exists(path)) return new LauncherPreferences();
            return JsonConvert.DeserializeObject<LauncherPreferences>(File.ReadAllText(path))??new LauncherPreferences();
        }
        public void Save(string path) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path,JsonConvert.SerializeObject(this,Formatting.Indented));
        }
    }
}
