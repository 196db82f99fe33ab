// 替身：Edge WebView2 运行时（浏览器引擎）在 Mono/Linux 下跑不起来，这里只放 MainForm 调用到的类型和成员，
// 名字和签名照真实 API。Windows 上构建用真正的 Microsoft.Web.WebView2 包。
// 视图按 CoreWebView2 创建顺序编号 1、2……（1 是工作台，2 是业务页）。事件都在引起它的调用返回后、在 UI 线程上触发。
// 标准输入就是页面的动作：“N post TEXT” 在视图 N 上触发 WebMessageReceived，“N open URL” 触发 NewWindowRequested。
// 标准输出就是宿主对页面做的事：“N post TEXT”，以及 “N navigate URL” 之后的 “N navigated URL ok|fail”（用普通 HTTP GET 取该地址）。
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
    }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2InitializationCompletedEventArgs(Exception error)
        {
            InitializationException = error;
        }

        public bool IsSuccess { get { return InitializationException == null; } }
        public Exception InitializationException { get; private set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;

        internal CoreWebView2WebMessageReceivedEventArgs(string message)
        {
            this.message = message;
        }

        public string TryGetWebMessageAsString()
        {
            return message;
        }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(ulong navigationId)
        {
            NavigationId = navigationId;
        }

        public ulong NavigationId { get; private set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(ulong navigationId, bool isSuccess)
        {
            NavigationId = navigationId;
            IsSuccess = isSuccess;
        }

        public ulong NavigationId { get; private set; }
        public bool IsSuccess { get; private set; }
    }

    public class CoreWebView2
    {
        private static readonly List<CoreWebView2> views = new List<CoreWebView2>();
        private static ulong lastNavigationId;
        private readonly SynchronizationContext ui;
        private readonly Action<Uri> sourceChanged;
        private readonly int number;
        private string source;

        internal CoreWebView2(CoreWebView2Environment environment, SynchronizationContext ui, Action<Uri> sourceChanged)
        {
            Environment = environment;
            Settings = new CoreWebView2Settings();
            this.ui = ui;
            this.sourceChanged = sourceChanged;
            lock (views)
            {
                views.Add(this);
                number = views.Count;
                if (number == 1) new Thread(ReadPages) { IsBackground = true }.Start();
            }
        }

        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; private set; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public void Navigate(string uri)
        {
            ulong id = ++lastNavigationId;
            Console.WriteLine(number + " navigate " + uri);
            Raise(delegate { if (NavigationStarting != null) NavigationStarting(this, new CoreWebView2NavigationStartingEventArgs(id)); });
            Task.Run(delegate
            {
                bool ok = Fetch(uri);
                Raise(delegate
                {
                    source = uri;
                    sourceChanged(new Uri(uri));
                    Console.WriteLine(number + " navigated " + uri + (ok ? " ok" : " fail"));
                    if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs(id, ok));
                });
            });
        }

        public void Reload()
        {
            if (source != null) Navigate(source);
        }

        public void PostWebMessageAsString(string webMessageAsString)
        {
            Console.WriteLine(number + " post " + webMessageAsString);
        }

        // 没有脚本引擎，脚本不会执行。
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            return Task.FromResult("");
        }

        // 页面动作：页面调用 chrome.webview.postMessage(TEXT)。
        public void PostFromPage(string text)
        {
            Raise(delegate { if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs(text)); });
        }

        // 页面动作：页面调用 window.open(URL)。
        public void OpenFromPage(string uri)
        {
            Raise(delegate { if (NewWindowRequested != null) NewWindowRequested(this, new CoreWebView2NewWindowRequestedEventArgs(uri)); });
        }

        private void Raise(Action action)
        {
            ui.Post(delegate { action(); }, null);
        }

        private static bool Fetch(string uri)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Proxy = null;
                request.Timeout = 10000;
                using (request.GetResponse()) return true;
            }
            catch (Exception) { return false; }
        }

        private static void ReadPages()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string[] parts = line.Split(new[] { ' ' }, 3);
                int index;
                if (parts.Length < 3 || !int.TryParse(parts[0], out index)) continue;
                CoreWebView2 view;
                lock (views) view = index >= 1 && index <= views.Count ? views[index - 1] : null;
                if (view == null) continue;
                if (parts[1] == "post") view.PostFromPage(parts[2]);
                else if (parts[1] == "open") view.OpenFromPage(parts[2]);
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        private CoreWebView2 core;
        private Uri source;
        private Color background = Color.White;

        public WebView2()
        {
            DoubleBuffered = true;
        }

        public CoreWebView2 CoreWebView2 { get { return core; } }
        public double ZoomFactor { get; set; }

        public Color DefaultBackgroundColor
        {
            get { return background; }
            set { background = value; Invalidate(); }
        }

        public Uri Source
        {
            get { return source; }
            set
            {
                if (core != null) core.Navigate(value.AbsoluteUri);
                else source = value;
            }
        }

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            SynchronizationContext ui = SynchronizationContext.Current;
            ui.Post(delegate
            {
                if (core == null)
                    core = new CoreWebView2(environment ?? new CoreWebView2Environment(), ui, delegate(Uri next) { source = next; Invalidate(); });
                if (CoreWebView2InitializationCompleted != null)
                    CoreWebView2InitializationCompleted(this, new CoreWebView2InitializationCompletedEventArgs(null));
            }, null);
            return Task.FromResult(0);
        }

        // 画出当前地址，截图能看出每个视图的位置。
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(background);
            Color ink = background.GetBrightness() < 0.5f ? Color.White : Color.Black;
            TextRenderer.DrawText(e.Graphics, source == null ? "" : source.AbsoluteUri, Font, new Point(8, 8), ink);
        }
    }
}
