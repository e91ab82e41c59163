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
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    private static readonly BlockingCollection<Action> Work = new();

    [ModuleInitializer]
    internal static void LoadNativeLibraries() => Program.LoadNativeLibraries();

    static Ui()
    {
        var thread = new Thread(() =>
        {
            foreach (Action action in Work.GetConsumingEnumerable())
                action();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>Runs the body on the UI thread with a new Form1, shown, and closes it after.</summary>
    public static void WithForm(Action<Form1> body)
    {
        Exception error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try
            {
                using var form = new Form1();
                form.Show();
                Pump();
                try
                {
                    body(form);
                }
                finally
                {
                    form.Close();
                }
            }
            catch (Exception ex)
            {
                error = ex is TargetInvocationException { InnerException: not null } wrapped ? wrapped.InnerException : ex;
            }
            finally
            {
                done.Set();
            }
        });
        done.Wait();
        if (error != null)
            ExceptionDispatchInfo.Capture(error).Throw();
    }

    public static void Pump(int milliseconds = 100) => PumpUntil(() => false, milliseconds);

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
        for (Type type = target.GetType(); type != null; type = type.BaseType)
        {
            if (type.GetField(name, Members | BindingFlags.DeclaredOnly) is FieldInfo field)
                return (T)field.GetValue(target);
            if (type.GetProperty(name, Members | BindingFlags.DeclaredOnly) is PropertyInfo property)
                return (T)property.GetValue(target);
        }
        throw new MissingMemberException(target.GetType().Name, name);
    }

    public static void Set(this object target, string name, object value)
    {
        if (target.GetType().GetField(name, Members) is FieldInfo field)
            field.SetValue(target, value);
        else
            target.GetType().GetProperty(name, Members).SetValue(target, value);
    }

    public static object Call(this object target, string name, params object[] args)
    {
        try
        {
            return target.GetType().GetMethod(name, Members).Invoke(target, args);
        }
        catch (TargetInvocationException ex)
        {
            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
    }

    public static IList Frames(this Form1 form) => form.Get<IList>("frames");

    public static object CurrentFrame(this Form1 form) => form.Frames()[form.Get<int>("currentFrame")];

    public static IList Layers(this object frame) => frame.Get<IList>("Layers");

    public static IList Animations(this Form1 form) => form.Get<IList>("animations");

    /// <summary>Every control under root whose Text is text, in tree order.</summary>
    public static T Find<T>(this Control root, string text) where T : Control =>
        Descendants(root).OfType<T>().First(c => c.Text == text);

    public static System.Collections.Generic.IEnumerable<Control> Descendants(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (Control inner in Descendants(child))
                yield return inner;
        }
    }

    public static void Press(this Form1 form, string buttonText) => form.Find<Button>(buttonText).PerformClick();

    /// <summary>Answers the next dialog that opens over the window, from a timer that runs inside its modal loop.</summary>
    public static void WhenDialog(Action<Form> answer)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f is not Form1 && f.Visible);
            if (dialog == null)
                return;
            timer.Stop();
            timer.Dispose();
            answer(dialog);
        };
        timer.Start();
    }

    public static string MessageText(Form box) => box.Get<string>("msgbox_text");

    /// <summary>Types a path into Mono's open or save file dialog and presses its Open / Save button.</summary>
    public static void ChooseFile(Form dialog, string path)
    {
        var owner = dialog.Get<FileDialog>("owner");
        owner.Get<ComboBox>("fileNameComboBox").Text = path;
        owner.Get<Button>("openSaveButton").PerformClick();
    }

    public static void ChooseColor(Form dialog, Color color)
    {
        dialog.Get<ColorDialog>("owner").Color = color;
        dialog.DialogResult = DialogResult.OK;
    }
}
