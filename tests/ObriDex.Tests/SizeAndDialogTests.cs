/*
 * Checks that banner size presets and the custom size dialog start new projects, while cancelling
 * keeps the current one. It also checks that Add Image, Add Text and Edit Text turn the dialogs'
 * values into layers and preview pixels. Dialog answers are queued with WhenDialog before the
 * pressing or selecting that opens each dialog.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ObriDex.Tests;

public class SizeAndDialogTests
{
    private static (int, int) Canvas(Form1 form) => (form.Get<int>("canvasWidth"), form.Get<int>("canvasHeight"));

    [Fact]
    public void BannerSizePresetAndCustomSizeMakeNewProjectsAndCancelKeepsIt()
    {
        Ui.WithForm(form =>
        {
            var box = form.Get<ComboBox>("bannerSize");
            form.AddText("Old", 5, 5);
            // Choosing a preset replaces the project: the old text layer is gone and the
            // background bitmap takes the new size.
            box.SelectedItem = "468 x 60";
            Assert.Equal((468, 60), Canvas(form));
            Assert.Empty(form.CurrentFrame().Layers());
            Assert.Equal(new Size(468, 60), form.CurrentFrame().Get<Bitmap>("BaseImage").Size);

            form.ChooseCustomSize(400, 100);
            Assert.Equal((400, 100), Canvas(form));
            Assert.Equal(new Size(400, 100), form.CurrentFrame().Get<Bitmap>("BaseImage").Size);

            box.SelectedItem = "320 x 50";
            form.AddText("Kept", 5, 5);
            // Clicks Cancel in the custom size dialog, after which the box must go back to 320 x
            // 50 and the Kept layer must stay.
            Ui.WhenDialog(d => ((Button)d.CancelButton).PerformClick());
            box.SelectedItem = "Custom Size...";
            Assert.Equal((320, 50), Canvas(form));
            Assert.Equal("320 x 50", box.Text);
            Assert.Equal("Kept", ((Form1.LayerData)form.CurrentFrame().Layers()[0]).Text);
        });
    }

    [Fact]
    public void AddImagePlacesASelectedLayerThatShowsInThePreview()
    {
        string png = Ui.Png(Color.Red), svg = Ui.Svg();
        Ui.WithForm(form =>
        {
            form.AddImage(png, 30, 10, 80, 30);
            double scale = form.Get<double>("previewScale");
            // The preview bitmap is the 320-wide canvas times previewScale, rounded.
            Assert.Equal((int)System.Math.Round(320 * scale), form.Get<PictureBox>("preview").Image.Width);
            var layer = (Form1.LayerData)form.CurrentFrame().Layers()[0];
            Assert.Equal(("image", 30f, 10f, 80, 30), (layer.Type, layer.X, layer.Y, layer.Width, layer.Height));
            Assert.NotEmpty(layer.ImageBase64);
            Assert.Equal(0, form.Get<int>("selectedLayer"));
            // (70, 25) is inside the 80 x 30 layer at (30, 10), while (20, 25) is left of it and
            // shows the white background.
            Assert.Equal(Color.Red.ToArgb(), form.PreviewPixel(70, 25).ToArgb());
            Assert.Equal(Color.White.ToArgb(), form.PreviewPixel(20, 25).ToArgb());

            form.AddImage(svg, 150, 5, 60, 30);
            layer = (Form1.LayerData)form.CurrentFrame().Layers()[1];
            Assert.Equal(("image", 150f, 5f, 60, 30), (layer.Type, layer.X, layer.Y, layer.Width, layer.Height));
            // An SVG source is kept in SvgBase64, and the blue SVG fills its 60 x 30 box at (150,
            // 5), so (180, 20) is blue.
            Assert.NotEmpty(layer.SvgBase64);
            Assert.Equal(1, form.Get<int>("selectedLayer"));
            Assert.Equal(Color.Blue.ToArgb(), form.PreviewPixel(180, 20).ToArgb());
        });
    }

    [Fact]
    public void AddTextAndEditTextUseTheDialogValues()
    {
        string png = Ui.Png(Color.Red);
        Ui.WithForm(form =>
        {
            Ui.WhenDialog(d =>
            {
                d.Get<ComboBox>("fontInput").Text = "DejaVu Sans";
                // The colour (200, 10, 20) is stored as hex, with 200 = C8, 10 = 0A and 20 = 14,
                // giving #C80A14.
                d.Get<Panel>("colorSwatch").BackColor = Color.FromArgb(200, 10, 20);
                Ui.AnswerText(d, "Hello", 12, 8, 18, bold: true);
            });
            form.Press("Add Text");
            var layers = form.CurrentFrame().Layers();
            var text = (Form1.LayerData)layers[0];
            Assert.Equal(("text", "Hello", 12f, 8f, "DejaVu Sans", 18f, true, "#C80A14"),
                (text.Type, text.Text, text.X, text.Y, text.FontName, text.FontSize, text.Bold, text.Color));
            Assert.Equal(0, form.Get<int>("selectedLayer"));

            // Edit Text changes the same layer object, and because this answer leaves bold unset,
            // Bold turns false.
            Ui.WhenDialog(d => Ui.AnswerText(d, "Bye", 40, 4, 30));
            form.Press("Edit Text");
            Assert.Equal(("Bye", 40f, 4f, 30f, false), (text.Text, text.X, text.Y, text.FontSize, text.Bold));

            // Empty text adds no layer.
            form.AddText("", 1, 1);
            Assert.Single(layers);

            form.AddImage(png, 0, 0, 10, 10);
            // With an image selected, Edit Text only reports in the status bar.
            form.Press("Edit Text");
            Assert.Equal("Selected layer is not text", form.Status());
        });
    }
}
