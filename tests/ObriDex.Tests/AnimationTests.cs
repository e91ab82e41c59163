/*
 * These xUnit tests drive a real Form1 through shared helpers: adding text, animating, pressing
 * buttons and answering dialogs. They then check the frames list, the animation records and the
 * legend. The checks cover how many frames generation adds, editing, reordering and deleting from
 * the legend, Update All after a text edit, undo through the button and Ctrl+Z, and storage of the
 * easing value while the UI is in Spanish.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ObriDex.Tests;

public class AnimationTests
{
    /// <summary>
    /// Each legend entry is a FlowLayoutPanel inside animationLegend. Its first control carries the
    /// "id. Effect" caption.
    /// </summary>
    private static FlowLayoutPanel[] Legend(Form1 form) => form.Get<FlowLayoutPanel>("animationLegend").Controls.OfType<FlowLayoutPanel>().ToArray();

    /// <summary>
    /// Finds the single entry whose caption starts with the Id followed by ". ", then clicks the
    /// named button inside it.
    /// </summary>
    private static void PressInLegend(Form1 form, int id, string button) =>
        Legend(form).Single(e => e.Controls[0].Text.StartsWith(id + ". ")).Find<Button>(button).PerformClick();

    [Fact]
    public void AnimationEffectsAddsGeneratedFramesAndALegendEntryAndNeedsASelectedLayer()
    {
        Ui.WithForm(form =>
        {
            form.AddText("Hi", 10, 10);
            form.Animate("Slide", 5);
            var animation = form.Animations().Cast<object>().Single();
            Assert.Equal(("Slide", 5), (animation.Get<string>("Effect"), animation.Get<int>("FrameCount")));
            Assert.Equal(5, animation.Generated().Count);
            // One source frame plus five generated frames gives six.
            Assert.Equal(6, form.Frames().Count);
            Assert.All(animation.Generated().Cast<object>(), frame => Assert.Contains(frame, form.Frames().Cast<object>()));
            // The strip holds one control per frame plus three more.
            Assert.Equal(6 + 3, form.Get<FlowLayoutPanel>("frameStrip").Controls.Count);
            Assert.Equal("1. Slide", Legend(form).Single().Controls[0].Text);

            form.Press("New");
            // After New there is no layer to animate, so the effect dialog is refused with a
            // message and no record is created.
            Assert.Equal("Select an image or text layer first.", Ui.MessageBoxText(() => form.Press("Animation Effects")));
            Assert.Empty(form.Animations());
        });
    }

    [Fact]
    public void LegendEditUpAndDeleteActOnTheirAnimation()
    {
        Ui.WithForm(form =>
        {
            form.AddText("Hi", 10, 10);
            var source = form.CurrentFrame();
            // The source plus 3 Fade In frames plus 4 Slide frames gives 8 frames.
            form.Animate("Fade In", 3);
            form.Animate("Slide", 4);
            var first = form.Animations()[0];
            var second = form.Animations()[1];

            Ui.WhenDialog(d => Ui.AnswerEffect(d, "Zoom In", 3));
            PressInLegend(form, 1, "Edit");
            Assert.Equal(2, form.Animations().Count);
            Assert.Same(first, form.Animations()[0]);
            Assert.Equal("Zoom In", first.Get<string>("Effect"));
            Assert.Equal("1. Zoom In", Legend(form)[0].Controls[0].Text);

            // Up gives the second animation a lower LegendOrder. The legend then lists it first,
            // and its generated frames move ahead of the first animation's frames.
            PressInLegend(form, 2, "Up");
            Assert.True(second.Get<int>("LegendOrder") < first.Get<int>("LegendOrder"));
            Assert.Equal("2. Slide", Legend(form)[0].Controls[0].Text);
            Assert.True(form.Frames().IndexOf(second.Generated()[0]) < form.Frames().IndexOf(first.Generated()[0]));

            PressInLegend(form, 1, "Delete");
            Assert.Same(second, form.Animations().Cast<object>().Single());
            // After deleting animation 1, the source and Slide's 4 frames remain.
            Assert.Equal(5, form.Frames().Count);
            Assert.DoesNotContain(first.Generated()[0], form.Frames().Cast<object>());

            PressInLegend(form, 2, "Delete");
            Assert.Same(source, form.Frames().Cast<object>().Single());
            // With no animations left, the source's duration goes back to the 500 ms it had before
            // animating.
            Assert.Equal(500, source.Get<int>("Duration"));
        });
    }

    [Fact]
    public void UpdateAllRegeneratesAfterAnEditAndUndoAndCtrlZRemoveTheLastAnimation()
    {
        Ui.WithForm(form =>
        {
            form.AddText("Before", 10, 10);
            form.Animate("Fade In", 3);
            Ui.WhenDialog(d => Ui.AnswerText(d, "After", 10, 10));
            form.Press("Edit Text");
            // Update All has to rebuild the Fade In frames from the edited source, so each
            // generated frame's text becomes "After".
            form.Press("Update All");
            var first = form.Animations()[0];
            Assert.All(first.Generated().Cast<object>(), frame => Assert.Equal("After", ((Form1.LayerData)frame.Layers()[0]).Text));

            form.Animate("Pulse", 3);
            form.Press("Undo Animation");
            Assert.Same(first, form.Animations().Cast<object>().Single());
            // Undo removes only the Pulse animation, leaving the source and 3 Fade In frames.
            Assert.Equal(4, form.Frames().Count);

            // Ctrl+Z undoes the remaining animation just like the button, leaving only the source
            // and a "No animations" legend.
            form.Call("OnKeyDown", new KeyEventArgs(Keys.Control | Keys.Z));
            Assert.Empty(form.Animations());
            Assert.Single(form.Frames());
            Assert.Equal("No animations", form.Get<FlowLayoutPanel>("animationLegend").Controls[0].Text);
        });
    }

    [Fact]
    public void InSpanishTheChosenEasingIsStoredByItsValue()
    {
        Ui.WithForm(form =>
        {
            form.AddText("Hola", 10, 10);
            Ui.ClickMenu(form.Get<Button>("languageButton")).ClickItem("Español");
            Ui.WhenDialog(d => Ui.AnswerEffect(d, "Fade In", 3, more: dialog =>
            {
                var easing = dialog.Controls.OfType<ComboBox>().Last();
                // "Lineal" is the Spanish label shown in the combo box. The assertion below checks
                // that the record stores the value "Linear" rather than the label.
                easing.SelectedItem = easing.Items.Cast<object>().Single(item => item.ToString() == "Lineal");
            }));
            form.Press("Efectos de animación");
            var animation = form.Animations().Cast<object>().Single();
            Assert.Equal(("Fade In", "Linear"), (animation.Get<string>("Effect"), animation.Get<string>("Easing")));
        });
    }
}
