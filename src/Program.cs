/*
 * Launcher entry point: it loads preferences, sets the UI language and TLS 1.2, then runs one of
 * three modes chosen by the arguments. "--apply-update" hands the arguments to the updater and
 * exits, "--ui-smoke" saves a screenshot of the form and closes it, and any other start opens the
 * launcher guarded by a named mutex. A language change can end the normal run with a restart.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace BrabeRex.Lite {
    internal static class Program {
        internal static readonly string SettingsFolder=Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "brabeRex Launcher Lite");
        internal static readonly string PreferencesPath=Path.Combine(SettingsFolder,"preferences.json");

        [STAThread]
        private static void Main(string[] args) {
            string culture=CultureInfo.CurrentUICulture.Name;
            LauncherPreferences preferences=new LauncherPreferences();
            Exception preferencesError=null;
            // Unreadable or malformed preferences fall back to defaults, and the error is passed
            // to the form instead of stopping startup.
            try { preferences=LauncherPreferences.Load(PreferencesPath); }
            catch(Exception error) when(error is IOException || error is JsonException) { preferencesError=error; }
            UiText.Initialize(preferences.Language,culture);
            ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            if(args.Length>0 && args[0]=="--apply-update") {
                try { LiteUpdater.Apply(args); }
                catch(Exception error) { MessageBox.Show(error.Message,UiText.Get("Обновление Lite не завершено")); }
                return;
            }
            // Expected form is "--ui-smoke <image path> <width> <height> [tab index]", for example
            // "--ui-smoke shot.png 900 600 2".
            if((args.Length==4 || args.Length==5) && args[0]=="--ui-smoke") {
                LauncherForm window=new LauncherForm(true,preferences,preferencesError);
                window.Size=new Size(int.Parse(args[2]),int.Parse(args[3]));
                if(args.Length==5) window.SelectTab(int.Parse(args[4]));
                window.Shown+=delegate {
                    // Waits six seconds after the window appears before capturing, giving
                    // asynchronous content time to load.
                    System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=6000};
                    timer.Tick+=delegate {
                        timer.Stop();
                        using(Bitmap bitmap=new Bitmap(window.Width,window.Height)) {
                            window.DrawToBitmap(bitmap,new Rectangle(Point.Empty,window.Size));
                            bitmap.Save(args[1]);
                        }
                        window.Close(); timer.Dispose();
                    };
                    timer.Start();
                };
                Application.Run(window); return;
            }
            bool created;
            bool restart;
            // The Local\\ prefix limits the lock to the current session; created is false when
            // another instance already holds it.
            using(Mutex once=new Mutex(true,"Local\\brabeRex.Lite.Win7",out created)) {
                if(!created) { MessageBox.Show(UiText.Get("brabeRex Lite уже запущен.")); return; }
                using(LauncherForm form=new LauncherForm(false,preferences,preferencesError)) { Application.Run(form); restart=form.RestartForLanguage; }
            }
            // The restart happens after the using block releases the mutex, so the new instance
            // can take it.
            if(restart) Application.Restart();
        }
    }
}
