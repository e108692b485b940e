using System;
using System.Collections.Generic;

namespace BrabeRex.Lite {
    /// <summary>
    /// The Russian text is the key: in Russian it is shown as it is, in English its entry here, and
    /// a text with no entry stays unchanged.
    /// </summary>
    internal static class UiText {
        private static readonly Dictionary<string,string> English=new Dictionary<string,string>{
            {"Обновление Lite не завершено","Lite update not completed"},
            {"brabeRex Lite уже запущен.","brabeRex Lite is already running."},
            {"Новости","News"},
            {"Описание новости","News description"},
            {"Сайт","Website"},
            {"Форум","Forum"},
            {"Читать новость","Read article"},
            {"Загрузка новостей…","Loading news…"},
            {"Новостей пока нет.","No news yet."},
            {"Новости недоступны. Откройте сайт или форум.","News is unavailable. Open the website or the forum."},
            {"Не удалось открыть браузер.","Could not open the browser."},
            {"Настройки","Settings"},
            {"Язык интерфейса","Interface language"},
            {"Язык системы","System language"},
            {"Не удалось прочитать настройки, используются значения по умолчанию:","Could not read the settings; the defaults are in use:"},
            {"Ожидаются аргументы: --apply-update НОВЫЙ_ФАЙЛ ФАЙЛ_ЛАУНЧЕРА","Expected arguments: --apply-update NEW_FILE LAUNCHER_FILE"}
        };
        public static bool IsEnglish { get; private set; }
        /// <summary>
        /// The preference ("ru" or "en") wins; without one, a Russian culture gives Russian and any
        /// other English.
        /// </summary>
        public static void Initialize(string language,string culture) {
            if(language=="en"||language=="ru") IsEnglish=language=="en";
            else IsEnglish=!(culture=="ru"||culture.StartsWith("ru-",StringComparison.Ordinal));
        }
        public static string Get(string text) {
            string english; return IsEnglish&&English.TryGetValue(text,out english)?english:text;
        }
    }
}
