/*
 * Tests KListControl: a list is built, points at given coordinates are passed to Ui's Tap and
 * Drag, and the SelectedItemChanged and SelectedItemClicked events are recorded as strings. Rows
 * here are 40 px high, so a y coordinate, plus the scroll that the expected events imply, picks
 * the row. Other tests check the Float and Vertical layouts' row bounds, pixels rendered by
 * CheckedKListItem and TxtKListItem, and ItemToTop.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using BelteNo;
using Xunit;

namespace FEWidgets.Tests
{
    public class KListTests
    {
        /// <summary>
        /// A 240 px wide list of the given height; each text is passed as both arguments of
        /// AddItem.
        /// </summary>
        static KListControl List(int height, params string[] texts)
        {
            KListControl list = new KListControl();
            list.Size = new Size(240, height);
            foreach (string t in texts)
                list.AddItem(t, t);
            return list;
        }

        static List<string> Events(KListControl list)
        {
            List<string> events = new List<string>();
            // The handlers read SelectedItem when the event fires, so each entry names the row
            // selected at that moment.
            list.SelectedItemChanged += delegate { events.Add("changed " + list.SelectedItem.Text); };
            list.SelectedItemClicked += delegate { events.Add("clicked " + list.SelectedItem.Text); };
            return events;
        }

        [Fact]
        public void TapSelectsTheRowUnderItAfterADragAndAPressThatStopsTheGlideSelectsNothing()
        {
            using (KListControl list = List(100, "0", "1", "2", "3", "4", "5", "6", "7", "8", "9"))
            {
                List<string> events = Events(list);
                // y 50 lies in row 1 (40 to 80); the drag that follows and the next point at y 50
                // add no events.
                Ui.Tap(list, 10, 50);
                Ui.Drag(list, 10, 90, 85, 60, 30, 10);
                Ui.Tap(list, 10, 50);
                Assert.Equal(new[] { "changed 1", "clicked 1" }, events);

                // The expected events imply the list came to rest 80 px down, so y 50 now lies in
                // row 3 (120 to 160); the second point only adds "clicked".
                Ui.Tap(list, 10, 50);
                Ui.Tap(list, 10, 50);
                Assert.Equal(new[] { "changed 1", "clicked 1", "changed 3", "clicked 3", "clicked 3" }, events);

                // Dragged past either end, the list stops with its last or first row at the edge.
                Ui.Drag(list, 10, 90, -2000);
                // Ten rows make 400 px; with the last row at the bottom edge of a 100 px view, y
                // 95 lies in row 9. It is given twice so that the second point selects even if the
                // first only stops a glide.
                Ui.Tap(list, 10, 95);
                Ui.Tap(list, 10, 95);
                Assert.Equal("9", list.SelectedItem.Text);
                Ui.Drag(list, 10, 10, 2000);
                Ui.Tap(list, 10, 5);
                Ui.Tap(list, 10, 5);
                Assert.Equal("0", list.SelectedItem.Text);
            }
        }

        [Fact]
        public void FloatRowsGrowToTheirWrappedTextAndKeepItemHeightAtLeast()
        {
            using (KListControl list = new KListControl())
            {
                list.Size = new Size(240, 300);
                list.Layout = KListControl.KListLayout.Float;
                list.AddItem("Clock", "-");
                // An option row with all its other arguments null, passed as AddItem's third
                // argument.
                CheckedKListItem option = new CheckedKListItem(list, null, null, null, null);
                list.AddItem("Show the seconds hand and the date under the clock face of this widget, in small type", "key", option);
                list.AddItem("Weather", "-");

                Ui.Tap(list, 10, 20);
                // A one-line row keeps the 40 px item height.
                Assert.Equal(new Rectangle(0, 0, 240, 40), list.SelectedItem.Bounds);
                Assert.True(option.Bounds.Top == 40 && option.Bounds.Height > 40, option.Bounds.ToString());
                // The wrapped row is the second row.
                Assert.Equal(1, option.YIndex);
                Ui.Tap(list, 10, option.Bounds.Bottom + 1);
                Assert.Equal("Weather", list.SelectedItem.Text);
                // The next row starts where the tall row ends.
                Assert.Equal(new Rectangle(0, option.Bounds.Bottom, 240, 40), list.SelectedItem.Bounds);

                // The tall row is hit over its whole height.
                Ui.Tap(list, 10, option.Bounds.Bottom - 2);
                Assert.Same(option, list.SelectedItem);

                list.Layout = KListControl.KListLayout.Vertical;
                // Back in Vertical layout, every row is 40 px again, so the option sits at 40 to
                // 80.
                Assert.Equal(new Rectangle(0, 40, 240, 40), option.Bounds);
            }
        }

        /// <summary>
        /// A 100 by 40 bitmap of one colour, used as a row background.
        /// </summary>
        static Bitmap Solid(Color c)
        {
            Bitmap b = new Bitmap(100, 40);
            using (Graphics g = Graphics.FromImage(b))
                g.Clear(c);
            return b;
        }

        /// <summary>The row drawn at bounds that start 60 px in; the pixel at x, y.</summary>
        static Color Drawn(KListControl.IKListItem row, int x, int y)
        {
            // The canvas is 300 px wide so that the 240 px row drawn from x 60 fits.
            using (Bitmap canvas = new Bitmap(300, 40))
            {
                using (Graphics g = Graphics.FromImage(canvas))
                    row.Render(g, new Rectangle(60, 0, 240, 40));
                return canvas.GetPixel(x, y);
            }
        }

        [Fact]
        public void RowsDrawTheirBackgroundThenTheSharedSwitchOrOutlineAfterAnotherRowIsDisposed()
        {
            using (KListControl list = new KListControl())
            using (Bitmap back = Solid(Color.Red), backSel = Solid(Color.Blue))
            using (TextBox box = new TextBox())
            using (Bitmap on = new Bitmap(ResourceExtractor.ExtractResource("on-switch.jpg", typeof(CheckedKListItem).Assembly)))
            {
                // A row of each kind is made and disposed first, so the rows drawn later must
                // still have their shared images and outline.
                new CheckedKListItem(list, "Date", null, back, backSel).Dispose();
                new TxtKListItem(list, "City", null, box).Dispose();
                CheckedKListItem row = new CheckedKListItem(list, "Seconds", null, back, backSel);
                row.Checked = true;
                // The switch sits 5 px in from the row's right edge (300), over the background.
                Assert.Equal(on.GetPixel(20, 10).ToArgb(), Drawn(row, 275, 20).ToArgb());
                // (70, 2) lies inside the row, clear of the switch: red while unselected, blue
                // once selected.
                Assert.Equal(Color.Red.ToArgb(), Drawn(row, 70, 2).ToArgb());
                row.Selected = true;
                Assert.Equal(Color.Blue.ToArgb(), Drawn(row, 70, 2).ToArgb());

                TxtKListItem edit = new TxtKListItem(list, "Refresh", null, box);
                edit.Selected = true;
                // A selected text row draws black at its own top-left corner.
                Assert.Equal(Color.Black.ToArgb(), Drawn(edit, 60, 0).ToArgb());
            }
        }

        [Fact]
        public void ItemToTopScrollsTheSelectedRowToTheTopEvenOfAShortList()
        {
            using (KListControl list = List(200, "0", "1", "2"))
            {
                List<string> events = Events(list);
                // y 90 lies in row 2 (80 to 120); after ItemToTop, y 5 hits row 2 again, so only
                // "clicked" is added.
                Ui.Tap(list, 10, 90);
                list.ItemToTop();
                Ui.Tap(list, 10, 5);
                Assert.Equal(new[] { "changed 2", "clicked 2", "clicked 2" }, events);

                // Dragged down, it comes back to its first row.
                Ui.Drag(list, 10, 10, 190);
                // Given twice, as after the drag past the end in the first test.
                Ui.Tap(list, 10, 5);
                Ui.Tap(list, 10, 5);
                Assert.Equal("0", list.SelectedItem.Text);
            }
        }
    }
}
