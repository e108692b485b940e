using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace BrabeRex.Lite {
    internal static class LiteUpdater {
        /// <summary>
        /// Args are --apply-update NEW_FILE LAUNCHER_FILE: copies NEW_FILE over LAUNCHER_FILE, then
        /// starts LAUNCHER_FILE.
        /// </summary>
        public static void Apply(string[] args) {
            if(args.Length!=3) throw new ArgumentException(UiText.Get("Ожидаются аргументы: --apply-update НОВЫЙ_ФАЙЛ ФАЙЛ_ЛАУНЧЕРА"));
            // The closing launcher may still hold its file: retry for about 5 seconds, then the
            // last error is thrown. A missing file fails at once.
            for(int attempt=1;;attempt++) {
                try { File.Copy(args[1],args[2],true); break; }
                catch(IOException error) when(attempt<20 && !(error is FileNotFoundException || error is DirectoryNotFoundException)) { Thread.Sleep(250); }
            }
            Process process=Process.Start(args[2]); if(process!=null) process.Dispose();
        }
    }
}
