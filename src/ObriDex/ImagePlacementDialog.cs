/*
 * Suggests where an added image goes: it is scaled down to fit the canvas, never up, and centred;
 * the edited values are read back through XValue, YValue, WValue and HValue.
 */
using System;
using System.Windows.Forms;

namespace ObriDex;

/// <summary>Asks where and how large an added image is placed on the canvas; it starts with the whole image fitted and centred.</summary>
internal sealed class ImagePlacementDialog : DarkDialog
{
    private readonly NumericUpDown xInput;
    private readonly NumericUpDown yInput;
    private readonly NumericUpDown widthInput;
    private readonly NumericUpDown heightInput;

    public ImagePlacementDialog(int imageWidth, int imageHeight, int canvasWidth, int canvasHeight)
        : base(BeldevexLanguage.T("Place Image"), 300, 222)
    {
        // The scale is the smaller canvas-to-image ratio, capped at 1, and Math.Max keeps zero
        // sizes from dividing by zero; a 2000x1000 image on an 800x600 canvas gives min(0.4, 0.6)
        // = 0.4, so 800x400.
        double scale = Math.Min(1.0, Math.Min((double)canvasWidth / Math.Max(1, imageWidth), (double)canvasHeight / Math.Max(1, imageHeight)));
        int w = Math.Max(1, (int)Math.Round(imageWidth * scale));
        int h = Math.Max(1, (int)Math.Round(imageHeight * scale));

        // Integer division centres it, here at (0, 100); the range below zero lets the image be
        // placed partly off the canvas.
        xInput = Number((canvasWidth - w) / 2, -10000, 10000, 0, 20);
        yInput = Number((canvasHeight - h) / 2, -10000, 10000, 0, 56);
        widthInput = Number(w, 1, 10000, 0, 92);
        heightInput = Number(h, 1, 10000, 0, 128);
        Controls.AddRange(new Control[]
        {
            MakeLabel("X", 20), xInput,
            MakeLabel("Y", 56), yInput,
            MakeLabel(BeldevexLanguage.T("Width"), 92), widthInput,
            MakeLabel(BeldevexLanguage.T("Height"), 128), heightInput
        });
        AddOkCancel(BeldevexLanguage.T("Place"), 172);
    }

    public int XValue => (int)xInput.Value;

    public int YValue => (int)yInput.Value;

    public int WValue => (int)widthInput.Value;

    public int HValue => (int)heightInput.Value;
}
