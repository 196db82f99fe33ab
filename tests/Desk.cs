using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.CSharp;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BMSCollab.Tests
{
    // 测试里的工作台：MainForm 跑在一条常驻的 UI 线程上，WebView2 替身扮演页面，标准输出就是页面收到的东西。
    internal sealed class Desk : IDisposable
    {
        private static readonly Output output = new Output();
        private static readonly string errors = Path.Combine(Path.GetTempPath(), "bms-desk-stderr.txt");
        private static readonly Control pump = StartPump();
        private readonly int mark;
        private readonly long errorMark;
        private readonly MainForm form;

        public Desk()
        {
            mark = output.Length;
            errorMark = new FileInfo(errors).Length;
            form = (MainForm)pump.Invoke(new Func<MainForm>(delegate { MainForm made = new MainForm(); made.Show(); return made; }));
            Wait(() => Web.Source != null);
        }

        [DllImport("libc")]
        private static extern int dup2(int from, int to);

        // 标准输出收进 output；user32 替身写在 stderr（描述符 2）上，转进文件。
        private static Control StartPump()
        {
            Console.SetOut(output);
            FileStream log = new FileStream(errors, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            dup2(log.SafeFileHandle.DangerousGetHandle().ToInt32(), 2);
            Control made = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread ui = new Thread(delegate () { made = new Control(); made.CreateControl(); ready.Set(); Application.Run(); });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            ready.WaitOne();
            return made;
        }

        public MainForm Form { get { return form; } }
        public WebView2 Web { get { return Field<WebView2>("web"); } }
        public WebView2 Page { get { return Field<WebView2>("page"); } }

        public T Field<T>(string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        public T On<T>(Func<T> read)
        {
            return (T)form.Invoke(read);
        }

        public void Do(Action act)
        {
            form.Invoke(act);
        }

        // 工作台页面发来一条消息。
        public void Post(string text)
        {
            Do(delegate { Web.CoreWebView2.PostFromPage(text); });
        }

        public void Wait(Func<bool> done)
        {
            for (int i = 0; i < 300; i++)
            {
                if (!form.IsDisposed && On(done)) return;
                Thread.Sleep(50);
            }
            Assert.Fail("timed out; output:\n" + Said());
        }

        public void WaitClosed()
        {
            for (int i = 0; i < 300 && !form.IsDisposed; i++) Thread.Sleep(50);
            Assert.True(form.IsDisposed, "window did not close");
        }

        // 本次窗口起来之后标准输出上的内容。
        public string Said()
        {
            return output.ToString().Substring(mark);
        }

        // 本次窗口起来之后 user32 替身打出的调用。
        public string User32()
        {
            using (FileStream log = new FileStream(errors, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(log))
            {
                log.Seek(errorMark, SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }

        public int Count(string line)
        {
            return Said().Split('\n').Count(l => l.EndsWith(line));
        }

        public void WaitSaid(string line)
        {
            Wait(() => Count(line) > 0);
        }

        public static void Invoke(object target, string method, params object[] args)
        {
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        public void Dispose()
        {
            if (!form.IsDisposed) Do(delegate { form.Close(); });
        }

        private sealed class Output : TextWriter
        {
            private readonly StringBuilder text = new StringBuilder();
            public override Encoding Encoding { get { return Encoding.UTF8; } }
            public int Length { get { lock (text) return text.Length; } }
            public override void Write(char value) { lock (text) text.Append(value); }
            public override string ToString() { lock (text) return text.ToString(); }
        }
    }

    // 127.0.0.1 上的测试站点：/gone/ 下一律 404，安装包路径给出一个会把参数写到自己旁边的小程序，其余 200。
    internal static class Site
    {
        public static readonly string Root = Start();

        private static string Start()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string root = "http://127.0.0.1:" + port + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(root);
            listener.Start();
            byte[] setup = File.ReadAllBytes(BuildSetup());
            new Thread(delegate ()
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    string path = context.Request.Url.AbsolutePath;
                    byte[] body = path.EndsWith(".exe") ? setup : Encoding.UTF8.GetBytes("<html></html>");
                    if (path.StartsWith("/gone/")) context.Response.StatusCode = 404;
                    else context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return root;
        }

        private static string BuildSetup()
        {
            CompilerParameters options = new CompilerParameters();
            options.GenerateExecutable = true;
            options.OutputAssembly = Path.Combine(Path.GetTempPath(), "bms-setup-under-test.exe");
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(options,
                "class Setup { static void Main(string[] a) { System.IO.File.WriteAllText(" +
                "typeof(Setup).Assembly.Location + \".args\", string.Join(\" \", a)); } }");
            Assert.False(results.Errors.HasErrors);
            return options.OutputAssembly;
        }
    }
}
