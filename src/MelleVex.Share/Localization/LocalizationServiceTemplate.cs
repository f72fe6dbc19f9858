/*
 * Loads one module's string tables from XML language files and serves strings by enum key. During
 * construction it finds a directory through app settings and reads each *.language file in it. It
 * keeps a file's entries only when every enum name has a Text entry, and stores them under the
 * file's language name. The first language added becomes current, and a file marked Default makes
 * itself current. SetLanguage raises a static event.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Reflection;
using System.Configuration;
using System.ComponentModel;
using System.Collections.Generic;

namespace MelleVex.Share.Localization
{
    public class LanguageChangedEventArgs : EventArgs
    {

        /// <summary>Gets or sets the language that changed the service.</summary>
        public string Language { get; set;}
    }

    public class LocalizationServiceTemplate<TLocalizationKeyEnum> : ILocalizationService
    {
        /// <summary>
        /// LoadLanguages runs inside this constructor, so an override in a derived class runs
        /// before that class's own constructor body has executed.
        /// </summary>
        protected LocalizationServiceTemplate(string moduleName)
        {
            ModuleName = moduleName;
            LoadLanguages();
        }

        /// <summary> /// Loads the languages from the config or language directory. Currently, only the directory part is available./// </summary>
        protected virtual void LoadLanguages()
        {
            //Load from Directory or config
            AppSettingsReader appSettingsReader = new AppSettingsReader();
            string dirName = "";
            try
            {
                // GetValue throws when the key is missing or can't be read as a string; any such
                // failure falls back to the folder name "languages".
                dirName = (string)appSettingsReader.GetValue("LanguageFileDirectory", typeof(string));
            }
            catch
            {
                dirName = "languages";
            } 

            // The directory is resolved relative to the folder of the assembly that holds this
            // class, not the working directory.
            string directory = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), dirName);
            LoadDictionaryFromDirectory(directory);
        }

        public IReadOnlyList<string> Languages
        {
            get
            {
                // Returns a copy of the keys, so later AddLanguage calls don't change a list
                // already handed out.
                return _languageDic.Keys.ToList();
            }
        }




        private Dictionary<string, Dictionary<TLocalizationKeyEnum, string>> _languageDic = new Dictionary<string, Dictionary<TLocalizationKeyEnum, string>>();
        public void AddLanguage(string language, Dictionary<TLocalizationKeyEnum, string> dic)
        {
            _languageDic.Add(language, dic);

            // Add throws on a language name that is already present. The first language added
            // becomes current only while none is set; a later Default file can replace it through
            // SetLanguage.
            if (string.IsNullOrEmpty(_language)) SetLanguage(language);
            StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs("Languages"));
        }

        public event System.EventHandler<PropertyChangedEventArgs> StaticPropertyChanged;
        /// <summary>
        /// Static, so each closed generic type has one event shared by every service instance of
        /// that enum type.
        /// </summary>
        public static event System.EventHandler<LanguageChangedEventArgs> LanguageChangedEvent;


        private string _language;
        public string CurrentLanguage
        {
            get
            {
                return _language;
            }
        }
        public void SetLanguage(string language)
        {
            _language = language;
            // Raised on every call, even when the language is unchanged or has no table.
            LocalizationServiceTemplate<TLocalizationKeyEnum>.LanguageChangedEvent?.Invoke(this, new LanguageChangedEventArgs() { Language = language });
        }

        public string GetLocalizationString<TLocalizationKeyEnum1>(TLocalizationKeyEnum1 key)
        {
            // A null key, or a key of another type, fails the pattern match and throws. With no
            // current language the result is an empty string.
            if(key is TLocalizationKeyEnum localizationKeyEnum)
            {
                if (string.IsNullOrEmpty(_language)) return string.Empty;
                // Tables built by LoadLanguage hold every enum name, so this lookup finds a value
                // for those languages.
                return _languageDic[_language][localizationKeyEnum];
            }

            throw new ArgumentException("The type of arguments is wrong");
        }

        protected virtual void LoadDictionaryFromDirectory(string directory)
        {
            _languageDic.Clear();

            DirectoryInfo diCommon = new DirectoryInfo(directory);
            foreach(FileInfo fi in diCommon.GetFiles("*.language"))
            {
                using (FileStream fs = fi.OpenRead())
                {
                    // The first file that fails stops the loop. It is reported by full path, with
                    // the original error kept as the inner exception.
                    try { LoadLanguage(fs); }
                    catch (Exception ex) { throw new InvalidOperationException("Cannot load the language file \"" + fi.FullName + "\"", ex); }
                }
            }
        }


        protected string ModuleName { get; set; }
        protected virtual void LoadLanguage(Stream stream)
        {
            try
            {
                var doc = XElement.Load(stream);
                // First throws when no Module element has a Name equal to ModuleName. A repeated
                // Text key within the module throws from Add below.
                var languageEl = doc.Elements("Module").First(m => m.Attribute("Name").Value == ModuleName);
                string language = doc.Attribute("Name").Value;
                var dic = new Dictionary<string, string>();
                foreach(var el in languageEl.Elements("Text"))
                {
                    var key = el.Attribute("key").Value;
                    dic.Add(key, el.Attribute("value").Value);
                }

                var enumDic = new Dictionary<TLocalizationKeyEnum, string>();
                foreach(var name in Enum.GetNames(typeof(TLocalizationKeyEnum)))
                {
                    // Extra keys in the file are ignored; any enum name without a Text entry
                    // rejects the whole file.
                    if (dic.ContainsKey(name)) enumDic.Add((TLocalizationKeyEnum)Enum.Parse(typeof(TLocalizationKeyEnum), name), dic[name]);
                    else throw new ArgumentException("The given key \"" + name + "\" does not exist"); 
                }
                
                AddLanguage(language, enumDic);

                var attr = doc.Attribute("Default");
                if (attr == null) return;


                // Default is parsed case-insensitively, so "True" makes this file current.
                // Unparsable values are ignored, and with several default files the last one
                // loaded wins.
                if (bool.TryParse(attr.Value, out var isDefault))
                {
                    if (isDefault)
                    {
                        SetLanguage(language);
                    }
                }
            }catch(Exception)
            {
                // LoadDictionaryFromDirectory reports the file that failed.
                throw;
            }
        }




    }
}
