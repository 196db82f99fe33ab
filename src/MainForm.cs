/*
 * Hosts a web workspace in a borderless window: one WebView2 fills the area below a custom caption
 * bar, and a second WebView2 is layered over it, either right of the side rail or inside a
 * rectangle the workspace reports. Both views share one engine environment. That environment is
 * created in the constructor and attached in OnLoad; the second view is only created once the
 * first is ready. The workspace drives the host with "prefix:body" string messages handled in
 * OnDeskMessage, and the host replies through PostDesk. WndProc removes the system frame, turns
 * client-edge hits into resize codes and keeps the maximized window inside the working area. The
 * form also shows a native link menu and link editor, flashes the taskbar, and downloads and
 * launches an update installer.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BMSCollab
{
    internal sealed class MainForm : Form
    {
        private const string StartUrl = "https://desk.example/im/desk/";
        private const string AppVersion = "1.0.13";

        private const int WM_SYSCOMMAND = 0x0112;
        private const int SC_MINIMIZE = 0xF020;
        private const int SC_RESTORE = 0xF120;
        private const int WS_MINIMIZEBOX = 0x00020000;
        private const int WS_SYSMENU = 0x00080000;
        private const int WM_NCHITTEST = 0x0084;
        private const int WM_GETMINMAXINFO = 0x0024;
        private const int HTCLIENT = 1;
        private const int HTCAPTION = 2;
        private const int HTLEFT = 10;
        private const int HTRIGHT = 11;
        private const int HTTOP = 12;
        private const int HTTOPLEFT = 13;
        private const int HTTOPRIGHT = 14;
        private const int HTBOTTOM = 15;
        private const int HTBOTTOMLEFT = 16;
        private const int HTBOTTOMRIGHT = 17;
        private static readonly IntPtr HWND_TOP = IntPtr.Zero;
        private static readonly IntPtr HWND_BOTTOM = new IntPtr(1);
        private const int WM_NCLBUTTONDOWN = 0xA1;
        private const int WM_NCCALCSIZE = 0x0083;
        private const int WM_NCACTIVATE = 0x0086;
        private const int WM_NCPAINT = 0x0085;
        private const int WM_NCUAHDRAWCAPTION = 0x00AE;
        private const int WM_NCUAHDRAWFRAME = 0x00AF;
        private const int WM_ENTERSIZEMOVE = 0x0231;
        private const int WM_EXITSIZEMOVE = 0x0232;
        private const int WM_MOVING = 0x0216;
        private const int WM_SIZING = 0x0214;
        private const int WS_THICKFRAME = 0x00040000;
        /// <summary>
        /// Radius in pixels used to round the top-left corner of the business page. It is also
        /// passed to SmoothEdge, and it is the smallest page width or height that still gets
        /// rounded.
        /// </summary>
        private const int CornerRadius = 12;
        private const bool UseRoundShell = false;

        /// <summary>
        /// web is the workspace view and is always present. page is the business view; it is added
        /// to Controls lazily and removed again on hide. pageCorner is a small panel in the form's
        /// back colour that fills the notch left when page's corner is cut away.
        /// </summary>
        private readonly WebView2 web = new WebView2();
        private readonly WebView2 page = new WebView2();
        private readonly Panel pageCorner = new Panel();
        private readonly CaptionBar caption = new CaptionBar();
        /// <summary>
        /// Started in the constructor so that creating the engine environment overlaps with
        /// building the form. OnLoad waits for it and attaches it to web, and page later reuses
        /// web's environment.
        /// </summary>
        private readonly Task<CoreWebView2Environment> webEnvTask;
        /// <summary>
        /// Left offset of page in panel mode. It starts at RailWidth and only changes when a
        /// "rail:" message reports one of the two accepted widths.
        /// </summary>
        private int railWidth = RailWidth;
        private const int RailWidth = 96;
        private const int CaptionHeight = 40;
        private SmoothEdge edge;
        private ResizeEdge[] resizeEdges;
        private string linkMenuId = "";
        private string linkEditorId = "";
        /// <summary>
        /// pageReady becomes true only after page's CoreWebView2 has initialised successfully.
        /// hostPageStarted is set as soon as that initialisation is requested, and it never resets.
        /// </summary>
        private bool pageReady;
        private bool hostPageStarted;
        /// <summary>
        /// True while a panel navigation is pending and the previous content stays on screen.
        /// pageNavId holds the id of the navigation that must finish before the page is shown.
        /// </summary>
        private bool pageAwaiting;
        private ulong pageNavId;
        private bool linkFrameActive;
        private bool popupOpen;
        /// <summary>
        /// Area cut out of page's region so that a popup drawn by web underneath shows through. It
        /// is in page client coordinates and is only applied while popupOpen is true.
        /// </summary>
        private Rectangle popupHole;
        private Rectangle linkFrameBounds;
        private ContextMenuStrip linkMenu;
        private Form linkEditor;
        private Label linkTitleLabel;
        private Label linkErrorLabel;
        private TextBox linkNameBox;
        private TextBox linkUrlBox;
        private RoundButton linkSaveButton;
        /// <summary>
        /// liveSizing is true inside the system move/size loop. suppressSave is true while a
        /// restore is settling. Both stop normalBounds from being overwritten with transient
        /// bounds.
        /// </summary>
        private bool liveSizing;
        private bool suppressSave;
        /// <summary>
        /// Key of the last ApplyCornerRegion run (maximized flag plus outer size), so repeated
        /// calls with the same shape return early.
        /// </summary>
        private bool shapeReady;
        private bool shapedMax;
        private int shapedW;
        private int shapedH;
        /// <summary>
        /// Key of the last RefreshShellLayout run. The starting values of -1 and int.MinValue can
        /// never match a real client size, so the first non-forced call always lays out.
        /// </summary>
        private int layoutClientW = -1;
        private int layoutClientH = -1;
        private int layoutScreenX = int.MinValue;
        private int layoutScreenY = int.MinValue;
        private bool layoutMaximized;
        private bool taskbarAlert;
        /// <summary>
        /// Last window bounds seen in Normal state that were wider than 200, recorded outside the
        /// size loop and outside a restore. The SC_RESTORE handler puts the window back to this
        /// rectangle.
        /// </summary>
        private Rectangle normalBounds;
        /// <summary>
        /// URL page is meant to show. While it is non-empty, LayoutPage keeps page at its real size
        /// even when hidden. OnPageReady navigates to it if it was requested before initialisation
        /// finished.
        /// </summary>
        private string pendingPage;

        /// <summary>
        /// Field order and sizes must match the native structure FlashWindowEx reads, and cbSize
        /// must be set to this struct's marshalled size before each call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FlashInfo
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FlashInfo info);
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessageW(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")]
        private static extern IntPtr GetWindowDC(IntPtr hwnd);
        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
        [DllImport("user32.dll")]
        private static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool bRedraw);
        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateRoundRectRgn(int left, int top, int right, int bottom, int widthEllipse, int heightEllipse);

        private const uint FLASHW_STOP = 0;
        private const uint FLASHW_TRAY = 2;
        private const uint FLASHW_TIMER = 4;

        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOACTIVATE = 0x0010;

        public MainForm()
        {
            Text = "BMS 协作 - 某示例公司";
            // 去掉系统标题栏，用自绘标题栏
            FormBorderStyle = FormBorderStyle.None;
            Width = 1100;
            Height = 720;
            MinimumSize = new Size(800, 560);
            StartPosition = FormStartPosition.CenterScreen;
            // Win7 字库没有 Segoe UI；统一用 Microsoft YaHei 作为默认字族。
            Font = new Font("Microsoft YaHei", 9F);
            BackColor = Color.FromArgb(0x25, 0x63, 0xEB);

            // 窗口图标（BMSCollab.ico 需在 exe 同目录）
            try
            {
                string iconPath = Path.Combine(Application.StartupPath, "BMSCollab.ico");
                if (File.Exists(iconPath)) Icon = new Icon(iconPath);
            }
            catch (Exception) { /* 图标加载失败不阻塞界面 */ }

            // Minimize sets WindowState directly; maximize toggles, close ends the form, and
            // refresh reloads whichever view is in front.
            caption.MinimizeClicked += delegate { WindowState = FormWindowState.Minimized; };
            caption.MaximizeClicked += delegate { ToggleMaximize(); };
            caption.CloseClicked += delegate { Close(); };
            caption.RefreshClicked += delegate { ReloadPage(); };
            web.Dock = DockStyle.None;
            // The workspace view paints the same blue as the form until its content renders, so
            // the area under the caption shows no colour change.
            web.DefaultBackgroundColor = BackColor;
            // page stays hidden and outside Controls until EnsureHostPage runs. pageCorner is only
            // shown by ApplyPageCorner.
            page.Visible = false;
            pageCorner.Visible = false;
            pageCorner.BackColor = BackColor;
            Controls.Add(web);
            Controls.Add(pageCorner);
            Controls.Add(caption);

            string dataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BMS协作", "WebView2");
            Directory.CreateDirectory(dataFolder);
            // 可选运行时包：包不完整时会回退到系统运行时。
            string embeddedRuntime = BundledWebView2Folder();
            // embeddedRuntime is null unless the bundled folder contains the browser executable. A
            // null folder makes CreateAsync use the installed runtime, and dataFolder keeps the
            // profile per user.
            webEnvTask = CoreWebView2Environment.CreateAsync(embeddedRuntime, dataFolder, null);
            Load += OnLoad;
        }

        public void ToggleMaximizeFromCaption()
        {
            ToggleMaximize();
        }

        /// <summary>
        /// Minimized counts as not maximized here, so toggling from minimized goes to Maximized.
        /// </summary>
        private void ToggleMaximize()
        {
            WindowState = WindowState == FormWindowState.Maximized
                ? FormWindowState.Normal
                : FormWindowState.Maximized;
        }

        /// <summary>
        /// Returns the bundled runtime folder only when its browser executable exists; otherwise it
        /// returns null, which selects the system runtime.
        /// </summary>
        private static string BundledWebView2Folder()
        {
            string folder = Path.Combine(Application.StartupPath, "WebView2Runtime");
            if (File.Exists(Path.Combine(folder, "msedgewebview2.exe"))) return folder;
            return null;
        }

        private void ReloadPage()
        {
            // The business page is reloaded when it is the visible view; otherwise the workspace
            // is reloaded. Nothing happens before either view has initialised.
            if (page.Visible && page.CoreWebView2 != null) page.CoreWebView2.Reload();
            else if (web.CoreWebView2 != null) web.CoreWebView2.Reload();
        }

        private static void Place(Control item, Rectangle next)
        {
            // Only assigns when the rectangle differs, so repeated layouts do not resize the
            // native WebView2 windows for nothing.
            if (item.Bounds != next) item.Bounds = next;
        }

        /// <summary>
        /// Lays out the views in one of three modes. In panel mode, with a 1100×720 client, a 40 px
        /// caption and a 96 px rail, page gets (96,40,1004,680). In frame mode, page uses
        /// linkFrameBounds offset by web's position. A page that has been started but is not wanted
        /// is parked at -32000 so it covers nothing.
        /// </summary>
        private void LayoutPage()
        {
            // Falls back to the constant when the caption has not been given a height yet.
            int top = caption.Height > 0 ? caption.Height : CaptionHeight;
            Place(web, new Rectangle(0, top, Math.Max(0, ClientSize.Width), Math.Max(0, ClientSize.Height - top)));
            // A hidden page still gets its final size while a navigation is pending or a URL is
            // queued, so it appears at the right size once shown.
            bool visible = page.Visible || pageAwaiting || !string.IsNullOrEmpty(pendingPage);
            if (visible)
            {
                if (linkFrameActive)
                {
                    Place(page, new Rectangle(
                        web.Left + linkFrameBounds.X,
                        web.Top + linkFrameBounds.Y,
                        Math.Max(0, linkFrameBounds.Width),
                        Math.Max(0, linkFrameBounds.Height)));
                }
                else
                {
                    Place(page, new Rectangle(railWidth, top, Math.Max(0, ClientSize.Width - railWidth), Math.Max(0, ClientSize.Height - top)));
                }
            }
            else if (hostPageStarted)
            {
                Place(page, new Rectangle(-32000, -32000, 1, 1));
            }
            // The corner mask depends on page being visible, which is why callers run LayoutPage
            // again after setting page.Visible.
            if (page.Visible) ApplyPageCorner();
            else if (pageCorner.Visible) pageCorner.Visible = false;
        }

        // 隐藏时把挂上的 Region 一起撤掉，避免残留裁剪。
        private void DetachHostPageSurface()
        {
            pageCorner.Visible = false;
            if (page.Region != null) page.Region = null;
            page.Visible = false;
            // Removing page from Controls takes it out of the z-order. ShowHostPage, ShowLinkFrame
            // and OnPageNavDone add it back before showing it.
            if (Controls.Contains(page)) Controls.Remove(page);
        }

        // web 沉底，page 与角罩依次压在其上，标题栏最后置顶；SWP_NOACTIVATE 避免换序时抢激活。
        private void SyncChromeZOrder()
        {
            // Reading Handle would create the native window, so nothing is reordered until both
            // web and caption already have handles.
            if (!web.IsHandleCreated || !caption.IsHandleCreated) return;
            uint flags = SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE;
            SetWindowPos(web.Handle, HWND_BOTTOM, 0, 0, 0, 0, flags);
            if (page.IsHandleCreated)
            {
                if (page.Visible) page.BringToFront();
                else if (page.Handle != IntPtr.Zero) SetWindowPos(page.Handle, HWND_BOTTOM, 0, 0, 0, 0, flags);
            }
            if (pageCorner.Visible && pageCorner.IsHandleCreated)
            {
                pageCorner.BringToFront();
            }
            SetWindowPos(caption.Handle, HWND_TOP, 0, 0, 0, 0, flags);
        }

        // 左上圆角只给当前业务面板使用；网页框不裁圆角。
        private void ApplyPageCorner()
        {
            // Link frames, hidden pages and pages smaller than the radius get no rounding; only
            // the popup cut-out may still apply.
            if (!page.Visible || linkFrameActive || page.Width < CornerRadius || page.Height < CornerRadius)
            {
                pageCorner.Visible = false;
                // 弹出层打开时在 page 上镂空，让下面 web 上的弹出层透出来。
                if (!page.Visible || !popupOpen)
                {
                    if (page.Region != null) page.Region = null;
                }
                else
                {
                    // A new Region object is created on every call and assigned to page.Region.
                    Region overlayOnly = new Region(page.ClientRectangle);
                    overlayOnly.Exclude(popupHole);
                    page.Region = overlayOnly;
                }
                return;
            }
            int radius = CornerRadius;
            int width = page.Width;
            int height = page.Height;
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddArc(0, 0, radius * 2, radius * 2, 180, 90);
                path.AddLine(radius, 0, width, 0);
                path.AddLine(width, 0, width, height);
                path.AddLine(width, height, 0, height);
                path.AddLine(0, height, 0, radius);
                path.CloseFigure();
                Region region = new Region(path);
                if (popupOpen) region.Exclude(popupHole);
                page.Region = region;
            }
            // pageCorner is in form coordinates, so placing it at page.Left/Top puts it exactly
            // over the cut corner.
            pageCorner.Bounds = new Rectangle(page.Left, page.Top, radius, radius);
            Region corner = new Region(new Rectangle(0, 0, radius, radius));
            using (GraphicsPath arc = new GraphicsPath())
            {
                arc.AddEllipse(0, 0, radius * 2, radius * 2);
                corner.Exclude(arc);
            }
            pageCorner.Region = corner;
            pageCorner.Visible = true;
            pageCorner.BringToFront();
        }

        /// <summary>
        /// Runs at most once and needs web's CoreWebView2 to exist, because page must be created
        /// from the same environment that owns the shared data folder. Until OnPageReady fires,
        /// pageReady stays false and navigation requests are only stored in pendingPage.
        /// </summary>
        private void EnsureHostPage()
        {
            if (hostPageStarted || web.CoreWebView2 == null) return;
            hostPageStarted = true;
            page.DefaultBackgroundColor = Color.White;
            if (!Controls.Contains(page)) Controls.Add(page);
            // Adding page can place it above the caption, so the caption is brought back to the
            // front.
            caption.BringToFront();
            page.CoreWebView2InitializationCompleted += OnPageReady;
            // 业务页与工作台共用同一 WebView2 用户数据目录：必须用同一引擎环境创建。
            page.EnsureCoreWebView2Async(web.CoreWebView2.Environment);
        }

        /// <summary>
        /// Shows a URL in panel mode. If page is ready and already at that URL (compared
        /// case-insensitively against AbsoluteUri), it is shown at once and "page:ready" is posted.
        /// Otherwise pageAwaiting is set, page is sized while still hidden, and it navigates.
        /// OnPageNavDone shows the page when that navigation finishes; if page is not ready yet,
        /// OnPageReady starts the navigation from pendingPage.
        /// </summary>
        private void ShowHostPage(string url)
        {
            linkFrameActive = false;
            pendingPage = url;
            EnsureHostPage();
            if (pageReady && page.CoreWebView2 != null)
            {
                string current = page.Source == null ? "" : page.Source.AbsoluteUri;
                if (string.Equals(current, url, StringComparison.OrdinalIgnoreCase))
                {
                    pageAwaiting = false;
                    if (!Controls.Contains(page)) Controls.Add(page);
                    // LayoutPage runs before showing to size page, and again after, because the
                    // corner mask is only applied while page.Visible is true.
                    LayoutPage();
                    page.Visible = true;
                    LayoutPage();
                    SyncChromeZOrder();
                    PostDesk("page:ready");
                    return;
                }
            }
            // 先保留当前页面，等目标导航完成后再显示。
            pageAwaiting = true;
            if (!page.Visible)
            {
                pageCorner.Visible = false;
                if (page.Region != null) page.Region = null;
                if (!Controls.Contains(page)) Controls.Add(page);
                LayoutPage();
            }
            if (!pageReady || page.CoreWebView2 == null) return;
            // A page that is already visible keeps its old content on screen until OnPageNavDone
            // runs for this navigation.
            page.CoreWebView2.Navigate(url);
        }

        // 在 web 区内按页面给出的矩形摆放一块网页框；框外工作台继续正常交互。
        private void ShowLinkFrame(int x, int y, int width, int height, string url)
        {
            linkFrameActive = true;
            linkFrameBounds = new Rectangle(x, y, width, height);
            pendingPage = url;
            EnsureHostPage();
            if (!Controls.Contains(page)) Controls.Add(page);
            page.Visible = true;
            LayoutPage();
            SyncChromeZOrder();
            if (!pageReady || page.CoreWebView2 == null) return;
            NavigateHostPage(url);
        }

        private void MoveLinkFrame(int x, int y, int width, int height)
        {
            // Move requests are ignored unless a link frame is currently showing.
            if (!linkFrameActive) return;
            linkFrameBounds = new Rectangle(x, y, width, height);
            LayoutPage();
        }

        private void NavigateHostPage(string url)
        {
            if (!pageReady || page.CoreWebView2 == null || string.IsNullOrEmpty(url)) return;
            string current = page.Source == null ? "" : page.Source.AbsoluteUri;
            if (!string.Equals(current, url, StringComparison.OrdinalIgnoreCase))
                page.CoreWebView2.Navigate(url);
        }

        /// <summary>
        /// Clears every reason for page to be laid out visible, so LayoutPage parks it off-screen.
        /// It is then reordered below web.
        /// </summary>
        private void HideHostPage()
        {
            pageAwaiting = false;
            pendingPage = "";
            linkFrameActive = false;
            DetachHostPageSurface();
            LayoutPage();
            SyncChromeZOrder();
        }

        private void OnPageNavStart(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // 只记录切换业务页时的导航。
            if (!pageAwaiting) return;
            // Every navigation that starts while a switch is pending overwrites the stored id, so
            // only the latest one can complete the switch.
            pageNavId = e.NavigationId;
        }

        private void OnPageNavDone(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Completions from other navigations, or from navigations that started before the
            // switch, are ignored. A failed navigation still reveals page but reports "page:fail".
            if (!pageAwaiting || e.NavigationId != pageNavId) return;
            pageAwaiting = false;
            if (!Controls.Contains(page)) Controls.Add(page);
            LayoutPage();
            page.Visible = true;
            LayoutPage();
            SyncChromeZOrder();
            PostDesk(e.IsSuccess ? "page:ready" : "page:fail");
        }

        /// <summary>
        /// Converts a page (CSS) coordinate to control pixels in proportion. For example, 200 with
        /// a 1000-wide view in a 1250-wide control gives 250. If either size is zero or negative,
        /// the value is returned unchanged.
        /// </summary>
        private static int ScaleAxis(int value, int view, int control)
        {
            if (view <= 0 || control <= 0) return value;
            return (int)Math.Round((double)value * control / view);
        }

        /// <summary>
        /// Builds the menu once. Its items post "linkact:edit:" or "linkact:delete:" with the id of
        /// the link the menu was last opened for. Closing for any reason posts "linkmenu:closed".
        /// </summary>
        private void EnsureLinkMenu()
        {
            if (linkMenu != null) return;
            linkMenu = new ContextMenuStrip();
            linkMenu.Font = new Font("Microsoft YaHei", 10F);
            linkMenu.ShowImageMargin = false;
            linkMenu.Padding = new Padding(4);
            ToolStripMenuItem edit = new ToolStripMenuItem("修改");
            edit.Click += delegate { PostDesk("linkact:edit:" + (linkMenuId ?? "")); };
            ToolStripMenuItem del = new ToolStripMenuItem("删除");
            del.ForeColor = Color.FromArgb(0xB9, 0x1C, 0x1C);
            del.Click += delegate { PostDesk("linkact:delete:" + (linkMenuId ?? "")); };
            linkMenu.Items.Add(edit);
            linkMenu.Items.Add(del);
            linkMenu.Closed += delegate(object sender, ToolStripDropDownClosedEventArgs args)
            {
                PostDesk("linkmenu:closed");
            };
        }

        /// <summary>
        /// Accepts "x,y,anchorH,viewW,viewH,id", or "x,y,viewW,viewH,id" when not move-only; any
        /// other shape or a bad number is ignored. The split stops at six fields, so in the first
        /// form the id may itself contain commas. Coordinates are scaled to web pixels, then
        /// clamped to the screen's working area vertically.
        /// </summary>
        private void ShowNativeLinkMenu(string body, bool moveOnly)
        {
            string[] parts = (body ?? "").Split(new[] { ',' }, 6);
            int x = 0, y = 0, anchorH = 0, viewW = 0, viewH = 0;
            string id = "";
            if (parts.Length == 6)
            {
                if (!int.TryParse(parts[0], out x) || !int.TryParse(parts[1], out y) ||
                    !int.TryParse(parts[2], out anchorH) ||
                    !int.TryParse(parts[3], out viewW) || !int.TryParse(parts[4], out viewH))
                    return;
                id = parts[5];
            }
            else if (!moveOnly && parts.Length == 5)
            {
                if (!int.TryParse(parts[0], out x) || !int.TryParse(parts[1], out y))
                    return;
                anchorH = 0;
                if (!int.TryParse(parts[2], out viewW) || !int.TryParse(parts[3], out viewH))
                    return;
                id = parts[4];
            }
            else return;
            if (string.IsNullOrEmpty(id)) return;
            EnsureLinkMenu();
            // 客户端拖动只推送坐标，不能因为竞态把从未打开过的菜单偷偷弹出来。
            if (moveOnly && !linkMenu.Visible) return;
            linkMenuId = id;
            int physicalX = ScaleAxis(x, viewW, Math.Max(1, web.Width));
            int physicalY = ScaleAxis(y, viewH, Math.Max(1, web.Height));
            int physicalAnchorH = anchorH > 0
                ? ScaleAxis(anchorH, viewH, Math.Max(1, web.Height))
                : 0;
            Size preferred = linkMenu.GetPreferredSize(Size.Empty);
            int menuH = Math.Max(preferred.Height, linkMenu.Height);
            // anchorH>0 表示 (x,y) 是命中项的纵向中心；菜单左缘不动，只让中心对齐点击行。
            if (physicalAnchorH > 0 && menuH > 0)
                physicalY += Math.Max(0, (physicalAnchorH - menuH) / 2);
            Point location = web.PointToScreen(new Point(physicalX, physicalY));
            Rectangle work = Screen.FromControl(this).WorkingArea;
            if (menuH > 0 && location.Y + menuH > work.Bottom)
                location.Y = Math.Max(work.Top, work.Bottom - menuH);
            if (location.Y < work.Top)
                location.Y = work.Top;
            // An open menu is moved without resizing, reordering or activation, so dragging in the
            // page does not steal focus; a closed one is shown at the point.
            if (linkMenu.Visible)
                SetWindowPos(linkMenu.Handle, IntPtr.Zero, location.X, location.Y, 0, 0,
                    SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
            else
                linkMenu.Show(location);
        }

        /// <summary>
        /// Builds the borderless link editor once, with fixed coordinates inside a 300×232 client
        /// area. Enter triggers save and Esc triggers cancel. Paint draws a 1 px grey border
        /// because the form has no frame.
        /// </summary>
        private void EnsureLinkEditor()
        {
            if (linkEditor != null) return;
            linkEditor = new Form();
            linkEditor.FormBorderStyle = FormBorderStyle.None;
            linkEditor.ShowInTaskbar = false;
            linkEditor.StartPosition = FormStartPosition.Manual;
            linkEditor.ClientSize = new Size(300, 232);
            linkEditor.BackColor = Color.White;
            linkEditor.Font = new Font("Microsoft YaHei", 9F);
            linkEditor.Paint += delegate(object sender, PaintEventArgs args)
            {
                using (Pen border = new Pen(Color.FromArgb(0xE5, 0xE7, 0xEB)))
                {
                    args.Graphics.DrawRectangle(border, 0, 0, linkEditor.Width - 1, linkEditor.Height - 1);
                }
            };

            linkTitleLabel = new Label();
            linkTitleLabel.AutoSize = false;
            linkTitleLabel.Bounds = new Rectangle(16, 14, 268, 28);
            linkTitleLabel.Font = new Font("Microsoft YaHei", 12F, FontStyle.Bold);
            linkTitleLabel.ForeColor = Color.FromArgb(0x1F, 0x29, 0x37);
            RoundField nameField = new RoundField();
            nameField.Bounds = new Rectangle(16, 50, 268, 40);
            nameField.Box.Font = new Font("Microsoft YaHei", 10F);
            linkNameBox = nameField.Box;
            RoundField urlField = new RoundField();
            urlField.Bounds = new Rectangle(16, 102, 268, 40);
            urlField.Box.Font = nameField.Box.Font;
            linkUrlBox = urlField.Box;
            linkErrorLabel = new Label();
            linkErrorLabel.AutoSize = false;
            linkErrorLabel.Bounds = new Rectangle(16, 146, 268, 20);
            linkErrorLabel.ForeColor = Color.FromArgb(0xB9, 0x1C, 0x1C);
            RoundButton cancel = new RoundButton();
            cancel.Text = "取消";
            cancel.Bounds = new Rectangle(16, 176, 128, 40);
            cancel.Click += delegate { HideLinkEditor(); };
            linkSaveButton = new RoundButton();
            linkSaveButton.Filled = true;
            linkSaveButton.Text = "添加";
            linkSaveButton.Bounds = new Rectangle(156, 176, 128, 40);
            linkSaveButton.Click += delegate { SubmitLinkEditor(); };

            linkEditor.Controls.Add(linkTitleLabel);
            linkEditor.Controls.Add(nameField);
            linkEditor.Controls.Add(urlField);
            linkEditor.Controls.Add(linkErrorLabel);
            linkEditor.Controls.Add(cancel);
            linkEditor.Controls.Add(linkSaveButton);
            linkEditor.AcceptButton = linkSaveButton;
            linkEditor.CancelButton = cancel;
            // Message 0x1501 with each box's prompt string is sent from HandleCreated because it
            // needs the native edit handle, and a recreated handle gets it again.
            linkNameBox.HandleCreated += delegate { SendMessageW(linkNameBox.Handle, 0x1501, new IntPtr(1), "请输入备注名"); };
            linkUrlBox.HandleCreated += delegate { SendMessageW(linkUrlBox.Handle, 0x1501, new IntPtr(1), "请输入链接"); };
        }

        /// <summary>
        /// Body fields are separated by U+001F: "x,y,viewW,viewH", id, name, url, mode. Fewer than
        /// five fields, or a point that is not four integers, is ignored. Mode "edit" selects edit
        /// wording; any other value selects add.
        /// </summary>
        private void ShowLinkEditor(string body)
        {
            string[] parts = (body ?? "").Split('\u001F');
            if (parts.Length < 5) return;
            string[] point = parts[0].Split(',');
            if (point.Length != 4) return;
            int x, y, viewW, viewH;
            if (!int.TryParse(point[0], out x) || !int.TryParse(point[1], out y)) return;
            if (!int.TryParse(point[2], out viewW) || !int.TryParse(point[3], out viewH)) return;
            EnsureLinkEditor();
            linkEditorId = parts[1] ?? "";
            bool edit = parts[4] == "edit";
            // 添加弹在锚点上方，修改弹在锚点处。
            int physicalX = ScaleAxis(x, viewW, Math.Max(1, web.Width));
            int physicalY = ScaleAxis(y, viewH, Math.Max(1, web.Height));
            linkTitleLabel.Text = edit ? "修改链接" : "添加链接";
            linkSaveButton.Text = edit ? "保存" : "添加";
            linkNameBox.Text = parts[2] ?? "";
            linkUrlBox.Text = parts[3] ?? "";
            linkErrorLabel.Text = "";
            Point location = web.PointToScreen(new Point(physicalX, physicalY));
            Rectangle work = Screen.FromControl(this).WorkingArea;
            if (location.X + linkEditor.Width > work.Right) location.X = Math.Max(work.Left, work.Right - linkEditor.Width);
            // In add mode the editor sits above the anchor: 232 + 8 = 240 px higher. It is then
            // clamped to the top and bottom of the working area.
            if (!edit) location.Y -= linkEditor.Height + 8;
            if (location.Y < work.Top) location.Y = work.Top;
            if (location.Y + linkEditor.Height > work.Bottom) location.Y = Math.Max(work.Top, work.Bottom - linkEditor.Height);
            linkEditor.Location = location;
            // Shown as owned by the main form, so it stays above it. An already-visible editor is
            // just moved and refilled.
            if (!linkEditor.Visible) linkEditor.Show(this);
            linkEditor.Activate();
            linkNameBox.Focus();
            linkNameBox.SelectAll();
        }

        private void HideLinkEditor()
        {
            if (linkEditor != null) linkEditor.Hide();
        }

        /// <summary>
        /// Sends the draft as "linkdraft:" plus id, name and url separated by U+001F. The editor
        /// stays open until the page sends "linkedit:close" or the user cancels.
        /// </summary>
        private void SubmitLinkEditor()
        {
            PostDesk("linkdraft:" + (linkEditorId ?? "") + "\u001F" + linkNameBox.Text + "\u001F" + linkUrlBox.Text);
        }

        /// <summary>
        /// Skips when client size and the not-Normal flag are unchanged, unless forced. It is
        /// forced from OnShown and at the end of a size/move loop. Minimized counts as maximized
        /// here because only Normal is tested.
        /// </summary>
        private void RefreshShellLayout(bool force)
        {
            int width = ClientSize.Width;
            int height = ClientSize.Height;
            bool maximized = WindowState != FormWindowState.Normal;
            // 客户区尺寸和最大化状态都没变时跳过。
            if (!force && width == layoutClientW && height == layoutClientH
                && maximized == layoutMaximized) return;
            layoutClientW = width; layoutClientH = height;
            layoutMaximized = maximized;
            LayoutPage();
            ApplyCornerRegion();
            SyncResizeChrome();
        }

        private void SyncResizeChrome()
        {
            // 缩放命中由 WM_NCHITTEST 提供，命中带全部收起。
            if (resizeEdges != null)
                foreach (var strip in resizeEdges) strip.Conceal();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Bounds are saved only in Normal state, outside the size loop and restore, and only
            // when wider than 200.
            if (WindowState == FormWindowState.Normal && !liveSizing && !suppressSave && Width > 200)
                normalBounds = Bounds;
            // Keeps the caption's maximize button in step with every size change, including
            // changes made by the system.
            caption.SetMaximized(WindowState == FormWindowState.Maximized);
            RefreshShellLayout(false);
        }

        /// <summary>
        /// SmoothEdge and the resize strips are created per handle, and the region reset runs as
        /// soon as a handle exists.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            edge = new SmoothEdge(this, CornerRadius) { Owner = this };
            CreateResizeEdges();
            ApplyCornerRegion();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            RefreshShellLayout(true);
        }

        protected override void OnLocationChanged(EventArgs e)
        {
            base.OnLocationChanged(e);
            // 拖动不改变客户区，这里只记住正常位置，不重排面板。
            if (WindowState == FormWindowState.Normal && !liveSizing && !suppressSave && Width > 200)
                normalBounds = Bounds;
            SyncResizeChrome();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Strips and the edge helper are disposed here because they are created by this form
            // and not added to Controls.
            if (resizeEdges != null) foreach (var strip in resizeEdges) if (strip != null) strip.Dispose();
            if (edge != null) edge.Dispose();
            base.OnFormClosed(e);
        }

        // 标题栏：点标题区触发系统拖动（高 DPI 下比自己算位移准）
        public void BeginCaptionDrag()
        {
            // Capture is released so the system's caption-drag loop, started by the fake
            // non-client press, can take over the mouse.
            ReleaseCapture();
            SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
        }

        // 按给定命中码发起原生缩放。
        public void BeginResize(int hit)
        {
            if (WindowState != FormWindowState.Normal) return;
            Point screen = Cursor.Position;
            // 先抢前台，否则窗口压在别的窗口下时起拖可能失败。
            SetForegroundWindow(Handle);
            ReleaseCapture();
            int xy = ((screen.Y & 0xFFFF) << 16) | (screen.X & 0xFFFF);
            PostMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)hit, (IntPtr)xy);
        }

        /// <summary>
        /// The array order fixes the indices that LayoutResizeEdges places, from 0 (top-left) to 7
        /// (bottom-right).
        /// </summary>
        private void CreateResizeEdges()
        {
            resizeEdges = new[] {
                new ResizeEdge(this, HTTOPLEFT, Cursors.SizeNWSE),
                new ResizeEdge(this, HTTOP, Cursors.SizeNS),
                new ResizeEdge(this, HTTOPRIGHT, Cursors.SizeNESW),
                new ResizeEdge(this, HTLEFT, Cursors.SizeWE),
                new ResizeEdge(this, HTRIGHT, Cursors.SizeWE),
                new ResizeEdge(this, HTBOTTOMLEFT, Cursors.SizeNESW),
                new ResizeEdge(this, HTBOTTOM, Cursors.SizeNS),
                new ResizeEdge(this, HTBOTTOMRIGHT, Cursors.SizeNWSE),
            };
            foreach (var strip in resizeEdges) strip.Owner = this;
        }

        /// <summary>
        /// Places 18 px corner squares and 6 px edge strips around the client area in screen
        /// coordinates. With a 1100-wide client, the top strip starts 18 px in and is 1064 px long.
        /// Lengths never drop below 1. Strips are hidden when the form is not visible or not
        /// Normal.
        /// </summary>
        private void LayoutResizeEdges()
        {
            if (resizeEdges == null) return;
            if (!Visible || WindowState != FormWindowState.Normal)
            {
                foreach (var strip in resizeEdges) strip.Conceal();
                return;
            }
            const int corner = 18;
            Point o = PointToScreen(Point.Empty);
            int w = ClientSize.Width, h = ClientSize.Height;
            int mid = w - corner * 2;
            int side = h - corner * 2;
            if (mid < 1) mid = 1;
            if (side < 1) side = 1;
            resizeEdges[0].Place(o.X, o.Y, corner, corner);
            // 顶边只留中段，左右两个固定 18px 角由对角命中带接管。
            resizeEdges[1].Place(o.X + corner, o.Y, mid, 6);
            resizeEdges[2].Place(o.X + w - corner, o.Y, corner, corner);
            resizeEdges[3].Place(o.X, o.Y + corner, 6, side);
            resizeEdges[4].Place(o.X + w - 6, o.Y + corner, 6, side);
            resizeEdges[5].Place(o.X, o.Y + h - corner, corner, corner);
            resizeEdges[6].Place(o.X + corner, o.Y + h - 6, mid, 6);
            resizeEdges[7].Place(o.X + w - corner, o.Y + h - corner, corner, corner);
        }

        /// <summary>
        /// The cache key stops repeated work for the same size and state. Each real change hides
        /// the edge helper and removes any window region, so the window stays rectangular.
        /// </summary>
        private void ApplyCornerRegion()
        {
            if (!IsHandleCreated) return;
            bool maximized = WindowState != FormWindowState.Normal;
            if (shapeReady && shapedMax == maximized && shapedW == Width && shapedH == Height) return;
            shapeReady = true; shapedMax = maximized; shapedW = Width; shapedH = Height;
            if (edge != null) edge.Hide();
            // 不给整个窗口挂 HRGN，圆角只裁在业务面板上。
            SetWindowRgn(Handle, IntPtr.Zero, false);
        }

        /// <summary>
        /// Fills the top 3 px of the whole-window DC with the back colour, only in Normal state.
        /// The DC is always released in finally, even if drawing throws.
        /// </summary>
        private void PaintCaptionEdge()
        {
            if (!IsHandleCreated || WindowState != FormWindowState.Normal) return;
            IntPtr hdc = GetWindowDC(Handle);
            if (hdc == IntPtr.Zero) return;
            try
            {
                using (Graphics g = Graphics.FromHdc(hdc))
                using (SolidBrush brush = new SolidBrush(BackColor))
                    g.FillRectangle(brush, 0, 0, Width, 3);
            }
            finally { ReleaseDC(Handle, hdc); }
        }

        // 保留缩放边框、最小化按钮和系统菜单样式。
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // With FormBorderStyle.None these styles bring back the native sizing frame,
                // minimize and system menu. That frame is what makes the resize codes returned
                // from WM_NCHITTEST and posted by BeginResize work, while WM_NCCALCSIZE keeps it
                // out of view.
                cp.Style |= WS_THICKFRAME | WS_MINIMIZEBOX | WS_SYSMENU;
                return cp;
            }
        }

        /// <summary>
        /// Branch order matters: the frame-related messages return early, the size-loop messages
        /// only update flags before falling through, and the remaining messages get special
        /// handling after the base procedure runs.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_NCCALCSIZE && m.WParam != IntPtr.Zero)
            {
                // 把非客户区整个吃掉：客户区等于整个窗口矩形。
                if (WindowState == FormWindowState.Maximized)
                {
                    // 无边框最大化时把客户区限制在工作区内。
                    Screen screen = Screen.FromHandle(Handle);
                    Rectangle work = screen.WorkingArea;
                    // When maximized, the proposed client rectangle is replaced by the monitor's
                    // working area, so the client fills exactly that area.
                    var p = (NCCALCSIZE_PARAMS)Marshal.PtrToStructure(m.LParam, typeof(NCCALCSIZE_PARAMS));
                    p.rgrc0.left = work.Left;
                    p.rgrc0.top = work.Top;
                    p.rgrc0.right = work.Right;
                    p.rgrc0.bottom = work.Bottom;
                    Marshal.StructureToPtr(p, m.LParam, false);
                }
                m.Result = IntPtr.Zero;
                return;
            }
            if (m.Msg == WM_NCUAHDRAWCAPTION || m.Msg == WM_NCUAHDRAWFRAME)
            {
                // 压住默认的非客户区标题和边框绘制。
                m.Result = IntPtr.Zero;
                return;
            }
            if (m.Msg == WM_NCACTIVATE)
            {
                // lParam=-1：激活状态变化时不让系统重画非客户区。
                m.LParam = new IntPtr(-1);
                base.WndProc(ref m);
                return;
            }
            if (m.Msg == WM_MOVING || m.Msg == WM_SIZING)
            {
                base.WndProc(ref m);
                return;
            }
            if (m.Msg == WM_ENTERSIZEMOVE)
            {
                liveSizing = true;
            }
            else if (m.Msg == WM_EXITSIZEMOVE)
            {
                liveSizing = false;
                // Changes during the loop were not saved, so the final Normal bounds are recorded
                // once here and the layout is forced.
                if (WindowState == FormWindowState.Normal) normalBounds = Bounds;
                RefreshShellLayout(true);
            }
            // The low four bits of the system command are masked off before comparing. Minimize is
            // applied by setting WindowState instead of passing the message to the base procedure.
            if (m.Msg == WM_SYSCOMMAND && (m.WParam.ToInt32() & 0xFFF0) == SC_MINIMIZE)
            {
                WindowState = FormWindowState.Minimized;
            }
            else if (m.Msg == WM_SYSCOMMAND && (m.WParam.ToInt32() & 0xFFF0) == SC_RESTORE)
            {
                // 从任务栏恢复后，把窗口放回记住的正常位置。
                suppressSave = true;
                Rectangle keep = normalBounds;
                base.WndProc(ref m);
                BeginInvoke(new Action(delegate
                {
                    if (WindowState == FormWindowState.Normal && keep.Width > 200) Bounds = keep;
                    suppressSave = false;
                }));
            }
            else if (m.Msg == WM_GETMINMAXINFO)
            {
                // The base procedure fills the structure first, then ApplyWorkArea overrides the
                // maximized position and size.
                base.WndProc(ref m);
                ApplyWorkArea(m.LParam);
            }
            else if (m.Msg == WM_NCPAINT)
            {
                // 去掉默认非客户区绘制。
                m.Result = IntPtr.Zero;
            }
            else if (m.Msg == WM_NCHITTEST)
            {
                base.WndProc(ref m);
                AdjustHitTest(ref m);
            }
            else
            {
                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// Maximized position is relative to the monitor origin while size is the working area.
        /// Example: with a 40 px taskbar on the left of a monitor at (0,0), the position becomes
        /// (40,0) and the width becomes monitor width - 40.
        /// </summary>
        private void ApplyWorkArea(IntPtr lParam)
        {
            MINMAXINFO info =
                (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));
            Screen screen = Screen.FromHandle(Handle);
            Rectangle work = screen.WorkingArea;
            Rectangle mon = screen.Bounds;

            info.ptMaxPosition.x = work.Left - mon.Left;
            info.ptMaxPosition.y = work.Top - mon.Top;
            info.ptMaxSize.x = work.Width;
            info.ptMaxSize.y = work.Height;

            Marshal.StructureToPtr(info, lParam, true);
        }

        // 客户区边缘一圈改报缩放命中码；标题栏按钮上保持 HTCLIENT。
        private void AdjustHitTest(ref Message m)
        {
            // Only plain client hits are remapped; hits the base procedure already classed some
            // other way are left alone.
            if (m.Result.ToInt32() != HTCLIENT) return;

            int lp = unchecked((int)m.LParam.ToInt64());
            // LOWORD/HIWORD 分别为屏幕 x/y
            int sx = (short)(lp & 0xFFFF);
            int sy = (short)((lp >> 16) & 0xFFFF);
            Point onForm = PointToClient(new Point(sx, sy));
            bool onCaption = onForm.Y >= caption.Top && onForm.Y < caption.Bottom;
            if (onCaption)
            {
                Point onBar = caption.PointToClient(new Point(sx, sy));
                // Caption children such as buttons keep HTCLIENT. The empty caption background
                // falls through to the edge test, so the top edge can still resize.
                if (caption.GetChildAtPoint(onBar) != null) return;
            }

            if (WindowState != FormWindowState.Maximized)
            {
                // The 8 px band is inclusive on both sides: with a 1100 px client, x ≤ 8 is the
                // left edge and x ≥ 1091 is the right. Corners are tested first, so they win over
                // the single edges.
                const int border = 8;
                bool atLeft = onForm.X <= border;
                bool atRight = onForm.X >= ClientSize.Width - border - 1;
                bool atTop = onForm.Y <= border;
                bool atBottom = onForm.Y >= ClientSize.Height - border - 1;

                if (atTop && atLeft) m.Result = (IntPtr)HTTOPLEFT;
                else if (atTop && atRight) m.Result = (IntPtr)HTTOPRIGHT;
                else if (atBottom && atLeft) m.Result = (IntPtr)HTBOTTOMLEFT;
                else if (atBottom && atRight) m.Result = (IntPtr)HTBOTTOMRIGHT;
                else if (atLeft) m.Result = (IntPtr)HTLEFT;
                else if (atRight) m.Result = (IntPtr)HTRIGHT;
                else if (atTop) m.Result = (IntPtr)HTTOP;
                else if (atBottom) m.Result = (IntPtr)HTBOTTOM;
            }
        }

        private void OnLoad(object sender, EventArgs e)
        {
            // The continuation runs on a pool thread, so BeginInvoke moves the attach back to the
            // UI thread. A faulted environment task shows the error and never attaches.
            webEnvTask.ContinueWith(task => BeginInvoke(new Action(delegate
            {
                if (task.IsFaulted)
                {
                    ShowError(task.Exception.GetBaseException().Message);
                    return;
                }
                web.CoreWebView2InitializationCompleted += OnWebReady;
                web.EnsureCoreWebView2Async(task.Result);
            })));
        }

        // WebView2 没装或环境不兼容时提示错误。
        private void OnWebReady(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            if (!e.IsSuccess)
            {
                string message = e.InitializationException == null
                    ? "无法打开页面。"
                    : e.InitializationException.Message;
                ShowError(message);
                return;
            }
            web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // 固定缩放比例。
            web.ZoomFactor = 1.0;
            // 只让宿主页声明自己是 BMS 宿主；普通浏览器打开同一 URL 不受影响。
            web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("try{document.documentElement.classList.add('bms-desk-host');}catch(e){}");
            web.CoreWebView2.NewWindowRequested += OnNewWindow;
            web.CoreWebView2.WebMessageReceived += OnDeskMessage;
            // 左键按下时收起宿主菜单。
            web.MouseDown += OnDeskWebPointerDown;
            page.MouseDown += OnDeskWebPointerDown;
            LayoutPage();
            SyncChromeZOrder();
            // Handlers are attached before Source is set, so the first document's messages and
            // popups are already routed.
            web.Source = new Uri(StartUrl);
        }

        /// <summary>
        /// Any left press in either view closes the link menu. The z-order is restored because the
        /// press can bring a native view above the caption.
        /// </summary>
        private void OnDeskWebPointerDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            if (linkMenu != null && linkMenu.Visible) linkMenu.Close();
            SyncChromeZOrder();
        }

        private void OnPageReady(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            // On failure pageReady stays false, so later ShowHostPage calls only lay out page and
            // store the URL.
            if (!e.IsSuccess || page.CoreWebView2 == null) return;
            pageReady = true;
            page.CoreWebView2.Settings.AreDevToolsEnabled = false;
            page.CoreWebView2.NewWindowRequested += OnPageNewWindow;
            page.CoreWebView2.NavigationStarting += OnPageNavStart;
            page.CoreWebView2.NavigationCompleted += OnPageNavDone;
            page.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("try{document.documentElement.classList.add('bms-desk-link');}catch(e){}");
            // Picks up a URL requested before initialisation completed.
            if (!string.IsNullOrEmpty(pendingPage)) page.CoreWebView2.Navigate(pendingPage);
            LayoutPage();
        }

        private void OnPageNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Popups from the business page never open a new window; the same view navigates to
            // the requested URL instead.
            e.Handled = true;
            if (page.CoreWebView2 != null && !string.IsNullOrEmpty(e.Uri)) page.CoreWebView2.Navigate(e.Uri);
        }

        private void OnDeskMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string text = "";
            // Messages that are not strings throw here and are dropped. Exact matches are tested
            // before prefixes that share their start, such as "popup:close" before "popup:" and
            // "linkmenu:close" before "linkmenu:".
            try { text = e.TryGetWebMessageAsString(); }
            catch (Exception) { return; }
            if (text == "popup:close")
            {
                popupOpen = false;
                if (page.Visible) ApplyPageCorner();
            }
            else if (text.StartsWith("popup:"))
            {
                ApplyPopupHole(text.Substring(6));
            }
            else if (text.StartsWith("rail:"))
            {
                // Format is "rail:width[,cssWidth]"; only width 60 or 96 is accepted. Example: 60
                // with cssWidth 1000 and web 1250 px gives a scale of 1.25, so the rail becomes 75
                // px. A scale outside 0.5 to 4 keeps the raw width. Split always returns at least
                // one element, so values[0] exists.
                string[] values = text.Substring(5).Split(',');
                int sidebar;
                if (!int.TryParse(values[0], out sidebar) || (sidebar != 60 && sidebar != RailWidth)) return;
                int cssWidth = 0;
                if (values.Length > 1) int.TryParse(values[1], out cssWidth);
                // 只接受两档侧栏宽度，并按页面宽度与控件宽度的比例换算。
                int nextRail = sidebar;
                if (cssWidth > 0 && web.Width > 0)
                {
                    double scale = web.Width / (double)cssWidth;
                    if (scale > 0.5 && scale < 4)
                        nextRail = ScaleAxis(sidebar, cssWidth, web.Width);
                }
                int nextRailWidth = nextRail < 1 ? sidebar : nextRail;
                if (nextRailWidth == railWidth) return;
                railWidth = nextRailWidth;
                if (page.Visible) LayoutPage();
            }
            else if (text == "close")
            {
                HideHostPage();
            }
            else if (text.StartsWith("linkbox:"))
            {
                int x, y, width, height;
                if (TryParseLinkBox(text.Substring(8), out x, out y, out width, out height)) MoveLinkFrame(x, y, width, height);
            }
            else if (text.StartsWith("link:"))
            {
                // Format is "link:x,y,w,h|url". The box part must be non-empty and valid and the
                // URL must be absolute http(s). Everything after the first '|' is the URL.
                string value = text.Substring("link:".Length);
                int split = value.IndexOf('|');
                int x, y, width, height;
                string url = split > 0 ? value.Substring(split + 1) : "";
                if (split > 0 && TryParseLinkBox(value.Substring(0, split), out x, out y, out width, out height) && IsWebUrl(url))
                    ShowLinkFrame(x, y, width, height, url);
            }
            else if (text == "linkmenu:close") { if (linkMenu != null) linkMenu.Close(); }
            else if (text.StartsWith("linkmov:")) ShowNativeLinkMenu(text.Substring("linkmov:".Length), true);
            else if (text.StartsWith("linkmenu:")) ShowNativeLinkMenu(text.Substring("linkmenu:".Length), false);
            else if (text.StartsWith("linkedit:"))
            {
                string body = text.Substring("linkedit:".Length);
                if (body == "close") HideLinkEditor(); else ShowLinkEditor(body);
            }
            else if (text.StartsWith("linkerr:"))
            {
                // Ignored until the editor has been built once.
                if (linkErrorLabel != null) linkErrorLabel.Text = text.Substring(8);
            }
            else if (text.Length > "open:".Length && text.StartsWith("open:"))
            {
                // 只接受绝对 http(s) 地址。
                string url = text.Substring("open:".Length);
                if (IsWebUrl(url)) ShowHostPage(url);
            }
            else if (text == "version")
            {
                PostDesk("version:" + AppVersion + ":win7");
            }
            else if (text == "flash")
            {
                SetTaskbarAlert(true);
            }
            else if (text == "flash:stop")
            {
                SetTaskbarAlert(false);
            }
            else if (text.Length > 7 && text.StartsWith("update:"))
            {
                // The remaining text is the installer URL; BeginUpdate validates it before any
                // download.
                BeginUpdate(text.Substring(7));
            }
        }

        /// <summary>
        /// Body is "x,y,w,h,viewW,viewH" in page CSS pixels. The rectangle is scaled to web pixels,
        /// moved into page coordinates and grown 18 px on every side. Example: a popup at (300,100)
        /// sized 200×150, with view and web both 1000×800, web at top 40 and page at (96,40), gives
        /// a hole at (186,82) sized 236×186.
        /// </summary>
        private void ApplyPopupHole(string body)
        {
            string[] p = (body ?? "").Split(',');
            if (p.Length != 6) return;
            int x, y; if (!int.TryParse(p[0], out x) || !int.TryParse(p[1], out y)) return;
            int w, h; if (!int.TryParse(p[2], out w) || !int.TryParse(p[3], out h)) return;
            int viewW, viewH; if (!int.TryParse(p[4], out viewW) || !int.TryParse(p[5], out viewH)) return;
            if (!page.Visible) return;
            int physicalX = ScaleAxis(x, viewW, Math.Max(1, web.Width));
            int physicalY = ScaleAxis(y, viewH, Math.Max(1, web.Height));
            int physicalW = Math.Max(1, ScaleAxis(w, viewW, Math.Max(1, web.Width)));
            int physicalH = Math.Max(1, ScaleAxis(h, viewH, Math.Max(1, web.Height)));
            // 镂空区四周各外扩 18px。
            popupHole = new Rectangle(
                physicalX - (page.Left - web.Left) - 18,
                physicalY - (page.Top - web.Top) - 18,
                physicalW + 36, physicalH + 36);
            popupOpen = true;
            if (page.Visible) ApplyPageCorner();
        }

        private void SetTaskbarAlert(bool on)
        {
            taskbarAlert = on;
            // Flash the taskbar button only while the window is not in the foreground.
            if (!on || GetForegroundWindow() == Handle) FlashTaskbar(false);
            else FlashTaskbar(true);
        }

        /// <summary>
        /// Starting flashes the taskbar button three times; stopping uses FLASHW_STOP with a count
        /// of 0. Nothing happens before the handle exists.
        /// </summary>
        private void FlashTaskbar(bool start)
        {
            if (!IsHandleCreated) return;
            FlashInfo info = new FlashInfo();
            info.cbSize = (uint)Marshal.SizeOf(typeof(FlashInfo));
            info.hwnd = Handle;
            info.dwFlags = start ? FLASHW_TRAY : FLASHW_STOP;
            info.uCount = start ? 3u : 0u;
            info.dwTimeout = 0;
            FlashWindowEx(ref info);
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Activating the window always stops any taskbar flash.
            FlashTaskbar(false);
        }

        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
        }

        private void PostDesk(string message)
        {
            // Messages are dropped silently until web has initialised.
            if (web.CoreWebView2 == null) return;
            web.CoreWebView2.PostWebMessageAsString(message);
        }

        /// <summary>
        /// All outputs are zeroed first, so they are defined even on failure. x and y may be
        /// negative, but a negative width or height fails.
        /// </summary>
        private static bool TryParseLinkBox(string text, out int x, out int y, out int width, out int height)
        {
            string[] parts = (text ?? "").Split(',');
            width = height = y = x = 0;
            if (parts.Length != 4) return false;
            return int.TryParse(parts[0], out x) && int.TryParse(parts[1], out y) &&
                   int.TryParse(parts[2], out width) && int.TryParse(parts[3], out height) &&
                   width >= 0 && height >= 0;
        }

        private static bool IsWebUrl(string url)
        {
            Uri uri; if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
            return uri.Scheme == "https" || uri.Scheme == "http";
        }

        /// <summary>
        /// Three checks must all pass: https (or http to a loopback host), a host from the fixed
        /// list, and a path ending in one of the two installer names. Backslashes are turned into
        /// slashes before the suffix test, which ignores case.
        /// </summary>
        private bool IsSetupUrl(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
            // 安装包只经 HTTPS 下载；明文 HTTP 只放行本机地址。
            if (uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback)) return false;
            string host = (uri.Host ?? "").ToLowerInvariant();
            if (host != "desk.example" && host != "www.desk.example" && host != "192.168.0.252"
                && host != "127.0.0.1" && host != "localhost") return false;
            string path = (uri.AbsolutePath ?? "").Replace('\\', '/');
            // 宿主只放行这两个已知的安装包文件名。
            return path.EndsWith("/download/bms-collab/BMS-Collab-Setup-x64.exe", StringComparison.OrdinalIgnoreCase) ||
                   path.EndsWith("/download/bms-collab/BMS-Collab-Setup-Win7-x64.exe", StringComparison.OrdinalIgnoreCase);
        }

        private void EnableDownloadSecurity()
        {
            // Windows 7 does not enable TLS 1.2 by default for .NET. Without this,
            // downloading the HTTPS installer fails at the TLS negotiation step.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch (NotSupportedException)
            {
                // If the runtime rejects the newest protocol value, the set is retried without it;
                // if that also fails, the existing setting is kept.
                try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; }
                catch (NotSupportedException) { }
            }
        }

        /// <summary>
        /// Either installer is saved under the same fixed file name in the per-user updates folder.
        /// Any old file is deleted first, and a failed delete is ignored. The download uses the
        /// system proxy with the current user's credentials. Progress and the result are marshalled
        /// to the UI thread and reported to the workspace as "progress:" messages.
        /// </summary>
        private void BeginUpdate(string url)
        {
            if (!IsSetupUrl(url)) { PostDesk("progress:error:安装包地址无效"); return; }
            EnableDownloadSecurity();
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BMS协作", "updates");
            Directory.CreateDirectory(folder);
            string dest = Path.Combine(folder, "BMS-Collab-Setup-x64.exe");
            try { if (File.Exists(dest)) File.Delete(dest); } catch (Exception) { }
            WebClient client = new WebClient();
            client.Proxy = WebRequest.GetSystemWebProxy();
            if (client.Proxy != null) client.Proxy.Credentials = CredentialCache.DefaultCredentials;
            client.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs args)
            {
                if (IsDisposed) return;
                int pct = args.ProgressPercentage;
                BeginInvoke(new Action(delegate { PostDesk("progress:" + pct); }));
            };
            client.DownloadFileCompleted += delegate(object sender, AsyncCompletedEventArgs args)
            {
                // The client is disposed before the disposed-form check, so it is released even
                // when the window has already closed.
                client.Dispose();
                if (IsDisposed) return;
                BeginInvoke(new Action(delegate
                {
                    if (args.Error != null || args.Cancelled) { PostDesk("progress:error:下载失败"); return; }
                    PostDesk("progress:100");
                    // 启动安装包后关闭当前窗口，避免文件和 WebView2 数据仍被占用。
                    try
                    {
                        ProcessStartInfo info = new ProcessStartInfo();
                        info.FileName = dest;
                        info.Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS";
                        info.UseShellExecute = true;
                        // The installer is started silently, and the window closes only after a
                        // successful start; if the start fails, an error is posted and the window
                        // stays open.
                        Process.Start(info);
                    }
                    catch (Exception) { PostDesk("progress:error:无法启动安装程序"); return; }
                    Close();
                }));
            };
            try { client.DownloadFileAsync(new Uri(url), dest); }
            catch (Exception) { client.Dispose(); PostDesk("progress:error:下载失败"); }
        }

        private void OnNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
            string url = e.Uri ?? "";
            if (url.Length < 8) return;
            string head = url.Substring(0, 8).ToLowerInvariant();
            if (head != "https://" && url.Substring(0, 7).ToLowerInvariant() != "http://") return;
            try
            {
                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = url;
                info.UseShellExecute = true;
                Process.Start(info);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Used for both environment-creation and view-initialisation failures; the underlying
        /// message is appended below the fixed prompt.
        /// </summary>
        private void ShowError(string message)
        {
            MessageBox.Show(this,
                "无法启动 BMS 协作。请确认已安装 Microsoft Edge WebView2 运行库。\n\n" + message,
                "BMS 协作", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
