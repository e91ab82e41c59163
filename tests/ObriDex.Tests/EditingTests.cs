/*
 * Drives editing on the preview canvas through Ui helpers: selecting, dragging and resizing a
 * layer with simulated mouse events, reordering and aligning through the preview's context menu,
 * replacing, deleting and clearing layers, and changing the frame background. Each test gets a
 * fresh Form1 on the UI thread and places layers by answering the add dialogs. It then checks the
 * layer objects, the form's private fields and pixels of the preview image. Mouse positions are
 * given in canvas units and scaled by previewScale, so the checks hold at any preview zoom.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ObriDex.Tests;

public class EditingTests
{
    [Fact]
    public void ClickSelectsDragMovesAndCornerHandleResizesProportionately()
    {
        string png = Ui.Png(Color.Red, 40, 20);
        Ui.WithForm(form =>
        {
            form.AddImage(png, 20, 10, 40, 20);
            var layer = (Form1.LayerData)form.CurrentFrame().Layers()[0];
            var preview = form.Get<PictureBox>("preview");
            double s = form.Get<double>("previewScale");

            // (200, 40) lies outside the only layer, which covers x 20 to 60 and y 10 to 30, so
            // the click leaves nothing selected (-1).
            preview.Mouse("Down", s, 200, 40);
            preview.Mouse("Up", s, 200, 40);
            Assert.Equal(-1, form.Get<int>("selectedLayer"));

            // (30, 15) falls inside the layer, so pressing alone selects layer 0 before any
            // movement.
            preview.Mouse("Down", s, 30, 15);
            Assert.Equal(0, form.Get<int>("selectedLayer"));
            // Dragging by (30, 5) moves the layer from (20, 10) to (50, 15); the checks below
            // compare after rounding to whole numbers.
            preview.Mouse("Move", s, 60, 20);
            preview.Mouse("Up", s, 60, 20);
            Assert.Equal(50, layer.X, 0);
            Assert.Equal(15, layer.Y, 0);
            Assert.Equal(Color.Red.ToArgb(), form.PreviewPixel(80, 25).ToArgb());
            // The old spot (30, 20) is no longer covered, so it must show the frame's background
            // bitmap again rather than anything left over from the layer.
            Assert.Equal(form.CurrentFrame().Get<Bitmap>("BaseImage").GetPixel(30, 20).ToArgb(), form.PreviewPixel(30, 20).ToArgb());

            // (90, 35) is the bottom-right corner of the moved layer (50 + 40, 15 + 20), so this
            // press grabs the corner handle instead of starting another move.
            preview.Mouse("Down", s, 90, 35);
            preview.Mouse("Move", s, 130, 40);
            preview.Mouse("Up", s, 130, 40);
            // The drag of (40, 5) widens 40 to 80, and keeping the 2:1 aspect makes the height 40
            // rather than 25, while the top-left corner stays at (50, 15).
            Assert.Equal((50f, 15f, 80, 40), (layer.X, layer.Y, layer.Width, layer.Height));
        });
    }

    [Fact]
    public void LayerMenuReordersLayersWithTheirAnimationsAndAligns()
    {
        string png = Ui.Png(Color.Red, 40, 20);
        Ui.WithForm(form =>
        {
            form.AddImage(png, 20, 10, 40, 20);
            form.AddImage(png, 100, 10, 40, 20);
            var preview = form.Get<PictureBox>("preview");
            preview.Mouse("Down", form.Get<double>("previewScale"), 30, 15);
            form.Animate("Fade In", 3);
            var layers = form.CurrentFrame().Layers();
            var moved = layers[0];
            var animation = form.Animations()[0];
            Point location = form.Location;

            // Each menu command is checked against the expected index of the moved layer among the
            // two layers, and the Fade In animation's LayerIndex and the selection must follow it.
            foreach (var (item, index) in new[] { ("Bring to Front", 1), ("Send to Back", 0), ("Bring Forward", 1), ("Send Backward", 0) })
            {
                preview.ContextMenuStrip.ClickItem(item);
                Assert.Equal(index, layers.IndexOf(moved));
                Assert.Equal(index, animation.Get<int>("LayerIndex"));
                Assert.Equal(index, form.Get<int>("selectedLayer"));
            }
            // Reordering must not move the window itself.
            Assert.Equal(location, form.Location);

            // Alignment on the 320-wide canvas for a 40-wide layer: left gives 0, centre gives
            // (320 - 40) / 2 = 140, and right gives 320 - 40 = 280.
            foreach (var (item, x) in new[] { ("Align Left", 0f), ("Align Center", 140f), ("Align Right", 280f) })
            {
                preview.ContextMenuStrip.ClickItem(item);
                Assert.Equal(x, ((Form1.LayerData)moved).X);
            }
        });
    }

    [Fact]
    public void ReplaceDeleteClearAndBackgroundChangeTheFrame()
    {
        string red = Ui.Png(Color.Red), blue = Ui.Png(Color.Blue);
        Ui.WithForm(form =>
        {
            var strip = form.Get<FlowLayoutPanel>("frameStrip");
            form.AddImage(red, 20, 10, 40, 20);
            var image = (Form1.LayerData)form.CurrentFrame().Layers()[0];
            string before = image.ImageBase64;
            // The answer is queued before pressing, because the file dialog blocks Press until it
            // closes.
            Ui.WhenDialog(d => Ui.ChooseFile(d, blue));
            form.Press("Replace Image");
            Assert.NotEqual(before, image.ImageBase64);
            Assert.Equal(Color.Blue.ToArgb(), form.PreviewPixel(40, 20).ToArgb());

            form.AddText("Go", 100, 10);
            form.Animate("Fade In", 3);
            // One source frame plus the three generated Fade In frames.
            Assert.Equal(4, form.Frames().Count);
            // The text layer added last is the selection, so deleting it also removes its
            // animation and the generated frames.
            form.Press("Delete Selected");
            Assert.Equal(new[] { image }, form.CurrentFrame().Layers().Cast<object>());
            Assert.Empty(form.Animations());
            Assert.Single(form.Frames());
            // Besides one button per frame, the frame strip holds three other controls.
            Assert.Equal(form.Frames().Count + 3, strip.Controls.Count);

            form.Press("Clear Frame");
            Assert.Empty(form.CurrentFrame().Layers());

            Ui.WhenDialog(d => Ui.ChooseColor(d, Color.Lime));
            form.Press("Background");
            Assert.Equal(Color.Lime.ToArgb(), form.CurrentFrame().Get<Bitmap>("BaseImage").GetPixel(5, 5).ToArgb());
            Assert.Equal(Color.Lime.ToArgb(), form.PreviewPixel(5, 5).ToArgb());
        });
    }

    [Fact]
    public void DeletingALayerAlsoTakesItOutOfTheOtherAnimationsOfItsFrame()
    {
        string png = Ui.Png(Color.Red);
        Ui.WithForm(form =>
        {
            form.AddImage(png, 20, 10, 40, 20);
            form.Animate("Fade In", 3);
            form.AddText("Go", 100, 10);
            form.Animate("Pulse", 3);
            // Selects the image, so deleting it drops Fade In and leaves Pulse on the text, which
            // moves from index 1 to 0.
            form.Get<PictureBox>("preview").Mouse("Down", form.Get<double>("previewScale"), 30, 15);
            form.Press("Delete Selected");
            var pulse = form.Animations().Cast<object>().Single();
            Assert.Equal(0, pulse.Get<int>("LayerIndex"));
            // Every Pulse frame must have been regenerated without the image layer.
            Assert.All(pulse.Generated().Cast<object>(), frame => Assert.Equal(new[] { "text" }, frame.Layers().Cast<Form1.LayerData>().Select(l => l.Type)));
        });
    }

    [Fact]
    public void ReplacingTheImageOfAnSvgLayerShowsTheNewImage()
    {
        string svg = Ui.Svg(), red = Ui.Png(Color.Red);
        Ui.WithForm(form =>
        {
            form.AddImage(svg, 20, 10, 40, 20);
            Ui.WhenDialog(d => Ui.ChooseFile(d, red));
            form.Press("Replace Image");
            // (40, 20) is the centre of the layer box, now drawn from the replacing PNG instead of
            // the SVG.
            Assert.Equal(Color.Red.ToArgb(), form.PreviewPixel(40, 20).ToArgb());
        });
    }
}
