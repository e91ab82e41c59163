/*
 * Gives derived dialogs a fixed, centred, dark frame plus builders for labelled rows and flat
 * buttons; a derived constructor passes its client size to the base, adds rows at top offsets,
 * then calls AddOkCancel, which places its buttons from that ClientSize width.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObriDex;

/// <summary>The look of the window's dialogs: Form1's dark panel and surface colours, labelled rows and flat buttons.</summary>
internal abstract class DarkDialog : Form
{
    protected static readonly Color Surface = Color.FromArgb(40, 44, 54);

    protected DarkDialog(string title, int width, int height)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(width, height);
        BackColor = Color.FromArgb(31, 35, 44);
        ForeColor = Color.White;
    }

    protected static Label MakeLabel(string text, int top)
    {
        return new Label
        {
            Text = text,
            Location = new Point(20, top + 2),
            Size = new Size(105, 24),
            ForeColor = Color.White
        };
    }

    protected static NumericUpDown Number(decimal value, int minimum, int maximum, int decimals, int top)
    {
        // Minimum and Maximum are set before Value, and the value is clamped first, because
        // NumericUpDown rejects a Value outside its range with ArgumentOutOfRangeException.
        return new NumericUpDown
        {
            Location = new Point(130, top),
            Width = 150,
            Minimum = minimum,
            Maximum = maximum,
            DecimalPlaces = decimals,
            Value = Math.Max(minimum, Math.Min(maximum, value)),
            BackColor = Surface,
            ForeColor = Color.White
        };
    }

    protected static Button MakeButton(string text, DialogResult result, int left, int top)
    {
        Button button = new Button
        {
            Text = text,
            DialogResult = result,
            Location = new Point(left, top),
            Size = new Size(96, 34),
            FlatStyle = FlatStyle.Flat,
            BackColor = Surface,
            ForeColor = Color.White,
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderColor = Color.FromArgb(75, 82, 96);
        return button;
    }

    /// <summary>Adds the OK button (AcceptButton) and T("Cancel") (CancelButton) at the foot of the dialog.</summary>
    protected void AddOkCancel(string okText, int top)
    {
        // OK's left edge is 222 pixels and Cancel's 116 pixels from the right, each 96 wide: at
        // width 300 they sit at 78 and 184, 10 apart with a 20-pixel margin.
        AcceptButton = MakeButton(okText, DialogResult.OK, ClientSize.Width - 222, top);
        CancelButton = MakeButton(BeldevexLanguage.T("Cancel"), DialogResult.Cancel, ClientSize.Width - 116, top);
        // Setting AcceptButton and CancelButton binds Enter and Esc, but the buttons only appear
        // once they are added here.
        Controls.AddRange(new Control[] { (Button)AcceptButton, (Button)CancelButton });
    }
}
