using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BMSCollab
{
    // 圆角按钮：Filled 时蓝底白字，否则白底描边深色字。
    internal sealed class RoundButton : Button
    {
        private bool filled;

        public RoundButton()
        {
            DoubleBuffered = true;
        }

        public bool Filled
        {
            get { return filled; }
            set { filled = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent == null ? Color.White : Parent.BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color back = filled ? Color.FromArgb(0x25, 0x63, 0xEB) : Color.White;
            Color ink = filled ? Color.White : Color.FromArgb(0x1F, 0x29, 0x37);
            using (GraphicsPath path = RoundField.RoundPath(new Rectangle(0, 0, Width - 1, Height - 1), 8))
            using (SolidBrush brush = new SolidBrush(back))
            using (Pen border = new Pen(filled ? back : Color.FromArgb(0xE5, 0xE7, 0xEB)))
            {
                g.FillPath(brush, path);
                g.DrawPath(border, path);
            }
            TextRenderer.DrawText(g, Text, Font, ClientRectangle, ink,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
