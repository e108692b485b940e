/*
 * Tests the launcher's interface language choice, saved preferences, news feed filtering, window
 * behaviour, screenshot output and self-update step. Ui runs every WinForms action on one
 * long-lived STA thread fed by a blocking queue. Run blocks the test until the queued action ends,
 * and Pump spins that thread's message loop so awaited continuations can finish. Serve rewrites
 * the feed file named by NEWS_FEED between steps. Parallel runs are switched off because the feed
 * file and the UI thread are shared by all tests.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization=true)]

namespace BrabeRex.Lite {
    /// <summary>
    /// Helpers: one UI thread for all tests, as Program has (Mono's WinForms posts every await's
    /// continuation to the first UI thread), and the feed that stubs/news-site serves.
    /// </summary>
    internal static class Ui {
        /// <summary>
        /// Any thread may add to this queue, but only the thread started below takes from it, so
        /// queued actions run one at a time in order.
        /// </summary>
        private static readonly BlockingCollection<Action> work=new BlockingCollection<Action>();
        static Ui() {
            // CompleteAdding is never called, so the loop waits on an empty queue for the life of
            // the process. IsBackground keeps it from holding the test host open.
            Thread thread=new Thread(()=>{ foreach(Action action in work.GetConsumingEnumerable()) action(); }){IsBackground=true};
            // WinForms expects a single-threaded apartment, so the apartment state must be set
            // before Start.
            thread.SetApartmentState(ApartmentState.STA); thread.Start();
        }
        public static void Run(Action action) {
            // The action fills this on the UI thread, and it is read only after done.Wait returns.
            ExceptionDispatchInfo failure=null;
            using(ManualResetEventSlim done=new ManualResetEventSlim()) {
                // The finally block matters: without it, a throwing action would leave Run waiting
                // forever.
                work.Add(()=>{ try { action(); } catch(Exception error) { failure=ExceptionDispatchInfo.Capture(error); } finally { done.Set(); } });
                done.Wait();
            }
            // Rethrowing through ExceptionDispatchInfo keeps the original stack, so a failed
            // assertion points into the test body.
            if(failure!=null) failure.Throw();
        }
        /// <summary>
        /// This must be called from inside Run. It polls every 10 ms and quietly gives up after 20
        /// s, so a timeout shows up as the caller's next assertion failing.
        /// </summary>
        public static void Pump(Func<bool> done) {
            Stopwatch clock=Stopwatch.StartNew();
            while(!done() && clock.Elapsed.TotalSeconds<20) { Application.DoEvents(); Thread.Sleep(10); }
        }
        /// <summary>
        /// Walks the tree depth-first, parent before children, so First() on the result depends on
        /// the order controls were added.
        /// </summary>
        public static IEnumerable<Control> All(Control root) {
            foreach(Control child in root.Controls) { yield return child; foreach(Control inner in All(child)) yield return inner; }
        }
        /// <summary>
        /// A null feed deletes the file, which makes the next load fail as if the site were down.
        /// </summary>
        public static void Serve(object feed) {
            string path=Environment.GetEnvironmentVariable("NEWS_FEED");
            if(feed==null) File.Delete(path); else File.WriteAllText(path,JsonConvert.SerializeObject(feed));
        }
        /// <summary>
        /// The excerpt is the title plus " excerpt", so "Первая" gives "Первая excerpt", which the
        /// window test checks.
        /// </summary>
        public static object Article(string title,string url) { return new{Title=title,Excerpt=title+" excerpt",Url=url}; }
        /// <summary>Starts the built launcher under Mono, as the README does, and waits for it to end.</summary>
        public static void RunLauncher(string arguments) {
            string exe=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"BrabeRexLite.exe");
            // The path is quoted in case it has spaces. The assertion fails if the launcher is
            // still running after 60 s.
            using(Process run=Process.Start(new ProcessStartInfo("mono","\""+exe+"\" "+arguments){UseShellExecute=false}))
                Assert.True(run.WaitForExit(60000));
        }
    }

    public class UiTextTests {
        [Fact]
        public void Preference_wins_and_culture_decides_without_one() {
            // An explicit preference decides the language. An empty preference counts as none, and
            // then any "ru" culture gives Russian while any other or empty culture gives English.
            UiText.Initialize("en","ru-RU"); Assert.True(UiText.IsEnglish);
            UiText.Initialize("ru","en-US"); Assert.False(UiText.IsEnglish);
            UiText.Initialize(null,"ru-RU"); Assert.False(UiText.IsEnglish);
            UiText.Initialize("","ru"); Assert.False(UiText.IsEnglish);
            UiText.Initialize(null,"de-DE"); Assert.True(UiText.IsEnglish);
            UiText.Initialize(null,""); Assert.True(UiText.IsEnglish);
        }
        [Fact]
        public void Get_gives_english_only_for_known_texts_in_english() {
            // Get takes the Russian text as its key. In English mode it returns the known
            // translation, or the key itself when no translation exists. In Russian mode it always
            // returns the key.
            UiText.Initialize("en","");
            Assert.Equal("News",UiText.Get("Новости"));
            Assert.Equal("Неизвестный текст",UiText.Get("Неизвестный текст"));
            UiText.Initialize("ru","");
            Assert.Equal("Новости",UiText.Get("Новости"));
        }
    }

    public class LauncherPreferencesTests {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder. The folder
        /// does not exist yet, so Save has to create it.
        /// </summary>
        private readonly string path=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString(),"preferences.json");
        [Fact]
        public void Missing_file_gives_defaults_and_saved_language_loads_back() {
            Assert.Null(LauncherPreferences.Load(path).Language);
            new LauncherPreferences{Language="en"}.Save(path);
            Assert.Equal("en",LauncherPreferences.Load(path).Language);
            // A JSON null body still yields a defaults object rather than null.
            File.WriteAllText(path,"null");
            Assert.Null(LauncherPreferences.Load(path).Language);
        }
        [Fact]
        public void Broken_file_throws_json_exception() {
            // Saving first creates the folder so that WriteAllText can write the broken body.
            new LauncherPreferences().Save(path); File.WriteAllText(path,"{broken");
            Assert.ThrowsAny<JsonException>(()=>LauncherPreferences.Load(path));
        }
    }

    public class NewsTests {
        [Fact]
        public void Feed_keeps_six_https_links_of_the_site_and_forum() {
            // The first seven entries must all be rejected: a null item, another host, another
            // subdomain, plain http, a non-default port, user info and a blank title.
            List<object> items=new List<object>{
                null,
                Ui.Article("wrong host","https://portal-ru.example.net/x"),
                Ui.Article("other subdomain","https://www.portal-ru.example/x"),
                Ui.Article("http","http://portal-ru.example/x"),
                Ui.Article("port","https://portal-ru.example:8443/x"),
                Ui.Article("user info","https://user@portal-ru.example/x"),
                Ui.Article(" ","https://portal-ru.example/blank")};
            // Odd numbers give site links and even numbers give forum links, so both kinds pass
            // the filter. Of the seven valid entries, only the first six may be kept.
            for(int i=1;i<=7;i++) items.Add(Ui.Article(i.ToString(),i%2==0?"https://forum.portal-ru.example/t/"+i:"https://portal-ru.example/news/"+i));
            Ui.Serve(new{Items=items});
            // Result blocks on the test thread itself, outside Ui.Run.
            IReadOnlyList<SiteNews.Article> articles=new SiteNews(false).LoadAsync(CancellationToken.None).Result;
            Assert.Equal(new[]{"1","2","3","4","5","6"},articles.Select(a=>a.Title));
        }
        [Fact]
        public void Window_lists_the_news_after_a_failure_when_its_tab_is_selected_again() {
            Ui.Run(()=>{
                UiText.Initialize("ru","");
                // With no feed file, the first load fails.
                Ui.Serve(null);
                using(LauncherForm form=new LauncherForm(false,new LauncherPreferences(),null)) {
                    Label status=Ui.All(form).OfType<Label>().First();
                    ListBox list=Ui.All(form).OfType<ListBox>().First();
                    string unavailable=UiText.Get("Новости недоступны. Откройте сайт или форум.");
                    // Showing the form starts the load, and Pump waits until the failure text
                    // appears.
                    form.Show(); Ui.Pump(()=>status.Text==unavailable);
                    Assert.Equal(unavailable,status.Text);
                    Ui.Serve(new{Items=new[]{Ui.Article("Первая","https://portal-ru.example/1"),Ui.Article("Вторая","https://forum.portal-ru.example/2")}});
                    // Leaving the news tab and coming back starts a new load after the failure.
                    // This one reads the feed served just above.
                    form.SelectTab(1); form.SelectTab(0); Ui.Pump(()=>list.Items.Count>0);
                    Assert.Equal(new[]{"Первая","Вторая"},list.Items.Cast<SiteNews.Article>().Select(a=>a.Title));
                    // The first article is selected by itself, and its excerpt fills the text box.
                    Assert.Equal("Первая excerpt",Ui.All(form).OfType<TextBox>().First().Text);
                    Assert.Equal("",status.Text);
                }
            });
        }
        [Fact]
        public void Body_without_items_shows_news_unavailable() {
            Ui.Run(()=>{
                // The body parses but has no Items, and this must count as unavailable too.
                Ui.Serve(new{Title="no items"});
                using(NewsPanel panel=new NewsPanel(Color.Black,Color.Black,Color.Gold)) {
                    Task load=panel.LoadAsync(); Ui.Pump(()=>load.IsCompleted);
                    Assert.Equal(UiText.Get("Новости недоступны. Откройте сайт или форум."),Ui.All(panel).OfType<Label>().First().Text);
                }
            });
        }
    }

    public class LauncherFormTests {
        [Fact]
        public void Choosing_a_language_sets_it_and_asks_for_a_restart() {
            Ui.Run(()=>{
                LauncherPreferences preferences=new LauncherPreferences{Language="ru"};
                // The IOException's message has to appear in one of the window's labels.
                using(LauncherForm form=new LauncherForm(true,preferences,new IOException("disk gone"))) {
                    ComboBox language=Ui.All(form).OfType<ComboBox>().First();
                    // The saved "ru" selects index 1. Index 2 maps to "en", as the later
                    // assertions show.
                    Assert.Equal(1,language.SelectedIndex);
                    Assert.Contains(Ui.All(form).OfType<Label>(),label=>label.Text.Contains("disk gone"));
                    Assert.False(form.RestartForLanguage);
                    // Setting the index raises the change handler right away, which updates the
                    // same preferences object and flags a restart.
                    language.SelectedIndex=2;
                    Assert.Equal("en",preferences.Language);
                    Assert.True(form.RestartForLanguage);
                }
            });
        }
        [Fact]
        public void Ui_smoke_start_writes_a_png_of_the_given_size() {
            string png=Path.Combine(Path.GetTempPath(),Guid.NewGuid()+".png");
            Ui.RunLauncher("--ui-smoke \""+png+"\" 640 480 1");
            using(Bitmap image=new Bitmap(png)) {
                Assert.Equal(ImageFormat.Png,image.RawFormat);
                Assert.Equal(new Size(640,480),image.Size);
                // The whole window is drawn, up to its bottom right corner.
                Assert.Equal(255,image.GetPixel(639,479).A);
            }
        }
    }

    public class LiteUpdaterTests {
        [Fact]
        public void Apply_update_replaces_the_launcher_and_starts_it() {
            string folder=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString()); Directory.CreateDirectory(folder);
            string launcher=Path.Combine(folder,"launcher.sh"),update=Path.Combine(folder,"update.sh");
            // $0 is the script's own path as invoked. Once update.sh has been copied over
            // launcher.sh, running it creates launcher.sh.started, which proves the replaced file
            // was started.
            File.WriteAllText(launcher,"#!/bin/sh\n"); File.WriteAllText(update,"#!/bin/sh\ntouch \"$0.started\"\n");
            // Waiting for chmod ensures both scripts are executable before the launcher runs them.
            Process.Start("chmod","+x "+launcher+" "+update).WaitForExit();
            Ui.RunLauncher("--apply-update "+update+" "+launcher);
            Assert.Equal(File.ReadAllText(update),File.ReadAllText(launcher));
            // The replaced launcher runs on its own after the process ends, so this polls for up
            // to 20 s.
            Assert.True(SpinWait.SpinUntil(()=>File.Exists(launcher+".started"),20000));
        }
        [Fact]
        public void Wrong_arguments_or_a_missing_update_throw() {
            // A single path after the flag is rejected before any file is touched.
            Assert.Throws<ArgumentException>(()=>LiteUpdater.Apply(new[]{"--apply-update","new.exe"}));
            // The target exists, because GetTempFileName creates it, but the update path is a
            // fresh GUID that names no file.
            Assert.Throws<FileNotFoundException>(()=>LiteUpdater.Apply(new[]{"--apply-update",Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString()),Path.GetTempFileName()}));
        }
    }
}
