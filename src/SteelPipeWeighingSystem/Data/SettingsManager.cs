/*
 * Persists SystemSettings as indented JSON at a path fixed per instance. Load falls back to fresh
 * defaults when the file is missing or cannot be read or parsed, and writes them out only if no
 * file exists. It also back-fills blank database settings. Save creates the folder first and
 * swallows every exception, so a failed write goes unreported.
 */
using System;
using System.IO;
using System.Text.Json;
using SteelPipeWeighingSystem.Models;

namespace SteelPipeWeighingSystem.Data
{
    public class SettingsManager
    {
        private readonly string _path;
        /// <summary>
        /// A null naming policy keeps C# property names as the JSON keys, for both reading and
        /// writing.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = null,
        };

        /// <summary>
        /// Relative paths, like the default, resolve against the current working directory.
        /// </summary>
        public SettingsManager(string settingsPath = "settings.json")
        {
            _path = settingsPath;
        }

        public SystemSettings Load()
        {
            SystemSettings loaded = null;
            // Any read or parse error leaves loaded null, so defaults are used below; only a
            // missing file is written with them, an unreadable one is left for the user to mend.
            try
            {
                if (File.Exists(_path))
                {
                    string json = File.ReadAllText(_path);
                    loaded = JsonSerializer.Deserialize<SystemSettings>(json, _jsonOptions);
                }
            }
            catch
            {
                // 损坏/被占用等异常情况下回退到默认配置
            }

            var defaults = new SystemSettings();
            if (loaded == null)
            {
                // 首次运行：写出一份默认 settings.json，方便客户直接编辑
                if (!File.Exists(_path)) Save(defaults);
                return defaults;
            }

            // 旧版本 settings.json 里可能没有数据库配置，补上默认值
            if (string.IsNullOrWhiteSpace(loaded.DatabaseProvider))
                loaded.DatabaseProvider = defaults.DatabaseProvider;
            // Whitespace-only values count as missing too.
            if (string.IsNullOrWhiteSpace(loaded.SqlServerConnection))
                loaded.SqlServerConnection = defaults.SqlServerConnection;

            return loaded;
        }

        public void Save(SystemSettings settings)
        {
            try
            {
                string dir = Path.GetDirectoryName(_path);
                // A bare file name yields an empty directory, so no folder is created.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                string json = JsonSerializer.Serialize(settings, _jsonOptions);
                File.WriteAllText(_path, json);
            }
            catch (Exception)
            {
            }
        }
    }
}
