/*
 * Tests RenderFrame directly on hand-built layers, checking layer placement, the skipped layer,
 * render scale and hue shift pixel by pixel. It also runs the built-in validation and the Run
 * Tests command, expecting no failures and an unchanged project. Private methods and the nested
 * result type are reached by reflection through Ui.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace ObriDex.Tests;

public class RenderAndRunTestsTests
{
    /// <summary>
    /// Calls RenderFrame with the given scale and the index of a layer to leave out, or -1 for
    /// none; the last argument is always false here.
    /// </summary>
    private static Bitmap Render(Form1 form, object frame, int scale, int skipLayer) => (Bitmap)form.Call("RenderFrame", frame, scale, skipLayer, false);

    [Fact]
    public void RenderFrameDrawsEachLayerInItsPlaceAndLeavesOutTheSkippedOne()
    {
        Ui.WithForm(form =>
        {
            string png = Ui.Png(Color.Red, 10, 10);
            var frame = form.CurrentFrame();
            // A 10 x 10 red PNG stretched into a 40 x 20 box at (20, 10).
            var image = new Form1.LayerData { Type = "image", X = 20, Y = 10, Width = 40, Height = 20, ImageBase64 = Convert.ToBase64String(File.ReadAllBytes(png)) };
            var text = new Form1.LayerData { Type = "text", X = 150, Y = 10, Text = "WWW", FontName = "DejaVu Sans", FontSize = 24, Bold = true };
            frame.Layers().Add(image);
            frame.Layers().Add(text);
            var imageArea = new Rectangle(20, 10, 40, 20);
            // The text area comes from the form's own LayerBounds, so the check follows the form's
            // measurement of the bold 24-point text.
            var textArea = (Rectangle)form.Call("LayerBounds", text);

            using (var rendered = Render(form, frame, 1, -1))
            {
                Assert.Equal(new Size(320, 50), rendered.Size);
                for (int x = 0; x < rendered.Width; x++)
                    for (int y = 0; y < rendered.Height; y++)
                    {
                        Color pixel = rendered.GetPixel(x, y);
                        // Pixels at least one inside the image edge must be pure red, while the
                        // edge itself may be blended and is left unchecked. Pixels outside both
                        // layer areas must stay the white background.
                        if (Rectangle.Inflate(imageArea, -1, -1).Contains(x, y))
                            Assert.Equal(Color.Red.ToArgb(), pixel.ToArgb());
                        else if (!imageArea.Contains(x, y) && !textArea.Contains(x, y))
                            Assert.True(pixel.ToArgb() == Color.White.ToArgb(), $"({x},{y}) is {pixel}");
                    }
                // At least one pixel in the text area must be dark, with every channel below 80,
                // which shows the text was drawn.
                Assert.Contains(Enumerable.Range(textArea.Left, textArea.Width).SelectMany(x => Enumerable.Range(textArea.Top, textArea.Height).Select(y => rendered.GetPixel(x, y))),
                    pixel => pixel.R < 80 && pixel.G < 80 && pixel.B < 80);
            }
            // Skipping layer 0 leaves the image's centre (40, 20) white.
            using (var skipped = Render(form, frame, 1, 0))
                Assert.Equal(Color.White.ToArgb(), skipped.GetPixel(40, 20).ToArgb());
            // A scale of 4 still yields a 320 x 50 bitmap, so the scale does not change the output
            // size.
            using (var fine = Render(form, frame, 4, -1))
            {
                Assert.Equal(new Size(320, 50), fine.Size);
                Assert.Equal(Color.Red.ToArgb(), fine.GetPixel(40, 20).ToArgb());
            }
            // Red has hue 0, so a shift of 90 should give a hue of about 90, within two degrees.
            image.HueShift = 90;
            using (var shifted = Render(form, frame, 1, -1))
                Assert.InRange(shifted.GetPixel(40, 20).GetHue(), 88f, 92f);
        });
    }

    [Fact]
    public void ProductionValidationChecksPassAndLeaveTheProjectAsItWas()
    {
        Ui.WithForm(form =>
        {
            form.AddText("Keep", 5, 5);
            form.Animate("Fade In", 3);
            var frames = form.Frames().Cast<object>().ToArray();
            var animations = form.Animations().Cast<object>().ToArray();
            // RegressionTestResult is private, so a List of it is built by reflection for
            // RunProductionValidationTests to fill.
            Type resultType = typeof(Form1).GetNestedType("RegressionTestResult", BindingFlags.NonPublic);
            var results = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(resultType));
            form.Call("RunProductionValidationTests", results);
            Assert.NotEmpty(results);
            Assert.All(results.Cast<object>(), r => Assert.True(r.Get<bool>("Passed"), r.Get<string>("Name") + ": " + r.Get<string>("Detail")));
            // The validation must leave behind the same frames, animations and canvas size it
            // found.
            Assert.Equal(frames, form.Frames().Cast<object>());
            Assert.Equal(animations, form.Animations().Cast<object>());
            Assert.Equal((320, 50), (form.Get<int>("canvasWidth"), form.Get<int>("canvasHeight")));
        });
    }

    [Fact]
    public void RunTestsShowsNoFailuresAndWritesItsReport()
    {
        Ui.WithForm(form =>
        {
            string message = Ui.MessageBoxText(() => form.Press("Run Tests"));
            Assert.Contains("FAIL: 0", message);
            // The report path follows the "Report:" label, and the 8 skipped characters are that
            // label and its newline.
            string report = message.Substring(message.IndexOf("Report:\n", StringComparison.Ordinal) + 8).Trim();
            Assert.Contains("FAIL: 0", File.ReadAllText(report));
            File.Delete(report);
        });
    }
}
