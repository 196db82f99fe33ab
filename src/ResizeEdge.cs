using System;
using System.Drawing;
using System.Windows.Forms;

namespace BMSCollab
{
    // 窗口边缘的缩放命中带：无边框、不进任务栏、不抢激活；左键按下时按命中码发起原生缩放。
    internal sealed class ResizeEdge : Form
    {
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private readonly MainForm host;
        private readonly int hit;

        public ResizeEdge(MainForm host, int hit, Cursor cursor)
        {
            this.host = host;
            this.hit = hit;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            MinimumSize = Size.Empty;
            BackColor = host.BackColor;
            Cursor = cursor;
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE;
                return cp;
            }
        }

        // 按屏幕坐标摆放并显示。
        public void Place(int x, int y, int width, int height)
        {
            Bounds = new Rectangle(x, y, width, height);
            if (!Visible) Show();
        }

        public void Conceal()
        {
            if (Visible) Hide();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left) host.BeginResize(hit);
        }
    }
}
