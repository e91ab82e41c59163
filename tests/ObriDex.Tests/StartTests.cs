/*
 * Checks the fresh window: a 320 x 50 project with one frame, the main buttons visible in English,
 * a preview image and an empty animation legend.
 */
using System.Windows.Forms;
using Xunit;

namespace ObriDex.Tests;

public class StartTests
{
    [Fact]
    public void OpensOnANew320By50ProjectWithOneFrame()
    {
        Ui.WithForm(form =>
        {
            Assert.Equal(320, form.Get<int>("canvasWidth"));
            Assert.Equal(50, form.Get<int>("canvasHeight"));
            Assert.Single(form.Frames());
            // Find throws if no control has the text, and the text is passed as the failure
            // message of each visibility check.
            foreach (string text in new[] { "New", "Open", "Save", "Export GIF", "English", "Add Image", "Run Tests", "Play", "+ Frame" })
                Assert.True(form.Find<Control>(text).Visible, text);
            Assert.NotNull(form.Get<PictureBox>("preview").Image);
            Assert.Equal("No animations", form.Get<FlowLayoutPanel>("animationLegend").Controls[0].Text);
        });
    }
}
