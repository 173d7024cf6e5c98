/*
 * xUnit tests that drive the window through a subclass that feeds it synthetic left-button mouse
 * events, then check server loading, row selection, the title text, the background's eased pointer
 * targets and rendering down to a zero-size client area.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace Marathon.Tests
{
    public class MarathonTests
    {
        // The window as Main builds it, with its protected handlers reachable as the message loop calls them.
        private class TestForm : MainForm
        {
            public TestForm() : base(new string[0]) { }
            public void Mouse(int x, int y, bool click)
            {
                var e = new MouseEventArgs(MouseButtons.Left, 1, x, y, 0);
                if (click) OnMouseClick(e); else OnMouseMove(e);
            }
        }

        [Fact]
        public void BackgroundRendersGreysAndEasesTowardTarget()
        {
            // Both asserted positions sit 0.03 from 0.5, each toward its target, after one
            // Render(3f) call.
            var bg = new PixelBackground(101, 40) { TargetX = 1f, TargetY = 0f };
            bg.Render(3f);
            Assert.Equal(0.53f, bg.MouseX, 4);
            Assert.Equal(0.47f, bg.MouseY, 4);
            for (int y = 0; y < bg.Rows; y++)
                for (int x = 0; x < bg.Cols; x++)
                {
                    var c = bg.Bitmap.GetPixel(x, y);
                    // Every cell must be a pure grey (R equals G equals B) between 8 and 72
                    // inclusive.
                    Assert.True(c.R == c.G && c.G == c.B && c.R >= 8 && c.R <= 72, c.ToString());
                }
            // A zero width and a negative height are still expected to give a 1x1 bitmap.
            var empty = new PixelBackground(0, -5);
            empty.Render(0f);
            Assert.Equal(new Size(1, 1), empty.Bitmap.Size);
        }

        [Fact]
        public void ServersLoadEachWithAHotSpot()
        {
            using (var form = new TestForm())
            {
                Assert.Equal(3, form.Servers.Length);
                Assert.Equal(form.Servers.Length, form.HotSpots.Count);
                Assert.All(form.Servers, s => Assert.True(s.Name != "" && s.MaxPlayers > 0));
            }
        }

        [Fact]
        public void ClickSelectsTheRowUnderThePointerOnly()
        {
            using (var form = new TestForm())
            {
                // This point is expected to hit no hot spot, so nothing becomes selected.
                form.Mouse(600, 380, true);
                Assert.Null(form.Selected);
                var row = form.HotSpots[1].Rect;
                // Aims 5 pixels inside the bottom-right corner of the second row's hot spot.
                form.Mouse((int)row.Right - 5, (int)row.Bottom - 5, true);
                Assert.Same(form.Servers[1], form.Selected);
                // The title is expected to show the name followed by the address in parentheses.
                Assert.Contains(form.Servers[1].Name + " (" + form.Servers[1].Address + ")", form.Text);
                // The selected row is drawn highlighted over the background, whose greys stay at or below 72.
                using (var image = new Bitmap(form.ClientSize.Width, form.ClientSize.Height))
                {
                    form.Animate();
                    form.DrawToBitmap(image, form.ClientRectangle);
                    Assert.True(image.GetPixel((int)row.Right - 5, (int)row.Bottom - 5).R > 72);
                }
            }
        }

        [Fact]
        public void MouseMoveSetsBackgroundTargets()
        {
            using (var form = new TestForm())
            {
                // Half the width and a quarter of the height should give targets 0.5 and 0.25.
                form.Mouse(form.ClientSize.Width / 2, form.ClientSize.Height / 4, false);
                Assert.Equal(0.5f, form.Background.TargetX, 3);
                Assert.Equal(0.25f, form.Background.TargetY, 3);
            }
        }

        [Fact]
        public void ResizeToZeroStillRenders()
        {
            using (var form = new TestForm())
            {
                // Removing the border lets the client size actually reach zero.
                form.FormBorderStyle = FormBorderStyle.None;
                form.ClientSize = Size.Empty;
                form.Animate();
                // As with the empty PixelBackground, the grid should collapse to a single cell.
                Assert.Equal(1, form.Background.Cols * form.Background.Rows);
            }
        }
    }
}
