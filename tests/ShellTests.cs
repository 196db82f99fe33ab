/*
 * Drives the desktop shell end to end through the Desk test host and checks the results. Each test
 * starts a Desk, triggers shell behaviour by clicking buttons, calling protected form methods by
 * name, or posting page messages, then waits on the form's state or on text logs. The logs record
 * navigations, posts back to the page, and user32 calls. Assertions match substrings and
 * occurrence counts in those logs, so the exact wording of log entries is part of each contract.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace BMSCollab.Tests
{
    // 任务 1–4 与 12–14：启动、标题栏、窗口边框消息、版本、任务栏提醒、更新。
    public class ShellTests
    {
        /// <summary>
        /// The page the shell loads at start-up; several tests count its " navigate " entries.
        /// </summary>
        private const string StartUrl = "https://desk.example/im/desk/";

        [Fact]
        public void StartShowsBorderlessWindowWithDeskAtStartUrl()
        {
            using (Desk desk = new Desk())
            {
                // The window must be visible and have no system border; the shell draws its own
                // caption.
                Assert.True(desk.On(() => desk.Form.Visible && desk.Form.FormBorderStyle == FormBorderStyle.None));
                Assert.Equal(StartUrl, desk.On(() => desk.Web.Source.AbsoluteUri));
                // Exactly one navigation to the start page is logged, so a second count of 2 later
                // in the file means one more navigation.
                Assert.Equal(1, desk.Count(" navigate " + StartUrl));
                Size client = desk.On(() => desk.Form.ClientSize);
                // The web view fills the client area below a 40-pixel caption strip; for a 900×600
                // client it would be (0, 40, 900, 560).
                Assert.Equal(new Rectangle(0, 40, client.Width, client.Height - 40), desk.On(() => desk.Web.Bounds));
            }
        }

        [Fact]
        public void CaptionButtonsRefreshMinimizeMaximizeRestoreAndClose()
        {
            using (Desk desk = new Desk())
            {
                Control caption = desk.Field<Control>("caption");
                // The caption's child controls are expected in this fixed order: refresh,
                // minimize, maximize, close.
                Button refresh = (Button)caption.Controls[0], minimize = (Button)caption.Controls[1];
                Button maximize = (Button)caption.Controls[2], close = (Button)caption.Controls[3];
                desk.Do(delegate { refresh.PerformClick(); });
                // Refreshing from the start page navigates to it again, raising its count from 1
                // to 2.
                desk.Wait(() => desk.Count(" navigate " + StartUrl) == 2);
                desk.Post("open:" + Site.Root + "page");
                desk.WaitSaid(" post page:ready");
                desk.Do(delegate { refresh.PerformClick(); });
                // After opening another page, refresh reloads that page (count 2) and leaves the
                // start page count at 2, so refresh reloads the current page rather than the start
                // URL.
                desk.Wait(() => desk.Count(" navigate " + Site.Root + "page") == 2 && desk.Count(" navigate " + StartUrl) == 2);
                desk.Do(delegate { maximize.PerformClick(); });
                // The maximize button swaps its glyph with the window state.
                desk.Wait(() => desk.Form.WindowState == FormWindowState.Maximized && maximize.Text == "❐");
                desk.Do(delegate { maximize.PerformClick(); });
                desk.Wait(() => desk.Form.WindowState == FormWindowState.Normal && maximize.Text == "□");
                desk.Do(delegate { minimize.PerformClick(); });
                desk.Wait(() => desk.Form.WindowState == FormWindowState.Minimized);
                desk.Do(delegate { close.PerformClick(); });
                desk.WaitClosed();
            }
        }

        [Fact]
        public void PressOnCaptionDragsAndDoubleClickMaximizes()
        {
            using (Desk desk = new Desk())
            {
                Control caption = desk.Field<Control>("caption");
                // A single left press on the caption must hand the drag to the system: a
                // SendMessage of 0xA1 (WM_NCLBUTTONDOWN) with wParam 2 (HTCAPTION) to the form's
                // handle, checked in the user32 log.
                desk.Do(delegate { Desk.Invoke(caption, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 300, 10, 0)); });
                Assert.Contains("SendMessage hwnd=0x" + desk.On(() => desk.Form.Handle.ToString("x")) + " msg=0xA1 wParam=2", desk.User32());
                MouseEventArgs doubleClick = new MouseEventArgs(MouseButtons.Left, 2, 300, 10, 0);
                // A press with a click count of 2 toggles maximize, and a second such press
                // restores the window.
                desk.Do(delegate { Desk.Invoke(caption, "OnMouseDown", doubleClick); });
                desk.Wait(() => desk.Form.WindowState == FormWindowState.Maximized);
                desk.Do(delegate { Desk.Invoke(caption, "OnMouseDown", doubleClick); });
                desk.Wait(() => desk.Form.WindowState == FormWindowState.Normal);
            }
        }

        // Windows 的默认窗口过程对客户区答 HTCLIENT（Mono 答 0），所以命中测试从 HTCLIENT 起算。
        [Fact]
        public void FrameMessagesReportResizeEdgesAndWorkArea()
        {
            using (Desk desk = new Desk())
            {
                Size size = desk.On(() => desk.Form.ClientSize);
                // Builds a WM_NCHITTEST (0x84) with the screen point packed as y in the high word
                // and x in the low word. It presets Result to 1, the default procedure's HTCLIENT
                // answer, and passes the message through an array so the adjusted copy can be read
                // back.
                Func<int, int, int> hit = (x, y) => desk.On(delegate
                {
                    Point screen = desk.Form.PointToScreen(new Point(x, y));
                    Message m = Message.Create(desk.Form.Handle, 0x84, IntPtr.Zero, (IntPtr)((screen.Y << 16) | screen.X));
                    m.Result = (IntPtr)1;
                    object[] args = { m };
                    Desk.Invoke(desk.Form, "AdjustHitTest", args);
                    return ((Message)args[0]).Result.ToInt32();
                });
                // Edge codes expected from a point 2 pixels inside each border: 13 top-left, 12
                // top, 10 left, 11 right, 16 bottom-left, 15 bottom, 17 bottom-right.
                Assert.Equal(13, hit(2, 2));
                Assert.Equal(12, hit(size.Width / 2, 2));
                // The top-right corner keeps the HTCLIENT answer, as does the centre.
                Assert.Equal(1, hit(size.Width - 2, 2));
                Assert.Equal(10, hit(2, size.Height / 2));
                Assert.Equal(11, hit(size.Width - 2, size.Height / 2));
                Assert.Equal(16, hit(2, size.Height - 2));
                Assert.Equal(15, hit(size.Width / 2, size.Height - 2));
                Assert.Equal(17, hit(size.Width - 2, size.Height - 2));
                Assert.Equal(1, hit(size.Width / 2, size.Height / 2));

                // 最大化时边缘不再报缩放，WM_NCCALCSIZE 与 WM_GETMINMAXINFO 都给出工作区。
                desk.Do(delegate { desk.Form.WindowState = FormWindowState.Maximized; });
                desk.Wait(() => desk.Form.WindowState == FormWindowState.Maximized);
                // Once maximized, even the top-left corner stays HTCLIENT.
                Assert.Equal(1, hit(2, 2));
                Rectangle work = desk.On(() => Screen.FromControl(desk.Form).WorkingArea);
                // A zeroed 72-byte buffer, large enough for either structure, is reused for both
                // messages.
                IntPtr info = Marshal.AllocHGlobal(72);
                for (int i = 0; i < 72; i += 4) Marshal.WriteInt32(info, i, 0);
                // With wParam 1, the first rectangle in the buffer must come back as the working
                // area's left, top, right and bottom.
                desk.Do(delegate { Desk.Invoke(desk.Form, "WndProc", Message.Create(desk.Form.Handle, 0x83, (IntPtr)1, info)); });
                Assert.Equal(new[] { work.Left, work.Top, work.Right, work.Bottom },
                    new[] { Marshal.ReadInt32(info, 0), Marshal.ReadInt32(info, 4), Marshal.ReadInt32(info, 8), Marshal.ReadInt32(info, 12) });
                desk.Do(delegate { Desk.Invoke(desk.Form, "WndProc", Message.Create(desk.Form.Handle, 0x24, IntPtr.Zero, info)); });
                // The same buffer, read as the max-size point at offsets 8 and 12, must hold the
                // working area's size.
                Assert.Equal(work.Size, new Size(Marshal.ReadInt32(info, 8), Marshal.ReadInt32(info, 12)));
                Marshal.FreeHGlobal(info);
            }
        }

        // Mono 的默认窗口过程不处理 SC_RESTORE：窗口保持正常状态，这里替系统把它放到别处。
        [Fact]
        public void RestoreFromTaskbarReturnsToRememberedBounds()
        {
            using (Desk desk = new Desk())
            {
                Rectangle normal = Rectangle.Empty;
                desk.Do(delegate
                {
                    // The remembered bounds are read before the restore command (0xF120,
                    // SC_RESTORE). The window is then moved to 900×600 at the origin, and the test
                    // waits for the form to put the remembered bounds back.
                    normal = desk.Field<Rectangle>("normalBounds");
                    Desk.Invoke(desk.Form, "WndProc", Message.Create(desk.Form.Handle, 0x0112, (IntPtr)0xF120, IntPtr.Zero));
                    desk.Form.Bounds = new Rectangle(0, 0, 900, 600);
                });
                desk.Wait(() => desk.Form.Bounds == normal);
            }
        }

        [Fact]
        public void VersionAnswersAppVersion()
        {
            using (Desk desk = new Desk())
            {
                desk.Post("version");
                // The exact reply string is matched, so any change to the version reply must
                // update this test.
                desk.WaitSaid(" post version:1.0.13:win7");
            }
        }

        [Fact]
        public void FlashAlertsTaskbarThreeTimesAndStops()
        {
            using (Desk desk = new Desk())
            {
                desk.Post("flash");
                // Flashing requests FlashWindowEx with flags 2 and count 3 on the form's handle.
                desk.Wait(() => desk.User32().Contains("FlashWindowEx hwnd=0x" + desk.Form.Handle.ToString("x") + " flags=2 count=3"));
                // Only log text written after this offset is searched, so earlier entries cannot
                // satisfy the checks.
                int before = desk.User32().Length;
                desk.Post("flash:stop");
                desk.Wait(() => desk.User32().Substring(before).Contains(" flags=0 count=0"));
                // 窗口在前台时（BeginResize 先把它设为前台）不闪。
                desk.Do(delegate { desk.Form.BeginResize(17); });
                before = desk.User32().Length;
                desk.Post("flash");
                // The version reply marks a point after the flash request; this relies on posts
                // being handled in order.
                desk.Post("version");
                desk.WaitSaid(" post version:1.0.13:win7");
                // In the foreground, a flash request only logs the stop form (flags 0, count 0),
                // never flags 2.
                Assert.Contains(" flags=0 count=0", desk.User32().Substring(before));
                Assert.DoesNotContain(" flags=2", desk.User32().Substring(before));
            }
        }

        [Fact]
        public void UpdateDownloadsStartsSilentInstallerAndCloses()
        {
            string dest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BMS协作", "updates", "BMS-Collab-Setup-x64.exe");
            // A stale arguments file from an earlier run is removed, so the check below reads only
            // this run's output.
            File.Delete(dest + ".args");
            using (Desk desk = new Desk())
            {
                desk.Post("update:" + Site.Root + "download/bms-collab/BMS-Collab-Setup-x64.exe");
                desk.WaitClosed();
                // The download must report progress 100 before the window closes.
                Assert.Contains(" post progress:100", desk.Said());
            }
            // Polls up to 200 × 50 ms, about 10 seconds, for a non-empty arguments file from the
            // launched setup.
            for (int i = 0; i < 200 && !(File.Exists(dest + ".args") && new FileInfo(dest + ".args").Length > 0); i++) System.Threading.Thread.Sleep(50);
            Assert.Equal("/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS", File.ReadAllText(dest + ".args"));
        }

        [Fact]
        public void UpdateRefusesUnknownSetupUrlsAndReportsFailedDownload()
        {
            using (Desk desk = new Desk())
            {
                desk.Post("update:http://elsewhere.example/download/bms-collab/BMS-Collab-Setup-x64.exe");
                desk.Post("update:" + Site.Root + "download/bms-collab/other.exe");
                // Three rejected forms: a different host, a different file name, and this host
                // over plain http instead of Site.Root. Each one posts the invalid-address error,
                // giving a count of 3.
                desk.Post("update:http://desk.example/download/bms-collab/BMS-Collab-Setup-x64.exe");
                desk.Wait(() => desk.Count(" post progress:error:安装包地址无效") == 3);
                // An accepted address whose download fails must report the failure and leave the
                // window open.
                desk.Post("update:" + Site.Root + "gone/download/bms-collab/BMS-Collab-Setup-x64.exe");
                desk.WaitSaid(" post progress:error:下载失败");
                Assert.False(desk.Form.IsDisposed);
            }
        }
    }
}
