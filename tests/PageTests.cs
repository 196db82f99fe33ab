using System;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace BMSCollab.Tests
{
    // 任务 5–9、15：业务页、关闭、侧栏宽度、弹出层镂空、网页框、新窗口。
    public class PageTests
    {
        private static readonly string PageUrl = Site.Root + "page";

        private static Desk OpenPage()
        {
            Desk desk = new Desk();
            desk.Post("open:" + PageUrl);
            desk.WaitSaid(" post page:ready");
            return desk;
        }

        [Fact]
        public void OpenShowsPageRightOfRailWithRoundedCorner()
        {
            using (Desk desk = OpenPage())
            {
                Size client = desk.On(() => desk.Form.ClientSize);
                Assert.Equal(new Rectangle(96, 40, client.Width - 96, client.Height - 40), desk.On(() => desk.Page.Bounds));
                Assert.True(desk.On(() => desk.Page.Visible && desk.Field<Panel>("pageCorner").Visible));
                Assert.True(desk.On(() => desk.Form.Controls.GetChildIndex(desk.Page) < desk.Form.Controls.GetChildIndex(desk.Web)));
                Assert.False(desk.On(() => desk.Page.Region.IsVisible(1, 1)));
                Assert.True(desk.On(() => desk.Page.Region.IsVisible(20, 20)));
            }
        }

        [Fact]
        public void OpenRefusesNonWebUrlsAndReportsFailedPage()
        {
            using (Desk desk = new Desk())
            {
                desk.Post("open:ftp://127.0.0.1/page");
                desk.Post("open:page");
                desk.Post("open:http://127.0.0.1:1/page");
                desk.WaitSaid(" post page:fail");
                Assert.Equal(0, desk.Count(" navigate ftp://127.0.0.1/page") + desk.Count(" navigate page"));
            }
        }

        [Fact]
        public void CloseHidesAndDetachesPage()
        {
            using (Desk desk = OpenPage())
            {
                desk.Post("close");
                desk.Wait(() => !desk.Page.Visible && !desk.Form.Controls.Contains(desk.Page));
            }
        }

        [Fact]
        public void RailWidthMovesPageEdgeAndIgnoresOtherWidths()
        {
            using (Desk desk = OpenPage())
            {
                desk.Post("rail:60");
                desk.Wait(() => desk.Page.Left == 60);
                int web = desk.On(() => desk.Web.Width);
                desk.Post("rail:96," + web / 2);
                desk.Wait(() => desk.Page.Left == 192);
                desk.Post("rail:70");
                desk.Post("rail:wide");
                desk.Post("rail:60");
                desk.Wait(() => desk.Page.Left == 60);
            }
        }

        [Fact]
        public void PopupCutsWiderHoleInPageAndCloseRemovesIt()
        {
            using (Desk desk = OpenPage())
            {
                Size web = desk.On(() => desk.Web.Size);
                desk.Post("popup:1,2,3");
                desk.Post("popup:300,200,100,50," + web.Width + "," + web.Height);
                // 弹出层在 web 的 (300,200)，page 从 web 的 (96,0) 起；四周各外扩 18px。
                desk.Wait(() => !desk.Page.Region.IsVisible(204 - 17, 200 - 17));
                Assert.True(desk.On(() => desk.Page.Region.IsVisible(204 - 19, 200 - 19)));
                desk.Post("popup:close");
                desk.Wait(() => desk.Page.Region.IsVisible(204, 200));
            }
        }

        [Fact]
        public void LinkFramePlacesPageInsideDeskAndMovesIt()
        {
            using (Desk desk = new Desk())
            {
                desk.Post("link:10,20,300,200|ftp://127.0.0.1/page");
                desk.Post("link:10,20,300,200|" + PageUrl);
                desk.WaitSaid("navigated " + PageUrl + " ok");
                Assert.Equal(new Rectangle(10, 60, 300, 200), desk.On(() => desk.Page.Bounds));
                Assert.False(desk.On(() => desk.Field<Panel>("pageCorner").Visible));
                desk.Post("linkbox:30,40,-5,220");
                desk.Post("linkbox:30,40,320");
                desk.Post("linkbox:30,40,320,220");
                desk.Wait(() => desk.Page.Bounds == new Rectangle(30, 80, 320, 220));
                Assert.Equal(0, desk.Count(" navigate ftp://127.0.0.1/page"));
            }
        }

        [Fact]
        public void PageWindowOpenNavigatesPage()
        {
            using (Desk desk = OpenPage())
            {
                desk.Do(delegate { desk.Page.CoreWebView2.OpenFromPage(Site.Root + "popup"); });
                desk.WaitSaid(" navigated " + Site.Root + "popup ok");
            }
        }
    }
}
