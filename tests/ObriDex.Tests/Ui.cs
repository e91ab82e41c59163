/*
 * Test support shared by every test class. A single STA thread consumes queued work, and WithForm
 * posts a test body there with a shown Form1 and waits for it. Extension helpers read private
 * state by reflection and drive buttons, menus and mouse handlers. Modal dialogs are answered by
 * timers that WhenDialog starts before the press that opens them, and AddImage, AddText and
 * Animate each pair such an answer with a Press. Answer timers and temp files live in static lists
 * that WithForm empties after each body, which, with test parallelization turned off, keeps one
 * test's leftovers from reaching the next.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObriDex.Tests;

/// <summary>
/// Runs each test's window work on one UI thread with a shown Form1, reaches Form1's private members
/// by reflection, and answers the modal dialogs that the program opens.
/// </summary>
internal static class Ui
{
    /// <summary>
    /// Instance members of any visibility, used for every reflection lookup here.
    /// </summary>
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    /// <summary>
    /// Work for the UI thread. WithForm adds to it, and the thread started below runs the items in
    /// order, one at a time.
    /// </summary>
    private static readonly BlockingCollection<Action> Work = new();

    /// <summary>
    /// Runs once when the test assembly is loaded, before any test, so the program's native
    /// libraries are in place before a form is created.
    /// </summary>
    [ModuleInitializer]
    internal static void LoadNativeLibraries() => Program.LoadNativeLibraries();

    /// <summary>
    /// Starts the single UI thread; as a background thread it does not keep the test process alive.
    /// </summary>
    static Ui()
    {
        var thread = new Thread(() =>
        {
            foreach (Action action in Work.GetConsumingEnumerable())
                action();
        }) { IsBackground = true };
        // Windows Forms and its dialogs need a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>Runs the body on the UI thread with a new Form1, shown, and closes it after.</summary>
    public static void WithForm(Action<Form1> body)
    {
        // Set on the UI thread and read here after done is signalled.
        Exception error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try
            {
                using var form = new Form1();
                form.Show();
                // Lets the new window process its pending messages before the body runs.
                Pump();
                try
                {
                    body(form);
                }
                finally
                {
                    // Disposing the answer timers first means an unused answer cannot fire into
                    // the next test's dialogs.
                    Answering.ForEach(t => t.Dispose());
                    Answering.Clear();
                    form.Close();
                    // This includes files made by Png, Svg and TempPath before WithForm was
                    // called, and runs after the form is closed.
                    TempFiles.ForEach(System.IO.File.Delete);
                    TempFiles.Clear();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from members reached by reflection arrive wrapped, so the inner one
                // is kept to show the real failure.
                error = ex is TargetInvocationException { InnerException: not null } wrapped ? wrapped.InnerException : ex;
            }
            finally
            {
                done.Set();
            }
        });
        // Blocks the test thread until the body has finished, then rethrows its failure with the
        // original stack trace.
        done.Wait();
        if (error != null)
            ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>
    /// Processes messages for a fixed time, since the condition is never true.
    /// </summary>
    public static void Pump(int milliseconds = 100) => PumpUntil(() => false, milliseconds);

    /// <summary>
    /// Checks the condition before each round of DoEvents, so it returns true at once if the
    /// condition already holds, and false once the limit has passed with it still false. The 5 ms
    /// sleep keeps the loop from spinning.
    /// </summary>
    public static bool PumpUntil(Func<bool> condition, int milliseconds = 10000)
    {
        DateTime until = DateTime.Now.AddMilliseconds(milliseconds);
        while (!condition())
        {
            if (DateTime.Now > until)
                return false;
            Application.DoEvents();
            Thread.Sleep(5);
        }
        return true;
    }

    public static T Get<T>(this object target, string name)
    {
        // Walks up the base types with DeclaredOnly because private members of a base class are
        // not found through the derived type; at each level a field wins over a property.
        for (Type type = target.GetType(); type != null; type = type.BaseType)
        {
            if (type.GetField(name, Members | BindingFlags.DeclaredOnly) is FieldInfo field)
                return (T)field.GetValue(target);
            if (type.GetProperty(name, Members | BindingFlags.DeclaredOnly) is PropertyInfo property)
                return (T)property.GetValue(target);
        }
        // Reached only when no type in the chain declares the name.
        throw new MissingMemberException(target.GetType().Name, name);
    }

    public static void Set(this object target, string name, object value)
    {
        // Unlike Get, this looks only at members visible on the runtime type, field first and then
        // property.
        if (target.GetType().GetField(name, Members) is FieldInfo field)
            field.SetValue(target, value);
        else
            target.GetType().GetProperty(name, Members).SetValue(target, value);
    }

    public static object Call(this object target, string name, params object[] args)
    {
        try
        {
            // Looks up the method by name only, so it must not be overloaded; the arguments are
            // passed as given.
            return target.GetType().GetMethod(name, Members).Invoke(target, args);
        }
        catch (TargetInvocationException ex)
        {
            // Rethrows the inner exception with its own stack, so the throw after it is never
            // reached.
            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
    }

    public static IList Frames(this Form1 form) => form.Get<IList>("frames");

    /// <summary>
    /// The current frame is the entry of frames at the currentFrame index.
    /// </summary>
    public static object CurrentFrame(this Form1 form) => form.Frames()[form.Get<int>("currentFrame")];

    public static IList Layers(this object frame) => frame.Get<IList>("Layers");

    public static IList Animations(this Form1 form) => form.Get<IList>("animations");

    /// <summary>Every control under root whose Text is text, in tree order.</summary>
    public static T Find<T>(this Control root, string text) where T : Control =>
        Descendants(root).OfType<T>().First(c => c.Text == text);

    /// <summary>
    /// Depth-first, each parent before its children, which gives Find its tree order.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<Control> Descendants(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (Control inner in Descendants(child))
                yield return inner;
        }
    }

    /// <summary>
    /// Matches the button's displayed text exactly, so callers translate the text when the language
    /// matters.
    /// </summary>
    public static void Press(this Form1 form, string buttonText) => form.Find<Button>(buttonText).PerformClick();

    /// <summary>
    /// Timers started by WhenDialog and disposed by WithForm.
    /// </summary>
    private static readonly System.Collections.Generic.List<System.Windows.Forms.Timer> Answering = new();

    /// <summary>Answers the next dialogs that open over the window, one answer per new dialog, from a timer that runs inside their modal loops.</summary>
    public static void WhenDialog(params Action<Form>[] answers)
    {
        // A Windows Forms timer ticks on the UI thread, and its ticks are dispatched inside a
        // modal dialog's message loop, which is how answers run while Press is blocked.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        var answered = new System.Collections.Generic.List<Form>();
        timer.Tick += (_, _) =>
        {
            // Takes the most recently opened visible form, other than the main window, that has
            // not been answered yet.
            Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f is not Form1 && f.Visible && !answered.Contains(f));
            if (dialog == null)
                return;
            answered.Add(dialog);
            // Stops once every answer has a dialog, so later dialogs are left alone.
            if (answered.Count == answers.Length)
                timer.Stop();
            // Answers are used in order, so the nth new dialog gets the nth answer.
            answers[answered.Count - 1](dialog);
        };
        Answering.Add(timer);
        timer.Start();
    }

    /// <summary>
    /// Reads the message box form's own msgbox_text field.
    /// </summary>
    public static string MessageText(Form box) => box.Get<string>("msgbox_text");

    /// <summary>Types a path into Mono's open or save file dialog and presses its Open / Save button.</summary>
    public static void ChooseFile(Form dialog, string path)
    {
        // The dialog form keeps its FileDialog in an owner field; the path is typed into that
        // dialog's name box and its Open or Save button is pressed.
        var owner = dialog.Get<FileDialog>("owner");
        owner.Get<ComboBox>("fileNameComboBox").Text = path;
        owner.Get<Button>("openSaveButton").PerformClick();
    }

    public static void ChooseColor(Form dialog, Color color)
    {
        dialog.Get<ColorDialog>("owner").Color = color;
        // Setting DialogResult on a modal form closes it with OK, so the caller sees the chosen
        // colour.
        dialog.DialogResult = DialogResult.OK;
    }

    /// <summary>The preview image's pixel at canvas point (x, y).</summary>
    public static Color PreviewPixel(this Form1 form, double x, double y)
    {
        // Converts canvas coordinates to preview pixels by truncating, whereas Mouse rounds.
        double scale = form.Get<double>("previewScale");
        return ((Bitmap)form.Get<PictureBox>("preview").Image).GetPixel((int)(x * scale), (int)(y * scale));
    }

    public static string Status(this Form1 form) => form.Get<ToolStripStatusLabel>("status").Text;

    private static readonly System.Collections.Generic.List<string> TempFiles = new();

    /// <summary>A new path in the temp folder; WithForm deletes the file after its body.</summary>
    public static string TempPath(string extension)
    {
        // A GUID in N format makes each name unique per call.
        string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"obridex-{Guid.NewGuid():N}{extension}");
        TempFiles.Add(path);
        return path;
    }

    /// <summary>A PNG of one colour in the temp folder.</summary>
    public static string Png(Color color, int width = 40, int height = 20)
    {
        string path = TempPath(".png");
        using var bitmap = new Bitmap(width, height);
        using (var g = Graphics.FromImage(bitmap))
            g.Clear(color);
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return path;
    }

    /// <summary>A 20 x 10 blue SVG in the temp folder.</summary>
    public static string Svg()
    {
        string path = TempPath(".svg");
        System.IO.File.WriteAllText(path, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"20\" height=\"10\"><rect width=\"20\" height=\"10\" fill=\"#0000FF\"/></svg>");
        return path;
    }

    /// <summary>Runs open, answering first the dialogs before and then a message box, and returns the message box's text.</summary>
    public static string MessageBoxText(Action open, params Action<Form>[] before)
    {
        string text = null;
        // The message box answer goes after the answers in before, so it handles the first dialog
        // opened once those are used up, storing the text and closing the box; text stays null if
        // no such box opens.
        WhenDialog(before.Append(box => { text = MessageText(box); box.Close(); }).ToArray());
        open();
        return text;
    }

    /// <summary>
    /// Single requires exactly one item with the text.
    /// </summary>
    public static void ClickItem(this ToolStrip menu, string text) => menu.Items.Cast<ToolStripItem>().Single(i => i.Text == text).PerformClick();

    /// <summary>Chooses "Custom Size..." in the BANNER SIZE box and answers CustomSizeDialog with width x height.</summary>
    public static void ChooseCustomSize(this Form1 form, int width, int height)
    {
        WhenDialog(d =>
        {
            // The first two NumericUpDown controls placed directly on the dialog are taken as
            // width and height, in that order.
            var n = d.Controls.OfType<NumericUpDown>().ToArray();
            (n[0].Value, n[1].Value) = (width, height);
            ((Button)d.AcceptButton).PerformClick();
        });
        // The item is matched through BeldevexLanguage.T, so the selection works in the current
        // language.
        form.Get<ComboBox>("bannerSize").SelectedItem = BeldevexLanguage.T("Custom Size...");
    }

    /// <summary>Add Image: chooses the file, then places it with ImagePlacementDialog.</summary>
    public static void AddImage(this Form1 form, string path, int x, int y, int width, int height)
    {
        // Two answers: the file dialog first, then the placement dialog, whose first four
        // NumericUpDown controls take x, y, width and height.
        WhenDialog(d => ChooseFile(d, path), d =>
        {
            var n = d.Controls.OfType<NumericUpDown>().ToArray();
            (n[0].Value, n[1].Value, n[2].Value, n[3].Value) = (x, y, width, height);
            ((Button)d.AcceptButton).PerformClick();
        });
        form.Press(BeldevexLanguage.T("Add Image"));
    }

    public static void AnswerText(Form dialog, string text, decimal x, decimal y, decimal size = 22, bool bold = false)
    {
        dialog.Get<TextBox>("textInput").Text = text;
        dialog.Get<NumericUpDown>("xInput").Value = x;
        dialog.Get<NumericUpDown>("yInput").Value = y;
        dialog.Get<NumericUpDown>("sizeInput").Value = size;
        dialog.Get<CheckBox>("boldInput").Checked = bold;
        ((Button)dialog.AcceptButton).PerformClick();
    }

    public static void AddText(this Form1 form, string text, decimal x, decimal y)
    {
        WhenDialog(d => AnswerText(d, text, x, y));
        form.Press(BeldevexLanguage.T("Add Text"));
    }

    /// <summary>Answers the Animation Effects dialog: the effect (by its stored value) and frame count, then Apply.</summary>
    public static void AnswerEffect(Form dialog, string effect, int frames, Action<Form> more = null)
    {
        // The first ComboBox holds the effects, and Pick matches each item's Value rather than its
        // shown text, so English effect names work in any language.
        Pick(dialog.Controls.OfType<ComboBox>().First(), effect);
        // The second NumericUpDown on the dialog is the frame count.
        dialog.Controls.OfType<NumericUpDown>().ElementAt(1).Value = frames;
        more?.Invoke(dialog);
        dialog.Find<Button>(BeldevexLanguage.T("Apply")).PerformClick();
    }

    /// <summary>
    /// First throws if no item has that Value.
    /// </summary>
    public static void Pick(ComboBox box, string value) =>
        box.SelectedItem = box.Items.Cast<object>().First(item => item.Get<string>("Value") == value);

    public static void Animate(this Form1 form, string effect, int frames)
    {
        WhenDialog(d => AnswerEffect(d, effect, frames));
        form.Press(BeldevexLanguage.T("Animation Effects"));
    }

    public static IList Generated(this object animation) => animation.Get<IList>("Generated");

    /// <summary>The menu that a button's Click handler shows (the ContextMenuStrip its handler holds).</summary>
    public static ContextMenuStrip ClickMenu(Control button)
    {
        // Control keeps its Click handlers in the Events list under a private static key object.
        object key = typeof(Control).GetField("ClickEvent", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        Delegate handler = button.Get<System.ComponentModel.EventHandlerList>("Events")[key];
        // There must be exactly one subscriber, and its Target is the handler's closure object.
        object closure = handler.GetInvocationList().Single().Target;
        // The closure's public fields must hold exactly one ContextMenuStrip.
        return closure.GetType().GetFields().Select(f => f.GetValue(closure)).OfType<ContextMenuStrip>().Single();
    }

    /// <summary>
    /// Calls the protected OnMouseDown, OnMouseMove or OnMouseUp with a left-button, one-click
    /// event at the canvas point, scaled and rounded to preview pixels.
    /// </summary>
    public static void Mouse(this PictureBox preview, string what, double scale, double x, double y) =>
        preview.Call("OnMouse" + what, new MouseEventArgs(MouseButtons.Left, 1, (int)Math.Round(x * scale), (int)Math.Round(y * scale), 0));
}
