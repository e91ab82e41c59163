/*
 * Collects a banner width and height as whole numbers from 1 to 1000 in a dark dialog; callers
 * read WidthValue and HeightValue once it closes.
 */
using System.Windows.Forms;

namespace ObriDex;

/// <summary>Asks for a custom banner width and height.</summary>
internal sealed class CustomSizeDialog : DarkDialog
{
    private readonly NumericUpDown widthInput;
    private readonly NumericUpDown heightInput;

    public CustomSizeDialog(int width, int height)
        : base(BeldevexLanguage.T("Custom Banner Size"), 300, 150)
    {
        // Number clamps starting sizes outside the range, so a width of 2000 opens as 1000.
        widthInput = Number(width, 1, 1000, 0, 20);
        heightInput = Number(height, 1, 1000, 0, 56);
        Controls.AddRange(new Control[]
        {
            MakeLabel(BeldevexLanguage.T("Width"), 20), widthInput,
            MakeLabel(BeldevexLanguage.T("Height"), 56), heightInput
        });
        AddOkCancel(BeldevexLanguage.T("Create"), 100);
    }

    public int WidthValue => (int)widthInput.Value;

    public int HeightValue => (int)heightInput.Value;
}
