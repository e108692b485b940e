/*
 * Themed WinForms controls for the launcher: a custom-painted rounded button, a tab host that
 * swaps stacked panels from a row of those buttons, and a news panel that fetches articles once
 * and opens links in the browser. ThemeTabs keeps its pages and buttons in two lists whose indices
 * match, and assigning SelectedIndex drives both page visibility and button highlight. NewsPanel
 * loads through SiteNews with a cancellation source that lives as long as the panel, so disposing
 * the panel stops a pending load from touching its controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace BrabeRex.Lite {
    /// <summary>
    /// Replaces the standard button look with a filled, outlined rounded rectangle; disabled
    /// buttons get fixed muted colours instead of their own BackColor and ForeColor.
    /// </summary>
    internal sealed class ThemeButton:Button {
        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The rectangle is inset by one pixel and its size reduced by three, so the outline
            // pen stays inside the client area.
            Rectangle r=new Rectangle(1,1,Width-3,Height-3);
            using(GraphicsPath p=new GraphicsPath()){
                // Each corner arc sits in a 12x12 box, giving a 6-pixel radius; the arcs run
                // top-left, top-right, bottom-right, bottom-left so the path closes clockwise.
                p.AddArc(r.Left,r.Top,12,12,180,90);
                p.AddArc(r.Right-12,r.Top,12,12,270,90);
                p.AddArc(r.Right-12,r.Bottom-12,12,12,0,90);
                p.AddArc(r.Left,r.Bottom-12,12,12,90,90);
                p.CloseFigure();
                // Clearing to the parent's colour makes the corners outside the rounded path blend
                // into the container.
                e.Graphics.Clear(Parent.BackColor);
                using(SolidBrush f=new SolidBrush(Enabled?BackColor:Color.FromArgb(42,40,37))) e.Graphics.FillPath(f,p);
                using(Pen b=new Pen(Enabled?Color.FromArgb(137,111,65):Color.FromArgb(76,71,61))) e.Graphics.DrawPath(b,p);
            }
            TextRenderer.DrawText(e.Graphics,Text,Font,r,Enabled?ForeColor:Color.FromArgb(162,155,139),TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
            // The focus cue is drawn 5 pixels inside the outline so it does not overlap the
            // border.
            if(Focused) ControlPaint.DrawFocusRectangle(e.Graphics,Rectangle.Inflate(r,-5,-5));
        }
    }

    internal sealed class ThemeTabs:Panel {
        private readonly FlowLayoutPanel navigation=new FlowLayoutPanel{Dock=DockStyle.Top,Height=44,WrapContents=false};
        private readonly Panel content=new Panel{Dock=DockStyle.Fill};
        private readonly List<Panel> pages=new List<Panel>();
        private readonly List<Button> buttons=new List<Button>();
        private int selected;
        public event EventHandler SelectedIndexChanged;
        public int SelectedIndex {
            get { return selected; }
            set {
                selected=value;
                // Pages and buttons share an index, so only the page at the new value is shown and
                // only its button is gold; the value is not range-checked, and one outside the
                // list hides every page.
                for(int i=0;i<pages.Count;i++){ pages[i].Visible=i==value; buttons[i].ForeColor=i==value?Color.FromArgb(238,195,113):Color.Gainsboro; }
                // The event fires on every assignment, even when the index does not change.
                if(SelectedIndexChanged!=null) SelectedIndexChanged(this,EventArgs.Empty);
            }
        }
        /// <summary>
        /// The Fill panel is added before the Top bar, so the bar claims its strip first during
        /// docking and the content fills the rest.
        /// </summary>
        public ThemeTabs() { Controls.Add(content); Controls.Add(navigation); }
        public void AddPages(params Panel[] items) {
            foreach(Panel page in items) {
                // The index is captured per page so each button's click handler selects its own
                // page, not the last one added.
                int index=pages.Count; pages.Add(page); page.Dock=DockStyle.Fill; content.Controls.Add(page);
                ThemeButton b=new ThemeButton{Text=page.Text,Width=120,Height=36,BackColor=Color.FromArgb(36,33,29),FlatStyle=FlatStyle.Flat};
                b.Click+=delegate{ SelectedIndex=index; };
                buttons.Add(b); navigation.Controls.Add(b);
            }
            // Every call resets the selection to the first page, even when pages were already
            // present.
            SelectedIndex=0;
        }
    }

    internal sealed class NewsPanel:Panel {
        private readonly SiteNews feed=new SiteNews(UiText.IsEnglish);
        /// <summary>
        /// Cancelled in Dispose so a fetch still in flight stops updating the panel.
        /// </summary>
        private readonly CancellationTokenSource lifetime=new CancellationTokenSource();
        private readonly ListBox articles=new ListBox{Dock=DockStyle.Fill,DisplayMember="Title",IntegralHeight=false,HorizontalScrollbar=true};
        private readonly TextBox excerpt=new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical};
        private readonly Label status=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,AutoEllipsis=true};
        private readonly Button read;
        /// <summary>
        /// loading blocks overlapping calls; loaded blocks any reload after a successful fetch.
        /// </summary>
        private bool loading;
        private bool loaded;
        public NewsPanel(Color panel,Color background,Color gold) {
            Text=UiText.Get("Новости"); Padding=new Padding(12); BackColor=panel;
            articles.BackColor=excerpt.BackColor=background; articles.ForeColor=excerpt.ForeColor=Color.Gainsboro;
            articles.AccessibleName=Text; excerpt.AccessibleName=UiText.Get("Описание новости");
            FlowLayoutPanel actions=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};
            actions.Controls.Add(MakeButton("Сайт",delegate{ Open(feed.Website.AbsoluteUri); },panel,gold));
            actions.Controls.Add(MakeButton("Форум",delegate{ Open(feed.Forum.AbsoluteUri); },panel,gold));
            read=MakeButton("Читать новость",OpenSelected,panel,gold); read.Enabled=false; actions.Controls.Add(read);
            // Four rows: 40-pixel action bar, 26-pixel status line, then the list and excerpt
            // sharing the remaining height 60:40.
            TableLayoutPanel root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4};
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,40)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,26));
            root.RowStyles.Add(new RowStyle(SizeType.Percent,60)); root.RowStyles.Add(new RowStyle(SizeType.Percent,40));
            root.Controls.Add(actions,0,0); root.Controls.Add(status,0,1); root.Controls.Add(articles,0,2); root.Controls.Add(excerpt,0,3);
            Controls.Add(root);
            // Keeps the excerpt text and the read button in step with the selection; with nothing
            // selected the excerpt is empty and the button is disabled.
            articles.SelectedIndexChanged+=delegate{
                SiteNews.Article a=articles.SelectedItem as SiteNews.Article;
                excerpt.Text=a==null?"":a.Excerpt; read.Enabled=a!=null;
            };
            articles.DoubleClick+=delegate{ OpenSelected(); };
        }
        /// <summary>
        /// Fetches at most once successfully; a failed attempt leaves loaded false, so a later call
        /// tries again.
        /// </summary>
        public async Task LoadAsync() {
            if(loaded||loading) return;
            loading=true; status.Text=UiText.Get("Загрузка новостей…");
            CancellationToken token=lifetime.Token;
            try {
                IReadOnlyList<SiteNews.Article> loadedArticles=await feed.LoadAsync(token);
                // Checked after the await because the panel may have been disposed while the
                // request was running.
                if(token.IsCancellationRequested) return;
                foreach(SiteNews.Article article in loadedArticles) articles.Items.Add(article);
                // Selecting the first article runs the selection handler, which fills in its
                // excerpt.
                if(articles.Items.Count>0) articles.SelectedIndex=0;
                status.Text=articles.Items.Count==0?UiText.Get("Новостей пока нет."):"";
                loaded=true;
            } catch(Exception error) when(error is HttpRequestException || error is OperationCanceledException || error is JsonException) {
                // A cancellation caused by disposal shows no message, because the panel is going
                // away.
                if(!token.IsCancellationRequested) status.Text=UiText.Get("Новости недоступны. Откройте сайт или форум.");
            } finally { loading=false; }
        }
        protected override void Dispose(bool disposing) {
            // The IsDisposed check stops a second Dispose call from cancelling an already disposed
            // token source.
            if(disposing && !IsDisposed) {
                lifetime.Cancel();
                lifetime.Dispose();
            }
            base.Dispose(disposing);
        }
        private static Button MakeButton(string label,Action click,Color panel,Color gold) {
            ThemeButton b=new ThemeButton{Text=UiText.Get(label),Width=142,Height=32,BackColor=panel,ForeColor=gold};
            b.Click+=delegate{ click(); }; return b;
        }
        private void OpenSelected() {
            SiteNews.Article a=articles.SelectedItem as SiteNews.Article; if(a!=null) Open(a.Url);
        }
        /// <summary>
        /// Shell execution hands the URL to the system's default handler; a Win32Exception, for
        /// example when no handler opens it, becomes a status message.
        /// </summary>
        private void Open(string url) {
            try {
                ProcessStartInfo startInfo=new ProcessStartInfo(url); startInfo.UseShellExecute=true;
                // Start can return null when no new process is started, so only a real handle is
                // disposed.
                Process process=Process.Start(startInfo); if(process!=null) process.Dispose();
            } catch(Win32Exception) {
                status.Text=UiText.Get("Не удалось открыть браузер.");
            }
        }
    }
}
