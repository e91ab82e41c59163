/*
 * A dark-themed dialog collects a text layer's text, position, font, size, bold flag and colour.
 * Called without a layer it starts from defaults: empty text at 10,10, Segoe UI at size 22, not
 * bold, black. Otherwise every field is filled from the layer's values. The caller reads the
 * entries through the read-only properties after the dialog closes.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ObriDex;

/// <summary>Asks for the text, position, font and colour of a text layer; editing starts from the layer's values.</summary>
internal sealed class TextLayerDialog : DarkDialog
{
    private readonly TextBox textInput;
    private readonly NumericUpDown xInput;
    private readonly NumericUpDown yInput;
    private readonly ComboBox fontInput;
    private readonly NumericUpDown sizeInput;
    private readonly CheckBox boldInput;
    private readonly Panel colorSwatch;

    public TextLayerDialog()
        : this(null)
    {
    }

    public TextLayerDialog(Form1.LayerData layer)
        : base(BeldevexLanguage.T(layer != null ? "Edit Text" : "Add Text"), 400, 326)
    {
        bool editing = layer != null;
        textInput = new TextBox
        {
            Location = new Point(130, 20),
            Width = 250,
            Text = editing ? layer.Text : "",
            BackColor = Surface,
            ForeColor = Color.White
        };
        // When editing, the layer's float coordinates are converted to decimal for the numeric
        // inputs. XValue and YValue convert them back to float.
        xInput = Number(editing ? (decimal)layer.X : 10, -10000, 10000, 1, 56);
        yInput = Number(editing ? (decimal)layer.Y : 10, -10000, 10000, 1, 92);
        fontInput = new ComboBox
        {
            Location = new Point(130, 128),
            Width = 250,
            DropDownStyle = ComboBoxStyle.DropDown,
            BackColor = Surface,
            ForeColor = Color.White
        };
        // The list holds the installed font family names. DropDown style also lets the user type a
        // name that is not listed, and FontName returns that text as typed.
        fontInput.Items.AddRange(FontFamily.Families.Select(family => family.Name).ToArray());
        // In edit mode the layer's font name is shown even if it is not installed.
        fontInput.Text = editing ? layer.FontName : "Segoe UI";
        sizeInput = Number(editing ? (decimal)layer.FontSize : 22, 1, 400, 0, 164);
        boldInput = new CheckBox
        {
            Location = new Point(130, 198),
            Size = new Size(150, 24),
            Text = BeldevexLanguage.T("Bold"),
            Checked = editing && layer.Bold,
            ForeColor = Color.White
        };
        // The swatch's background colour is the stored colour, and TextColor reads it from there.
        colorSwatch = new Panel
        {
            Location = new Point(130, 234),
            Size = new Size(40, 24),
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = editing ? ColorTranslator.FromHtml(layer.Color) : Color.FromArgb(0, 0, 0)
        };
        // DialogResult.None keeps this button from closing the dialog. It only opens the colour
        // picker.
        Button choose = MakeButton(BeldevexLanguage.T("Choose..."), DialogResult.None, 180, 230);
        choose.Click += ChooseColor;

        Controls.AddRange(new Control[]
        {
            MakeLabel(BeldevexLanguage.T("Text"), 20), textInput,
            MakeLabel("X", 56), xInput,
            MakeLabel("Y", 92), yInput,
            MakeLabel(BeldevexLanguage.T("Font"), 128), fontInput,
            MakeLabel(BeldevexLanguage.T("Size"), 164), sizeInput,
            MakeLabel(BeldevexLanguage.T("Style"), 198), boldInput,
            MakeLabel(BeldevexLanguage.T("Text Color"), 234), colorSwatch, choose
        });
        // The OK button reads "Apply" when editing and "Add" otherwise.
        AddOkCancel(BeldevexLanguage.T(editing ? "Apply" : "Add"), 276);
    }

    public string TextValue => textInput.Text;

    public float XValue => (float)xInput.Value;

    public float YValue => (float)yInput.Value;

    public string FontName => fontInput.Text;

    public float FontSize => (float)sizeInput.Value;

    public bool Bold => boldInput.Checked;

    public Color TextColor => colorSwatch.BackColor;

    private void ChooseColor(object sender, EventArgs e)
    {
        using ColorDialog picker = new ColorDialog { Color = colorSwatch.BackColor };
        // The swatch changes only when the picker is confirmed. Cancel keeps the previous colour.
        if (picker.ShowDialog(this) == DialogResult.OK)
            colorSwatch.BackColor = picker.Color;
    }
}
