using System;
using System.Windows.Forms;

namespace BMSCollab
{
    // 圆角外缘的从属窗口：无边框、不进任务栏。圆角现在只裁在业务面板上，MainForm 只会把它收起。
    internal sealed class SmoothEdge : Form
    {
        public SmoothEdge(Form host, int radius)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = host.BackColor;
        }
    }
}
