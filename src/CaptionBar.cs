using System;
using System.Drawing;
using System.Windows.Forms;

namespace BMSCollab
{
    // 自绘标题栏：左边是窗口标题，右边是刷新、最小化、最大化/还原、关闭四个按钮。
    internal sealed class CaptionBar : Control
    {
        private const int ButtonWidth = 46;
        private readonly Button refreshButton;
        private readonly Button minimizeButton;
        private readonly Button maximizeButton;
        private readonly Button closeButton;

        public event EventHandler MinimizeClicked;
        public event EventHandler MaximizeClicked;
        public event EventHandler CloseClicked;
        public event EventHandler RefreshClicked;

        public CaptionBar()
        {
            DoubleBuffered = true;
            refreshButton = AddButton("↻", delegate { Raise(RefreshClicked); });
            minimizeButton = AddButton("—", delegate { Raise(MinimizeClicked); });
            maximizeButton = AddButton("□", delegate { Raise(MaximizeClicked); });
            closeButton = AddButton("✕", delegate { Raise(CloseClicked); });
            closeButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(0xE8, 0x11, 0x23);
            Dock = DockStyle.Top;
            Height = 40;
        }

        // 最大化时按钮换成还原样式。
        public void SetMaximized(bool maximized)
        {
            maximizeButton.Text = maximized ? "❐" : "□";
        }

        private Button AddButton(string glyph, EventHandler click)
        {
            Button button = new Button();
            button.Text = glyph;
            button.TabStop = false;
            // 后加的先停靠：关闭在最右，依次是最大化、最小化、刷新。
            button.Dock = DockStyle.Right;
            button.Width = ButtonWidth;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(0x1D, 0x4E, 0xD8);
            button.ForeColor = Color.White;
            button.Click += click;
            Controls.Add(button);
            return button;
        }

        private void Raise(EventHandler handler)
        {
            if (handler != null) handler(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Form form = FindForm();
            Rectangle area = new Rectangle(12, 0, Math.Max(0, Width - ButtonWidth * 4 - 12), Height);
            TextRenderer.DrawText(e.Graphics, form == null ? "" : form.Text, Font, area, Color.White,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        // 按住空白处拖动窗口，双击切换最大化。
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            MainForm form = FindForm() as MainForm;
            if (e.Button != MouseButtons.Left || form == null) return;
            if (e.Clicks > 1) form.ToggleMaximizeFromCaption();
            else form.BeginCaptionDrag();
        }
    }
}
