using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace AgentDemoDesk.Utils
{
    // The user's settings, kept in config.json under the roaming AppData folder.
    public class AppConfig
    {
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            Formatting = Formatting.Indented,
        };

        // A setting missing from the file keeps the default set here.
        public string BaseUrl { get; set; } = "https://workbench.example/";
        public int WindowWidth { get; set; } = 1280;
        public int WindowHeight { get; set; } = 800;
        public int WindowLeft { get; set; } = int.MinValue;
        public int WindowTop { get; set; } = int.MinValue;
        public bool WindowMaximized { get; set; }
        public bool StartMaximized { get; set; }
        public bool RememberWindowState { get; set; } = true;
        public bool AllowDevTools { get; set; }
        public string UserDataFolder { get; set; } = "";

        [JsonIgnore]
        public string ConfigFilePath { get; private set; }

        public static AppConfig Load()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AgentDemoDesk", "config.json");
            AppConfig config = null;
            // An unreadable file gives the defaults rather than stopping the start.
            try { config = JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(path), JsonSettings); }
            catch { }
            config = config ?? new AppConfig();
            config.ConfigFilePath = path;
            // Written with the defaults so the user finds the file the error screen tells them to edit.
            if (!File.Exists(path)) config.Save();
            return config;
        }

        public string ResolvedUserDataFolder()
        {
            if (!string.IsNullOrWhiteSpace(UserDataFolder)) return Environment.ExpandEnvironmentVariables(UserDataFolder);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AgentDemoDesk", "WebView2");
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, JsonConvert.SerializeObject(this, JsonSettings));
            }
            // Save runs from FormClosing, where a failure to write must not stop the window closing.
            catch { }
        }
    }
}
