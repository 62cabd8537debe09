/*
 * Loads key-to-text translation dictionaries from JSON files in a Languages folder beside the
 * executable and persists the chosen language key in language.json there. The constructor reads
 * the saved key first and then loads that language's dictionary. SetLanguage swaps the dictionary,
 * saves the key and raises LanguageChanged. GetString and F look texts up, falling back to a given
 * default or to the key itself. File and JSON errors are swallowed, leaving the default key
 * "zh-CN" or an empty dictionary.
 */
using System.IO;

namespace SteelPipeWeighingSystem.Models
{
    /// <summary>
    /// 语言资源管理器（单例）
    /// 
    /// 使用方式：
    /// 1. 通过 LanguageManager.Instance 访问
    /// 2. SetLanguage(string lang) 切换语言
    /// 3. GetString(string key, string defaultValue) 获取翻译文本
    /// 4. 语言资源文件放在 exe 同目录下的 Languages/{lang}.json
    /// 5. 当前语言保存在 exe 同目录下的 language.json
    /// 
    /// JSON 格式示例 zh-CN.json:
    /// {
    ///   "Login.Title": "系统登录",
    ///   "Login.Btn.Login": "登 录"
    /// }
    /// </summary>
    public class LanguageManager
    {
        // ---- 单例 ----
        private static LanguageManager? _instance;
        /// <summary>
        /// Created lazily on first access; because the constructor reads files, the first use of
        /// Instance touches the disk.
        /// </summary>
        public static LanguageManager Instance => _instance ??= new LanguageManager();

        // ---- 当前语言 key ----
        public string CurrentLanguage => _currentLang;

        // ---- 语言资源字典 ----
        private Dictionary<string, string> _strings = new();
        /// <summary>
        /// Stays "zh-CN" if language.json is missing, unreadable, or holds an empty Language value.
        /// </summary>
        private string _currentLang = "zh-CN"; // 默认语言
        private readonly string _languageFile;
        private readonly string _languageDir;

        // ---- 语言变更事件 ----
        public event EventHandler? LanguageChanged;

        // ---- 构造 ----
        private LanguageManager()
        {
            // Both paths hang off the executable's base directory, not the process working
            // directory.
            _languageDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages");
            _languageFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "language.json");
            // Order matters: the saved key must be read before LoadLanguage uses _currentLang.
            LoadCurrentLanguage();
            LoadLanguage(_currentLang);
        }

        // ---- 加载当前语言配置 ----
        private void LoadCurrentLanguage()
        {
            // Any read or JSON error is swallowed, so the default language stays in place.
            try
            {
                if (File.Exists(_languageFile))
                {
                    var json = File.ReadAllText(_languageFile);
                    var config = System.Text.Json.JsonSerializer.Deserialize<LanguageConfig>(json);
                    if (config != null && !string.IsNullOrEmpty(config.Language))
                    {
                        _currentLang = config.Language;
                    }
                }
            }
            catch { }
        }

        // ---- 保存当前语言配置 ----
        private void SaveCurrentLanguage()
        {
            try
            {
                // Serializes to a single-property object such as {"Language":"en-US"}, the shape
                // LoadCurrentLanguage reads back.
                var config = new LanguageConfig { Language = _currentLang };
                var json = System.Text.Json.JsonSerializer.Serialize(config);
                File.WriteAllText(_languageFile, json);
            }
            catch { }
        }

        // ---- 切换语言 ----
        public void SetLanguage(string language)
        {
            // Selecting the current language again does nothing: no reload, no save, no event.
            if (language == _currentLang) return;

            // The key is set before loading, so CurrentLanguage reports the new key even when its
            // file is missing and the dictionary ends up empty.
            _currentLang = language;
            LoadLanguage(language);
            SaveCurrentLanguage();
            // Handlers run after the new dictionary is in place and saved, so texts they re-read
            // are already in the new language.
            LanguageChanged?.Invoke(this, EventArgs.Empty);
        }

        // ---- 加载指定语言的资源文件 ----
        private void LoadLanguage(string language)
        {
            // Cleared first so a missing or broken file leaves an empty dictionary, making lookups
            // fall back to defaults instead of keeping the previous language's texts.
            _strings = new();
            try
            {
                var file = Path.Combine(_languageDir, language + ".json");
                if (File.Exists(file))
                {
                    var json = File.ReadAllText(file);
                    var dict = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                    // The dictionary reference is replaced whole; anyone still holding the result
                    // of an earlier GetAllStrings keeps the old texts.
                    if (dict != null) _strings = dict;
                }
            }
            catch { }
        }

        // ---- 获取翻译文本（带默认值回退）----
        public string GetString(string key, string? defaultValue = null)
        {
            if (_strings.TryGetValue(key, out var value))
                return value;
            // A missing key with no default returns the key itself, e.g. GetString("Login.Title")
            // gives "Login.Title" when the dictionary is empty.
            return defaultValue ?? key;
        }

        // ---- 批量获取所有可翻译键值 ----
        public IReadOnlyDictionary<string, string> GetAllStrings() => _strings;

        // ---- 判断某个键是否存在 ----
        public bool IsLanguageKey(string key) => _strings.ContainsKey(key);

        // ---- 格式化文本（支持占位符）----
        // F("Weighing.MsgPrinted", 12) -> "已打印：第 12 卷"
        public string F(string key, params object[] args)
        {
            // When the key is missing, the key itself becomes the format template.
            var template = GetString(key, key);
            try
            {
                return string.Format(template, args);
            }
            catch
            {
                // A malformed template or too few arguments makes string.Format throw; the raw
                // template is then returned with its placeholders intact.
                return template;
            }
        }

        // ---- 获取所有可用语言列表 ----
        // 扫描 Languages 文件夹，读取每个 JSON 里的 _LanguageName 字段作为显示名
        public (string Key, string Name)[] GetAvailableLanguages()
        {
            var list = new List<(string, string)>();
            try
            {
                if (!Directory.Exists(_languageDir)) return list.ToArray();
                foreach (var file in Directory.GetFiles(_languageDir, "*.json"))
                {
                    // The file name becomes the key passed to SetLanguage, e.g. "zh-CN.json" gives
                    // "zh-CN".
                    var key = Path.GetFileNameWithoutExtension(file);
                    string name = key;
                    try
                    {
                        var json = File.ReadAllText(file);
                        var dict = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                        // _LanguageName is an ordinary entry in the same dictionary, so once that
                        // language is loaded it can also be read through GetString and
                        // GetAllStrings.
                        if (dict != null && dict.TryGetValue("_LanguageName", out var n) && !string.IsNullOrEmpty(n))
                        {
                            name = n;
                        }
                    }
                    catch { }
                    // A file that fails to parse is still listed, with its key as the display
                    // name.
                    list.Add((key, name));
                }
            }
            catch { }
            return list.ToArray();
        }

        // 静态属性，保持向后兼容
        public static (string Key, string Name)[] SupportedLanguages => Instance.GetAvailableLanguages();

        // ---- 内部配置类 ----
        private class LanguageConfig
        {
            /// <summary>
            /// Used when the saved JSON has no Language property.
            /// </summary>
            public string Language { get; set; } = "zh-CN";
        }
    }
}
