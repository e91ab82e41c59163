/*
 * Checks that switching the interface to Spanish rebuilds the window while keeping the project and
 * its undo history. It also checks that the banner panel loads three images and click links from
 * the service named by BELDEVEX_BANNER_SERVICE, or reports a load failure when that service cannot
 * be reached.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ObriDex.Tests;

public class LanguageAndBannerTests
{
    [Fact]
    public void SpanishRebuildsTheWindowAndKeepsTheProject()
    {
        Ui.WithForm(form =>
        {
            form.Get<ComboBox>("bannerSize").SelectedItem = "468 x 60";
            form.AddText("Hola", 10, 10);
            form.Animate("Fade In", 3);
            form.Animate("Pulse", 3);
            var frames = form.Frames().Cast<object>().ToArray();
            var layer = form.CurrentFrame().Layers()[0];

            var language = form.Get<Button>("languageButton");
            // ClickMenu pulls the language menu out of the button's Click handler, so the test can
            // click its item once the button has shown it.
            var menu = Ui.ClickMenu(language);
            language.PerformClick();
            menu.ClickItem("Español");
            menu.Close();

            // Controls are looked up again after the switch because the window's controls are
            // rebuilt.
            Assert.True(form.Find<Button>("Agregar imagen").Visible);
            Assert.Equal("Español", form.Get<Button>("languageButton").Text);
            Assert.Equal("468 x 60", form.Get<ComboBox>("bannerSize").Text);
            Assert.Equal((468, 60), (form.Get<int>("canvasWidth"), form.Get<int>("canvasHeight")));
            // Frames, layer objects and canvas size must survive the rebuild, while the legend and
            // frame strip must be relabelled.
            Assert.Equal(frames, form.Frames().Cast<object>());
            Assert.Same(layer, form.CurrentFrame().Layers()[0]);
            Assert.Equal(new[] { "1. Aparecer", "2. Pulsar" },
                form.Get<FlowLayoutPanel>("animationLegend").Controls.OfType<FlowLayoutPanel>().Select(e => e.Controls[0].Text));
            Assert.StartsWith("Fotograma 1\n", form.Get<FlowLayoutPanel>("frameStrip").Controls[0].Text);

            // Ctrl+Z after the switch undoes the last animation, so undo history also survives the
            // rebuild.
            form.Call("OnKeyDown", new KeyEventArgs(Keys.Control | Keys.Z));
            Assert.Single(form.Animations());
        });
    }

    [Fact]
    public void BannerPanelShowsTheBannerServiceImagesAndClickLinks()
    {
        string service = Environment.GetEnvironmentVariable("BELDEVEX_BANNER_SERVICE");
        // These banner tests need the stub service running and the variable set before the run.
        Assert.False(string.IsNullOrEmpty(service), "BELDEVEX_BANNER_SERVICE is not set: start stubs/banner_service.py and point the variable at it");
        Ui.WithForm(form =>
        {
            var boxes = new[] { "gbanner1", "gbanner2", "gbanner3" }.Select(name => form.Get<PictureBox>(name)).ToArray();
            // Banners arrive after the window opens, so the test pumps messages for up to the
            // default 10 seconds and shows the status text on failure.
            Assert.True(Ui.PumpUntil(() => boxes.All(b => b.Image != null)), "banners did not load: " + form.Status());
            Assert.All(boxes, b => Assert.Equal(new System.Drawing.Size(300, 250), b.Image.Size));
            Assert.Equal(service + "/click?slot=1", form.Get<string>("gbanner1ClickUrl"));
            Assert.Equal(service + "/click?slot=3", form.Get<string>("gbanner3ClickUrl"));
        });
    }

    [Fact]
    public void AnUnreachableBannerServiceSaysGBannerLoadFailed()
    {
        string service = Environment.GetEnvironmentVariable("BELDEVEX_BANNER_SERVICE");
        // Redirected before the form opens, and restored in finally so that later tests see the
        // original value.
        Environment.SetEnvironmentVariable("BELDEVEX_BANNER_SERVICE", "http://127.0.0.1:9");
        try
        {
            Ui.WithForm(form =>
            {
                Assert.True(Ui.PumpUntil(() => form.Status().StartsWith("GBanner load failed")), form.Status());
                Assert.Null(form.Get<PictureBox>("gbanner1").Image);
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("BELDEVEX_BANNER_SERVICE", service);
        }
    }
}
