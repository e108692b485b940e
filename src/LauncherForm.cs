using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrabeRex.Lite {
    internal sealed class LauncherForm:Form {
        /// <summary>The preference for each entry of the language list, in its order.</summary>
        private static readonly string[] Languages={null,"ru","en"};
        private readonly ThemeTabs tabs=new ThemeTabs{Dock=DockStyle.Fill};
        private readonly NewsPanel news;
        public bool RestartForLanguage { get; private set; }
        /// <summary>
        /// In smoke mode a language choice is not saved; preferencesError, when set, is shown on
        /// the settings page.
        /// </summary>
        public LauncherForm(bool smoke,LauncherPreferences preferences,Exception preferencesError) {
            Color gold=Color.FromArgb(238,195,113),panel=Color.FromArgb(36,33,29),background=Color.FromArgb(24,22,20);
            Text="brabeRex Launcher Lite"; BackColor=tabs.BackColor=background; ForeColor=Color.Gainsboro;
            Size=new Size(900,600); StartPosition=FormStartPosition.CenterScreen;
            news=new NewsPanel(panel,background,gold);
            Panel settings=new Panel{Text=UiText.Get("Настройки"),Padding=new Padding(12),BackColor=panel};
            FlowLayoutPanel rows=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false};
            rows.Controls.Add(new Label{Text=UiText.Get("Язык интерфейса"),AutoSize=true,ForeColor=gold});
            ComboBox language=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=240,BackColor=background,ForeColor=Color.Gainsboro};
            language.Items.AddRange(new object[]{UiText.Get("Язык системы"),"Русский","English"});
            language.SelectedIndex=Math.Max(0,Array.IndexOf(Languages,preferences.Language));
            language.SelectedIndexChanged+=delegate{
                preferences.Language=Languages[language.SelectedIndex];
                if(!smoke) preferences.Save(Program.PreferencesPath);
                RestartForLanguage=true; Close();
            };
            rows.Controls.Add(language);
            if(preferencesError!=null) rows.Controls.Add(new Label{Text=UiText.Get("Не удалось прочитать настройки, используются значения по умолчанию:")+" "+preferencesError.Message,AutoSize=true,MaximumSize=new Size(600,0)});
            settings.Controls.Add(rows);
            tabs.AddPages(news,settings);
            Controls.Add(tabs);
            // News loads on the first show and each later return to its tab; the panel skips
            // the reload after a success.
            Shown+=delegate{ LoadNews(); tabs.SelectedIndexChanged+=delegate{ LoadNews(); }; };
        }
        public void SelectTab(int index) { tabs.SelectedIndex=index; }
        private async void LoadNews() { if(tabs.SelectedIndex==0) await news.LoadAsync(); }
    }
}
