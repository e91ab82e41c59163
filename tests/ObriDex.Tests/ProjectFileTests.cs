/*
 * Round-trips projects through the Save, New and Open buttons, exports a GIF and reads it back
 * with Magick.NET, and opens a file that is not a project. The Choose helper queues an answer to
 * the file dialog before pressing the button, since the dialog is modal and Press returns only
 * after it closes. Files come from Ui.TempPath, so WithForm deletes them afterwards.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ImageMagick;
using Xunit;

namespace ObriDex.Tests;

public class ProjectFileTests
{
    private static void Choose(Form1 form, string button, string path)
    {
        Ui.WhenDialog(d => Ui.ChooseFile(d, path));
        form.Press(button);
    }

    [Fact]
    public void SaveNewAndOpenBringTheProjectBack()
    {
        string png = Ui.Png(Color.Red), file = Ui.TempPath(".vexagif");
        Ui.WithForm(form =>
        {
            var box = form.Get<ComboBox>("bannerSize");
            box.SelectedItem = "468 x 60";
            form.AddImage(png, 10, 10, 40, 20);
            form.Animate("Fade In", 3);
            form.AddText("Sale", 100, 10);
            form.Animate("Slide", 4);
            var image = (Form1.LayerData)form.CurrentFrame().Layers()[0];
            Choose(form, "Save", file);
            Assert.True(File.Exists(file));

            form.Press("New");
            // The size is changed after New, so the 468 x 60 seen after Open can only come from
            // the file.
            box.SelectedItem = "320 x 50";
            Choose(form, "Open", file);

            Assert.Equal((468, 60), (form.Get<int>("canvasWidth"), form.Get<int>("canvasHeight")));
            Assert.Equal("468 x 60", box.Text);
            // One source frame plus 3 Fade In and 4 Slide frames gives 8.
            Assert.Equal(3 + 4 + 1, form.Frames().Count);
            var animations = form.Animations().Cast<object>().ToArray();
            Assert.Equal(new[] { "Fade In", "Slide" }, animations.Select(a => a.Get<string>("Effect")));
            Assert.Equal(new[] { 3, 4 }, animations.Select(a => a.Generated().Count));
            Assert.Equal(new[] { "1. Fade In", "2. Slide" },
                form.Get<FlowLayoutPanel>("animationLegend").Controls.OfType<FlowLayoutPanel>().Select(e => e.Controls[0].Text));
            // After loading, both animations must point at one shared Source frame, as they did
            // before saving.
            var source = animations[0].Get<object>("Source");
            Assert.Same(source, animations[1].Get<object>("Source"));
            var layers = source.Layers().Cast<Form1.LayerData>().ToArray();
            // Layer order, positions and image data come back, and LayerIndex 0 and 1 still match
            // the image and the text.
            Assert.Equal(("image", 10f, 40, image.ImageBase64), (layers[0].Type, layers[0].X, layers[0].Width, layers[0].ImageBase64));
            Assert.Equal(("text", "Sale", 100f), (layers[1].Type, layers[1].Text, layers[1].X));
            Assert.Equal(new[] { 0, 1 }, animations.Select(a => a.Get<int>("LayerIndex")));
        });
    }

    [Fact]
    public void ExportGifWritesThePlaybackFramesAtTheBannerSizeWithTheirDelays()
    {
        string gif = Ui.TempPath(".gif");
        Ui.WithForm(form =>
        {
            form.Get<ComboBox>("bannerSize").SelectedItem = "468 x 60";
            form.AddText("Sale", 100, 10);
            form.Animate("Slide", 5);
            form.Press("+ Frame");
            form.Get<NumericUpDown>("frameDuration").Value = 250;
            Choose(form, "Export GIF", gif);

            var playback = (System.Collections.IList)form.Call("GetAnimationPlaybackFrames");
            using var images = new MagickImageCollection(gif);
            // The five Slide frames and the added frame make up the six playback frames.
            Assert.Equal(6, playback.Count);
            Assert.Equal(playback.Count, images.Count);
            for (int i = 0; i < images.Count; i++)
            {
                Assert.Equal((468u, 60u), (images[i].Page.Width, images[i].Page.Height));
                int duration = playback[i].Get<int>("Duration");
                // GIF delays are in hundredths of a second: a 250 ms frame gives 25, and a 10 ms
                // frame would round to 1 and be raised to the minimum of 2.
                Assert.Equal((uint)Math.Max(2, (int)Math.Round(duration / 10.0)), images[i].AnimationDelay);
            }
            // The added last frame keeps its 250 ms as a delay of 25.
            Assert.Equal(25u, images[images.Count - 1].AnimationDelay);
        });
    }

    [Fact]
    public void OpeningAFileThatIsNotAProjectSaysSoAndKeepsTheProject()
    {
        string file = Ui.TempPath(".vexagif");
        // A file with the project extension that holds plain non-JSON text.
        File.WriteAllText(file, "not json");
        Ui.WithForm(form =>
        {
            form.AddText("Kept", 5, 5);
            var frame = form.CurrentFrame();
            Assert.StartsWith("Could not open project.", Ui.MessageBoxText(() => form.Press("Open"), d => Ui.ChooseFile(d, file)));
            // The failed open must leave the same frame object, its layer and the default 320-wide
            // canvas.
            Assert.Same(frame, form.Frames().Cast<object>().Single());
            Assert.Equal("Kept", ((Form1.LayerData)frame.Layers()[0]).Text);
            Assert.Equal(320, form.Get<int>("canvasWidth"));
        });
    }
}
