/*
 * Exercises the frame strip and playback: adding, selecting, duplicating, timing and deleting
 * frames, timed playback through the playback frames, and stopping playback before edits that drop
 * generated frames. Frames are reached through the form's private fields. Playback progress is
 * watched by pumping messages while polling playIndex.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ObriDex.Tests;

public class FrameAndPlaybackTests
{
    /// <summary>
    /// Frame buttons are read by position in frameStrip, and must be fetched again after each
    /// change because the strip is rebuilt.
    /// </summary>
    private static Button FrameButton(Form1 form, int index) => (Button)form.Get<FlowLayoutPanel>("frameStrip").Controls[index];

    [Fact]
    public void FrameStripAddsSelectsDuplicatesDeletesAndTimesFrames()
    {
        Ui.WithForm(form =>
        {
            form.AddText("One", 5, 5);
            var first = form.CurrentFrame();
            form.Press("+ Frame");
            Assert.Equal(2, form.Frames().Count);
            Assert.Equal(1, form.Get<int>("currentFrame"));
            Assert.Empty(form.CurrentFrame().Layers());

            var clicked = FrameButton(form, 0);
            clicked.PerformClick();
            Assert.Same(first, form.CurrentFrame());
            // The clicked button has been disposed, which shows that selecting a frame rebuilds
            // the strip.
            Assert.True(clicked.IsDisposed);
            // Duplicate inserts a copy after the current frame and selects it, so currentFrame
            // becomes 1 while the count becomes 3.
            form.Press("Duplicate");
            Assert.Equal(3, form.Frames().Count);
            Assert.Equal(1, form.Get<int>("currentFrame"));
            var copy = (Form1.LayerData)form.CurrentFrame().Layers().Cast<object>().Single();
            Assert.Equal("One", copy.Text);
            Assert.NotSame(first.Layers()[0], copy);

            form.Get<NumericUpDown>("frameDuration").Value = 250;
            Assert.Equal(250, form.CurrentFrame().Get<int>("Duration"));
            // The button label holds the 1-based frame number and the duration on two lines.
            Assert.Equal("Frame 2\n250 ms", FrameButton(form, 1).Text);

            form.Press("Delete");
            form.Press("Delete");
            Assert.Single(form.Frames());
            // Two deletes leave one frame. The third is refused with a message box, and the count
            // stays at one.
            Assert.Equal("A project must contain at least one frame.", Ui.MessageBoxText(() => form.Press("Delete")));
            Assert.Single(form.Frames());
        });
    }

    [Fact]
    public void PlayRunsThroughThePlaybackFramesAtTheirDurationsAndPlayAgainStops()
    {
        Ui.WithForm(form =>
        {
            var duration = form.Get<NumericUpDown>("frameDuration");
            duration.Value = 50;
            // Adds two more frames and sets each to 50 ms, since the duration box edits the
            // current frame.
            for (int i = 0; i < 2; i++)
            {
                form.Press("+ Frame");
                duration.Value = 50;
            }
            var shown = new List<int>();
            var clock = Stopwatch.StartNew();
            form.Press("Play");
            Assert.True(form.Get<bool>("playing"));
            // Records each distinct playIndex until playing turns false, for at most 3 seconds;
            // playback ends on its own after one pass.
            Assert.True(Ui.PumpUntil(() =>
            {
                int index = form.Get<int>("playIndex");
                if (shown.Count == 0 || shown[shown.Count - 1] != index)
                    shown.Add(index);
                return !form.Get<bool>("playing");
            }, 3000));
            Assert.Equal(new[] { 0, 1, 2 }, shown);
            // Three frames of 50 ms give the lower bound of 150 ms.
            Assert.InRange(clock.ElapsedMilliseconds, 150, 1000);

            // Makes the last frame 2000 ms long, so playback is still on frame 2 when Play is
            // pressed again to stop it.
            duration.Value = 2000;
            form.Press("Play");
            Assert.True(Ui.PumpUntil(() => form.Get<int>("playIndex") == 2, 3000));
            form.Press("Play");
            Assert.False(form.Get<bool>("playing"));
            Assert.False(form.Get<Timer>("timer").Enabled);
        });
    }

    [Fact]
    public void ChangesThatDropGeneratedFramesStopThePlaybackFirst()
    {
        Ui.WithForm(form =>
        {
            form.AddText("Stay", 10, 5);
            form.Animate("Fade In", 3);
            form.AddText("Go", 100, 5);
            form.Animate("Pulse", 3);
            foreach (System.Action change in new System.Action[]
            {
                () => form.Get<FlowLayoutPanel>("animationLegend").Find<Button>("Down").PerformClick(),
                () => form.Press("Delete Selected"),
                () => form.Press("Clear Frame"),
            })
            {
                // Each change is made during playback and must stop it. The direct PreviewTick
                // call then checks that a tick arriving after the change still runs without
                // throwing.
                form.Press("Play");
                change();
                Assert.False(form.Get<bool>("playing"));
                form.Call("PreviewTick");
            }
            // Moving an animation with the first Down button, deleting the selected text and
            // clearing the frame leave no animations.
            Assert.Empty(form.Animations());
        });
    }
}
