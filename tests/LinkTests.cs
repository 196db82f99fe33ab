using System;
using System.Windows.Forms;
using Xunit;

namespace BMSCollab.Tests
{
    // 任务 10、11、16：链接菜单、链接编辑框、按下指针收起菜单。
    public class LinkTests
    {
        private const char Unit = '\u001F';

        [Fact]
        public void LinkMenuPostsChosenActionAndClosed()
        {
            using (Desk desk = new Desk())
            {
                desk.Post("linkmov:100,100,12,1084,680,7");
                desk.Post("linkmenu:100,100,1084,680,7");
                desk.Wait(() => desk.Field<ContextMenuStrip>("linkMenu").Visible);
                ContextMenuStrip menu = desk.Field<ContextMenuStrip>("linkMenu");
                desk.Do(delegate { menu.Items[0].PerformClick(); });
                desk.WaitSaid(" post linkact:edit:7");
                desk.Post("linkmenu:100,100,12,1084,680,8");
                desk.Wait(() => menu.Visible);
                desk.Do(delegate { menu.Items[1].PerformClick(); });
                desk.WaitSaid(" post linkact:delete:8");
                desk.Post("linkmenu:close");
                desk.Wait(() => !menu.Visible && desk.Count(" post linkmenu:closed") > 0);
            }
        }

        [Fact]
        public void LinkMenuOpensOnlyFromLinkmenuAndClosesOnLeftPress()
        {
            using (Desk desk = new Desk())
            {
                desk.Post("linkmov:100,100,12,1084,680,7");
                desk.Post("linkmenu:100,100,1084,680,");
                desk.Post("version");
                desk.WaitSaid(" post version:1.0.13:win7");
                Assert.False(desk.On(() => desk.Field<ContextMenuStrip>("linkMenu") != null && desk.Field<ContextMenuStrip>("linkMenu").Visible));
                desk.Post("linkmenu:100,100,1084,680,7");
                desk.Wait(() => desk.Field<ContextMenuStrip>("linkMenu").Visible);
                desk.Do(delegate { Desk.Invoke(desk.Web, "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0)); });
                Assert.True(desk.On(() => desk.Field<ContextMenuStrip>("linkMenu").Visible));
                desk.Do(delegate { Desk.Invoke(desk.Web, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)); });
                desk.Wait(() => !desk.Field<ContextMenuStrip>("linkMenu").Visible && desk.Count(" post linkmenu:closed") > 0);
            }
        }

        [Fact]
        public void LinkEditorEditsSavesShowsErrorAndCancels()
        {
            using (Desk desk = new Desk())
            {
                desk.Post("linkedit:100,100,1084,680" + Unit + "7" + Unit + "Docs" + Unit + "https://a.example/" + Unit + "edit");
                desk.Wait(() => desk.Field<Form>("linkEditor") != null && desk.Field<Form>("linkEditor").Visible);
                Form editor = desk.Field<Form>("linkEditor");
                Assert.Equal("修改链接", desk.On(() => desk.Field<Label>("linkTitleLabel").Text));
                Assert.Equal("Docs", desk.On(() => desk.Field<TextBox>("linkNameBox").Text));
                desk.Do(delegate { desk.Field<TextBox>("linkUrlBox").Text = "https://b.example/"; });
                desk.Do(delegate { ((Button)editor.AcceptButton).PerformClick(); });
                desk.WaitSaid(" post linkdraft:7" + Unit + "Docs" + Unit + "https://b.example/");
                desk.Post("linkerr:链接无效");
                desk.Wait(() => desk.Field<Label>("linkErrorLabel").Text == "链接无效");
                desk.Do(delegate { ((Button)editor.CancelButton).PerformClick(); });
                desk.Wait(() => !editor.Visible);

                desk.Post("linkedit:100,400," + desk.On(() => desk.Web.Width) + "," + desk.On(() => desk.Web.Height) + Unit + Unit + Unit + Unit + "add");
                desk.Wait(() => editor.Visible && desk.Field<Label>("linkTitleLabel").Text == "添加链接"
                    && editor.Top == desk.Web.PointToScreen(new System.Drawing.Point(0, 400)).Y - editor.Height - 8);
                desk.Post("linkedit:close");
                desk.Wait(() => !editor.Visible);
            }
        }
    }
}
