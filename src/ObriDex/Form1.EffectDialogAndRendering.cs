/*
 * Builds the modal Animation Effects dialog for the selected layer and renders frames to bitmaps
 * for the on-screen preview. The dialog seeds its controls from an existing AnimationRecord or
 * from defaults, then hands every control to an AnimationDialogContext whose handlers react to
 * effect changes, colour choice, Apply and Cancel. Rendering runs from UpdatePreviewImage, which
 * fills each frame's PreviewCache through RenderFrame at 4x supersampling; InvalidateCurrentFrame
 * drops that cache. RenderFrame draws the base image and an optional animated gradient, then for
 * each layer calls RenderLayerBitmap, ApplyLayerPixelEffects, the shadow and glow passes and a
 * final opacity draw, all inside one rotation transform. The shared state is frames, currentFrame,
 * selectedLayer, previewScale, CW, CH and the preview control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using ImageMagick;

using Drawing2D = System.Drawing.Drawing2D;

namespace ObriDex
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Opens the effect dialog for the selected layer of the current frame. A non-null editing
        /// record prefills every control from its values; otherwise the control defaults are used.
        /// The dialog's title also depends on which of the two cases applies.
        /// </summary>
        private void ShowAnimationEffects(AnimationRecord? editing = null)
        {
            // With no frames there is no layer to animate, so only a status message is shown.
            if (frames.Count == 0) { SetStatus(T("No frame available")); return; }
            // selectedLayer must index a layer of the current frame; a negative or stale index
            // shows an information box instead of the dialog.
            if (selectedLayer < 0 || selectedLayer >= frames[currentFrame].Layers.Count)
            {
                MessageBox.Show(T("Select an image or text layer first."), T("Animation Effects"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Disposing through using runs after ShowDialog returns, so the dialog and its child
            // controls are released once it closes.
            using var dialog = new Form
            {
                Text = editing == null ? T("Animation Effects") : T("Edit Animation Effect"),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ClientSize = new Size(540, 690),
                BackColor = panel,
                ForeColor = Color.White
            };

            var effectLabel = new Label { Text = T("Effect"), Location = new Point(24, 24), Size = new Size(120, 24), ForeColor = Color.White };
            var effect = new ComboBox { Location = new Point(160, 22), Width = 350, DropDownStyle = ComboBoxStyle.DropDownList };
            // These English names are the stored keys. Each LocalizedChoice pairs a key with its
            // translated display text, and the items are added in array order, so an index in this
            // array is also the combo box index.
            string[] effects = { "Fade In", "Fade Out", "Slide", "Zoom In", "Zoom Out", "Pan", "Bounce", "Pulse", "Shake / Vibrate", "Spin / Rotate", "Blink / Flash", "Color Pulse", "Glow Pulse", "Drop Shadow", "Text Reveal", "Typewriter", "Marquee / Scroll", "Wipe Reveal", "Crossfade", "Path Movement", "Swing", "Float", "Jitter", "Blur In / Blur Out", "Grayscale -> Color", "Brightness / Contrast transition", "Hue Shift", "Background Gradient Animation" };
            foreach (var e in effects) effect.Items.Add(new LocalizedChoice(e, T(e)));
            string initialEffect = editing?.Effect ?? "Fade In";
            // Array.IndexOf gives -1 for an effect name not in the list. Setting -1 leaves nothing
            // selected, so the next line falls back to index 0, "Fade In".
            effect.SelectedIndex = Array.IndexOf(effects, initialEffect);
            if (effect.SelectedIndex < 0) effect.SelectedIndex = 0;

            var directionLabel = new Label { Text = T("Direction"), Location = new Point(24, 66), Size = new Size(120, 24), ForeColor = Color.White };
            var direction = new ComboBox { Location = new Point(160, 64), Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
            string[] directions = { "Left", "Right", "Up", "Down" };
            foreach (var d in directions) direction.Items.Add(new LocalizedChoice(d, T(d)));
            string initialDirection = editing?.Direction ?? "Left";
            direction.SelectedIndex = Array.IndexOf(directions, initialDirection);
            if (direction.SelectedIndex < 0) direction.SelectedIndex = 0;

            var speedLabel = new Label { Text = T("Speed (%)"), Location = new Point(24, 108), Size = new Size(120, 24), ForeColor = Color.White };
            // Saved values are clamped before they are assigned, because NumericUpDown throws if
            // Value is outside Minimum..Maximum. For example, a stored 1000 becomes 500.
            var speed = new NumericUpDown { Location = new Point(160, 106), Width = 110, Minimum = 10, Maximum = 500, Increment = 10, Value = Math.Clamp(editing?.SpeedMs ?? 100, 10, 500) };

            var frameLabel = new Label { Text = T("Frames"), Location = new Point(290, 108), Size = new Size(80, 24), ForeColor = Color.White };
            // Frame count stays between 2 and 240. A stored 1 opens as 2.
            var frameCount = new NumericUpDown { Location = new Point(400, 106), Width = 110, Minimum = 2, Maximum = 240, Value = Math.Clamp(editing?.FrameCount ?? 10, 2, 240) };

            var repeatLabel = new Label { Text = T("Repeat"), Location = new Point(24, 150), Size = new Size(120, 24), ForeColor = Color.White };
            var repeatCount = new NumericUpDown { Location = new Point(160, 148), Width = 110, Minimum = 1, Maximum = 100, Value = Math.Clamp(editing?.RepeatCount ?? 1, 1, 100) };
            var repeatHint = new Label { Text = T("1 = Once"), Location = new Point(290, 150), Size = new Size(100, 24), ForeColor = Color.Gray };

            // When no record is being edited, the layer's current X and Y become the default Stop
            // X and Stop Y, so a new effect starts out ending where the layer already is.
            var layer = frames[currentFrame].Layers[selectedLayer];
            var endXLabel = new Label { Text = T("Stop X"), Location = new Point(24, 192), Size = new Size(120, 24), ForeColor = Color.White };
            // The float position is cast to decimal for the control and clamped to ±10000 with one
            // decimal place.
            var endX = new NumericUpDown { Location = new Point(160, 190), Width = 110, Minimum = -10000, Maximum = 10000, DecimalPlaces = 1, Value = Math.Clamp((decimal)(editing?.EndX ?? layer.X), -10000, 10000) };
            var endYLabel = new Label { Text = T("Stop Y"), Location = new Point(290, 192), Size = new Size(80, 24), ForeColor = Color.White };
            var endY = new NumericUpDown { Location = new Point(400, 190), Width = 110, Minimum = -10000, Maximum = 10000, DecimalPlaces = 1, Value = Math.Clamp((decimal)(editing?.EndY ?? layer.Y), -10000, 10000) };

            var amountLabel = new Label { Text = T("Amount"), Location = new Point(24, 234), Size = new Size(120, 24), ForeColor = Color.White };
            var amount = new NumericUpDown { Location = new Point(160, 232), Width = 110, Minimum = 0, Maximum = 100, DecimalPlaces = 2, Increment = 0.25M, Value = Math.Clamp((decimal)(editing?.Amount ?? 1f), 0, 100) };

            var angleLabel = new Label { Text = T("Angle"), Location = new Point(290, 234), Size = new Size(80, 24), ForeColor = Color.White };
            var angle = new NumericUpDown { Location = new Point(400, 232), Width = 110, Minimum = -3600, Maximum = 3600, DecimalPlaces = 1, Value = Math.Clamp((decimal)(editing?.Angle ?? 360f), -3600, 3600) };

            var radiusLabel = new Label { Text = T("Radius"), Location = new Point(24, 276), Size = new Size(120, 24), ForeColor = Color.White };
            var radius = new NumericUpDown { Location = new Point(160, 274), Width = 110, Minimum = 0, Maximum = 250, DecimalPlaces = 1, Increment = 0.5M, Value = Math.Clamp((decimal)(editing?.Radius ?? 8f), 0, 250) };

            var intensityLabel = new Label { Text = T("Intensity"), Location = new Point(290, 276), Size = new Size(80, 24), ForeColor = Color.White };
            var intensity = new NumericUpDown { Location = new Point(400, 274), Width = 110, Minimum = 0, Maximum = 1, DecimalPlaces = 2, Increment = 0.05M, Value = Math.Clamp((decimal)(editing?.Intensity ?? 0.85f), 0, 1) };

            var startValueLabel = new Label { Text = T("Start Brightness"), Location = new Point(24, 318), Size = new Size(125, 24), ForeColor = Color.White };
            var startValue = new NumericUpDown { Location = new Point(160, 316), Width = 110, Minimum = 0, Maximum = 2, DecimalPlaces = 2, Increment = 0.05M, Value = Math.Clamp((decimal)(editing?.StartValue ?? 0.65f), 0, 2) };
            var endValueLabel = new Label { Text = T("End Brightness"), Location = new Point(290, 318), Size = new Size(105, 24), ForeColor = Color.White };
            var endValue = new NumericUpDown { Location = new Point(400, 316), Width = 110, Minimum = 0, Maximum = 2, DecimalPlaces = 2, Increment = 0.05M, Value = Math.Clamp((decimal)(editing?.EndValue ?? 1f), 0, 2) };

            var startScaleLabel = new Label { Text = T("Start Contrast"), Location = new Point(24, 360), Size = new Size(125, 24), ForeColor = Color.White };
            var startScale = new NumericUpDown { Location = new Point(160, 358), Width = 110, Minimum = 0, Maximum = 2, DecimalPlaces = 2, Increment = 0.05M, Value = Math.Clamp((decimal)(editing?.StartScale ?? 0.70f), 0, 2) };
            var endScaleLabel = new Label { Text = T("End Contrast"), Location = new Point(290, 360), Size = new Size(105, 24), ForeColor = Color.White };
            var endScale = new NumericUpDown { Location = new Point(400, 358), Width = 110, Minimum = 0, Maximum = 2, DecimalPlaces = 2, Increment = 0.05M, Value = Math.Clamp((decimal)(editing?.EndScale ?? 1f), 0, 2) };

            var colorLabel = new Label { Text = T("Effect Color"), Location = new Point(24, 402), Size = new Size(120, 24), ForeColor = Color.White };
            // An empty or whitespace colour in the record falls back to white.
            var secondaryColor = new TextBox { Location = new Point(160, 400), Width = 110, Text = string.IsNullOrWhiteSpace(editing?.SecondaryColor) ? "#FFFFFF" : editing!.SecondaryColor };
            var chooseColor = B(T("Choose..."), 100);
            chooseColor.Location = new Point(290, 398);

            var easingLabel = new Label { Text = T("Easing"), Location = new Point(24, 444), Size = new Size(120, 24), ForeColor = Color.White };
            var easing = new ComboBox { Location = new Point(160, 442), Width = 230, DropDownStyle = ComboBoxStyle.DropDownList };
            string[] eases = { "Linear", "Smooth", "Ease In", "Ease Out", "Ease In Out" };
            foreach (var ease in eases) easing.Items.Add(new LocalizedChoice(ease, T(ease)));
            string initialEasing = editing?.Easing ?? "Smooth";
            easing.SelectedIndex = Array.IndexOf(eases, initialEasing);
            // An unknown easing name falls back to index 1, "Smooth", which is the same default
            // used when no record is given.
            if (easing.SelectedIndex < 0) easing.SelectedIndex = 1;

            // No text is set here. The label goes into the context with the other parameter
            // controls.
            var parameterHint = new Label { Location = new Point(24, 490), Size = new Size(486, 65), ForeColor = Color.Gray, AutoSize = false };

            var apply = B(T("Apply"), 100);
            apply.Location = new Point(300, 620);
            var cancel = B(T("Cancel"), 100);
            cancel.Location = new Point(410, 620);

            // All the controls the handlers need travel in one context object, so its event
            // methods can read and update the dialog after this method has only wired them up.
            var context = new AnimationDialogContext { dialog = dialog, owner = this, editing = editing, effect = effect, directionLabel = directionLabel, direction = direction, speed = speed, frameCount = frameCount, repeatCount = repeatCount, endXLabel = endXLabel, endX = endX, endYLabel = endYLabel, endY = endY, amountLabel = amountLabel, amount = amount, angleLabel = angleLabel, angle = angle, radiusLabel = radiusLabel, radius = radius, intensityLabel = intensityLabel, intensity = intensity, startValueLabel = startValueLabel, startValue = startValue, endValueLabel = endValueLabel, endValue = endValue, startScaleLabel = startScaleLabel, startScale = startScale, endScaleLabel = endScaleLabel, endScale = endScale, colorLabel = colorLabel, secondaryColor = secondaryColor, chooseColor = chooseColor, easing = easing, parameterHint = parameterHint };
            // The handlers are attached only after the initial SelectedIndex values are set, so
            // that setup raises no EffectChanged on the context.
            effect.SelectedIndexChanged += context.EffectChanged;
            chooseColor.Click += context.ChooseColorClicked;
            apply.Click += context.ApplyClicked;
            cancel.Click += context.CancelClicked;
            // One explicit call brings the parameter controls in line with the initial effect,
            // since no change event fired during setup.
            context.UpdateParameterControls();

            dialog.Controls.AddRange(new Control[] { effectLabel, effect, directionLabel, direction, speedLabel, speed, frameLabel, frameCount, repeatLabel, repeatCount, repeatHint, endXLabel, endX, endYLabel, endY, amountLabel, amount, angleLabel, angle, radiusLabel, radius, intensityLabel, intensity, startValueLabel, startValue, endValueLabel, endValue, startScaleLabel, startScale, endScaleLabel, endScale, colorLabel, secondaryColor, chooseColor, easingLabel, easing, parameterHint, apply, cancel });
            // ShowDialog blocks until the dialog closes, with this form as owner.
            dialog.ShowDialog(this);
        }

        /// <summary>
        /// Puts b into the preview and takes ownership of it. The image it replaces is disposed
        /// unless that image is still some frame's BaseImage.
        /// </summary>
        private void SetPreviewBitmap(Bitmap b)
        {
            var old = preview.Image;
            preview.Image = b;
            // A frame's BaseImage stays in use by frames, so only other replaced images are
            // disposed here.
            if (old != null && !frames.Any(f => ReferenceEquals(old, f.BaseImage))) old.Dispose();
            preview.Invalidate();
        }

        /// <summary>
        /// Disposes and clears the current frame's rendered preview, so the next UpdatePreviewImage
        /// renders it again.
        /// </summary>
        private void InvalidateCurrentFrame()
        {
            if (frames.Count == 0) return;
            // An out-of-range currentFrame is pulled back into range. For example, with 3 frames
            // and currentFrame 5 it becomes 2, and with currentFrame -1 it becomes 0.
            if (currentFrame < 0 || currentFrame >= frames.Count) currentFrame = Math.Clamp(currentFrame, 0, frames.Count - 1);
            frames[currentFrame].PreviewCache?.Dispose();
            frames[currentFrame].PreviewCache = null;
        }

        private void UpdatePreviewImage()
        {
            if (frames.Count == 0) return;
            if (currentFrame < 0 || currentFrame >= frames.Count) currentFrame = Math.Clamp(currentFrame, 0, frames.Count - 1);

            var frame = frames[currentFrame];
            // Renders only on a cache miss: 4x supersampling, skipLayer -1 (no layer index equals
            // it, so all layers are drawn) and preview scale.
            frame.PreviewCache ??= RenderFrame(frame, 4, -1, true);
            // The preview gets a copy because SetPreviewBitmap disposes the image it replaces, and
            // that must never be the cache itself.
            SetPreviewBitmap(new Bitmap(frame.PreviewCache));
        }

        /// <summary>
        /// Computes a layer's box in canvas units. Image layers use their stored size; every other
        /// type is measured as its text in its font. Position is rounded, and width and height are
        /// at least 1.
        /// </summary>
        private Rectangle LayerBounds(LayerData l)
        {
            if (l.Type == "image")
                return new Rectangle((int)Math.Round(l.X), (int)Math.Round(l.Y), Math.Max(1, l.Width), Math.Max(1, l.Height));
            // A 1x1 bitmap exists only to obtain a Graphics that MeasureString can use.
            using var probe = new Bitmap(1, 1);
            using var g = Graphics.FromImage(probe);
            using var font = new Font(l.FontName, Math.Max(1, l.FontSize), l.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
            var size = g.MeasureString(l.Text, font);
            // Measured sizes round up. For example, 37.2 by 14.01 pixels becomes 38 by 15.
            return new Rectangle((int)Math.Round(l.X), (int)Math.Round(l.Y), Math.Max(1, (int)Math.Ceiling(size.Width)), Math.Max(1, (int)Math.Ceiling(size.Height)));
        }

        /// <summary>
        /// Saves the Graphics state and, for a non-zero rotation, rotates about the centre of the
        /// layer's box scaled to the target resolution. The caller must pass the returned state to
        /// Restore so the rotation does not leak onto later drawing.
        /// </summary>
        private Drawing2D.GraphicsState BeginLayerRotation(Graphics g, LayerData l, float scale)
        {
            var state = g.Save();
            // Rotations within 0.001 degrees are treated as none, and the transform is left
            // untouched.
            if (Math.Abs(l.Rotation) > 0.001f)
            {
                var b = LayerBounds(l);
                // Example: bounds (10, 20, 40, 30) at scale 2 give a centre of (60, 70).
                float cx = (b.Left + b.Width / 2f) * scale;
                float cy = (b.Top + b.Height / 2f) * scale;
                g.TranslateTransform(cx, cy);
                g.RotateTransform(l.Rotation);
                g.TranslateTransform(-cx, -cy);
            }
            return state;
        }

        private byte[] BitmapToPngBytes(Bitmap bitmap)
        {
            using var ms = new MemoryStream();
            // PNG keeps the alpha channel when the bitmap is handed to ImageMagick.
            bitmap.Save(ms, ImageFormat.Png);
            return ms.ToArray();
        }

        private Bitmap BitmapFromBase64(string base64)
        {
            // GDI+ needs its source stream while an Image from FromStream is alive, so the pixels
            // are copied into a new Bitmap before the stream is disposed.
            using var ms = new MemoryStream(Convert.FromBase64String(base64));
            using var img = Image.FromStream(ms);
            return new Bitmap(img);
        }

        private Bitmap MagickToBitmap(MagickImage image)
        {
            // Png32 keeps an 8-bit alpha channel through the conversion back to GDI+.
            using var ms = new MemoryStream(image.ToByteArray(MagickFormat.Png32));
            using var img = Image.FromStream(ms);
            return new Bitmap(img);
        }

        /// <summary>
        /// Always returns a new bitmap that the caller must dispose, even when no effect applies.
        /// Blur, grayscale, brightness/contrast and hue shift run in that order in one ImageMagick
        /// image.
        /// </summary>
        private Bitmap ApplyLayerPixelEffects(Bitmap source, LayerData l)
        {
            // Every setting within 0.01 of neutral means a plain copy, with no PNG round trip
            // through ImageMagick.
            if (l.BlurRadius <= 0.01f && Math.Abs(l.Grayscale) <= 0.01f
                && Math.Abs(l.Brightness - 1f) <= 0.01f && Math.Abs(l.Contrast - 1f) <= 0.01f
                && Math.Abs(l.HueShift) <= 0.01f)
                return new Bitmap(source);
            using var image = new MagickImage(BitmapToPngBytes(source));
            if (l.BlurRadius > 0.01f)
            {
                double r = Math.Max(0.1, l.BlurRadius);
                // The sigma is half the radius. For example, BlurRadius 6 blurs with radius 6 and
                // sigma 3.
                image.Blur(r, r / 2);
            }
            // A partial grayscale lays a gray copy over the colour image with its alpha scaled by
            // the amount. For example, 0.4 draws the gray version at 40% of its alpha.
            if (l.Grayscale > 0.01f)
            {
                float g = Math.Clamp(l.Grayscale, 0f, 1f);
                // At 0.999 or above, a full grayscale is applied directly.
                if (g >= 0.999f) image.Grayscale();
                else
                {
                    using var color = image.Clone();
                    using var gray = image.Clone();
                    gray.Grayscale();
                    gray.Alpha(AlphaOption.On);
                    // Multiplying only the Alpha channel fades the gray copy without changing its
                    // tones.
                    gray.Evaluate(Channels.Alpha, EvaluateOperator.Multiply, g);
                    color.Composite(gray, CompositeOperator.Over);
                    // Reading the composite's bytes replaces the working image's pixels with the
                    // blended result.
                    image.Read(color.ToByteArray(MagickFormat.Png32));
                }
            }
            if (Math.Abs(l.Brightness - 1f) > 0.01f || Math.Abs(l.Contrast - 1f) > 0.01f)
            {
                // The 0..2 factors become ImageMagick percentages around 0. For example,
                // Brightness 1.3 gives +30% and Contrast 0.5 gives -50%.
                double b = (Math.Clamp(l.Brightness, 0f, 2f) - 1) * 100d;
                double c = (Math.Clamp(l.Contrast, 0f, 2f) - 1) * 100d;
                image.BrightnessContrast(new Percentage(b), new Percentage(c));
            }
            if (Math.Abs(l.HueShift) > 0.01f)
            {
                // ImageMagick Modulate requires a saturation argument together with hue; 100%
                // preserves the layer's existing saturation so the Hue Shift control remains independent.
                double hue = (l.HueShift % 360d + 360d) % 360d;
                // The wrapped angle maps linearly onto 100..300 percent. For example, HueShift 90
                // gives 150, and -90 wraps to 270 and gives 250.
                double hueSetpoint = 100d + hue / 360d * 200d;
                image.Modulate(new Percentage(100), new Percentage(100), new Percentage(hueSetpoint));
            }
            return MagickToBitmap(image);
        }

        /// <summary>
        /// Builds a same-size silhouette in one flat colour. The output colour comes only from the
        /// source alpha, and the output alpha is the source alpha times opacity.
        /// </summary>
        private Bitmap CreateTintedAlphaBitmap(Bitmap source, Color color, float opacity)
        {
            // The result starts transparent, so areas the source leaves transparent stay
            // transparent.
            var result = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppPArgb);

            using var g = Graphics.FromImage(result);
            using var attrs = new ImageAttributes();

            float r = color.R / 255f;
            float gr = color.G / 255f;
            float b = color.B / 255f;

            // The colour rows are zero, so the source RGB is ignored. Example: tint #FF8000 at
            // opacity 0.5 turns an opaque pixel into R 1, G about 0.5, B 0, A 0.5, and a
            // half-transparent pixel into R 0.5, G about 0.25, A 0.25.
            var matrix = new ColorMatrix
            {
                Matrix00 = 0f, Matrix01 = 0f, Matrix02 = 0f, Matrix03 = 0f,
                Matrix10 = 0f, Matrix11 = 0f, Matrix12 = 0f, Matrix13 = 0f,
                Matrix20 = 0f, Matrix21 = 0f, Matrix22 = 0f, Matrix23 = 0f,

                // Preserve source alpha and tint the color channels.
                Matrix30 = r,
                Matrix31 = gr,
                Matrix32 = b,
                Matrix33 = Math.Clamp(opacity, 0f, 1f),

                Matrix44 = 1f
            };

            attrs.SetColorMatrix(matrix);

            g.DrawImage(source,
                new Rectangle(0, 0, result.Width, result.Height),
                0, 0, source.Width, source.Height,
                GraphicsUnit.Pixel,
                attrs);

            return result;
        }

        /// <summary>
        /// Draws the layer's shadow under it. The layer is turned into a tinted silhouette,
        /// optionally blurred, and drawn at the shadow offset. Nothing is drawn when the shadow is
        /// off or nearly transparent.
        /// </summary>
        private void DrawLayerShadow(Graphics g, Bitmap layerBitmap, RectangleF dest, LayerData l, float scale)
        {
            if (!l.ShadowEnabled || l.ShadowOpacity <= 0.001f) return;

            Color shadowColor;
            // FromHtml throws on colour strings it cannot parse, so such a value draws a black
            // shadow.
            try { shadowColor = ColorTranslator.FromHtml(l.ShadowColor); }
            catch { shadowColor = Color.Black; }

            using var tinted = CreateTintedAlphaBitmap(layerBitmap, shadowColor, l.ShadowOpacity);
            Bitmap shadowBitmap;
            if (l.ShadowBlur > 0.01f)
            {
                using var shadowImage = new MagickImage(BitmapToPngBytes(tinted));
                // Blur and offset are multiplied by scale so the shadow keeps its look at
                // supersampled resolution. For example, ShadowBlur 3 at scale 4 gives radius 12
                // and sigma 6.
                double radius = Math.Max(0.1, l.ShadowBlur * scale);
                shadowImage.Blur(radius, radius / 2.0);
                shadowBitmap = MagickToBitmap(shadowImage);
            }
            else shadowBitmap = new Bitmap(tinted);

            // The using block disposes whichever bitmap either branch produced.
            using (shadowBitmap)
            {
                var shadowDest = new RectangleF(
                    dest.X + l.ShadowOffsetX * scale,
                    dest.Y + l.ShadowOffsetY * scale,
                    dest.Width,
                    dest.Height);

                // Opacity is already in the silhouette's alpha, so it is drawn at full strength.
                DrawImageWithOpacity(g, shadowBitmap, shadowDest, 1f);
            }
        }

        /// <summary>
        /// Draws a blurred, tinted halo around the layer. The halo is padded so the blur can spread
        /// past the layer's edges.
        /// </summary>
        private void DrawLayerGlow(Graphics g, Bitmap layerBitmap, RectangleF dest, LayerData l, float scale)
        {
            if (!l.GlowEnabled || l.GlowOpacity <= 0.001f) return;

            Color glowColor;
            try { glowColor = ColorTranslator.FromHtml(l.GlowColor); }
            catch { glowColor = Color.White; }

            // The padding is twice the scaled radius, at least 2. For example, GlowRadius 5 at
            // scale 4 gives 40 pixels on each side.
            int pad = Math.Max(2, (int)Math.Ceiling(Math.Max(1f, l.GlowRadius) * scale * 2f));

            using var tinted = CreateTintedAlphaBitmap(layerBitmap, glowColor, l.GlowOpacity);
            using var padded = new Bitmap(tinted.Width + pad * 2, tinted.Height + pad * 2, PixelFormat.Format32bppPArgb);

            using (var pg = Graphics.FromImage(padded))
            {
                pg.CompositingMode = Drawing2D.CompositingMode.SourceOver;
                pg.CompositingQuality = Drawing2D.CompositingQuality.HighQuality;
                pg.InterpolationMode = Drawing2D.InterpolationMode.HighQualityBicubic;
                pg.SmoothingMode = Drawing2D.SmoothingMode.HighQuality;
                pg.PixelOffsetMode = Drawing2D.PixelOffsetMode.HighQuality;
                // The silhouette goes into the middle of the padded bitmap, leaving a transparent
                // margin of pad pixels.
                pg.DrawImage(tinted, new Rectangle(pad, pad, tinted.Width, tinted.Height));
            }

            using var glowImage = new MagickImage(BitmapToPngBytes(padded));
            double radius = Math.Max(0.1, l.GlowRadius * scale);
            glowImage.Blur(radius, radius / 2.0);
            using var glowBitmap = MagickToBitmap(glowImage);

            // The destination grows by pad on every side so the centred silhouette lines up with
            // dest at about one bitmap pixel per unit.
            var glowDest = new RectangleF(
                dest.X - pad,
                dest.Y - pad,
                dest.Width + pad * 2,
                dest.Height + pad * 2);

            DrawImageWithOpacity(g, glowBitmap, glowDest, 1f);
        }
        /// <summary>
        /// Draws an image into dest with its alpha scaled by opacity, clamped to 0..1.
        /// </summary>
        private void DrawImageWithOpacity(Graphics g, Image image, RectangleF dest, float opacity)
        {
            opacity = Math.Clamp(opacity, 0f, 1f);
            // Near-full opacity takes the plain DrawImage path with no colour matrix.
            if (opacity >= 0.999f)
            {
                g.DrawImage(image, dest);
                return;
            }

            using var attrs = new System.Drawing.Imaging.ImageAttributes();
            var matrix = new System.Drawing.Imaging.ColorMatrix
            {
                Matrix00 = 1f,
                Matrix11 = 1f,
                Matrix22 = 1f,
                Matrix33 = opacity,
                Matrix44 = 1f
            };
            attrs.SetColorMatrix(matrix);
            // The overload taking ImageAttributes needs an integer Rectangle, so this path rounds
            // dest.
            var r = Rectangle.Round(dest);
            g.DrawImage(image, r, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attrs);
        }

        /// <summary>
        /// Draws one layer directly at previewScale, without the pixel effects, shadow or glow that
        /// RenderFrame applies. It uses the same rotation about the layer's centre.
        /// </summary>
        private void DrawLiveLayer(Graphics g, LayerData l)
        {
            var previousRotation = BeginLayerRotation(g, l, (float)previewScale);
            try
            {
                if (l.Type == "image")
                {
                    var b = LayerBounds(l);
                    var dest = new RectangleF((float)(b.X * previewScale), (float)(b.Y * previewScale), (float)(b.Width * previewScale), (float)(b.Height * previewScale));

                    // SVG layers are rasterised on every call at the scaled box size. Any failure
                    // in decoding or rasterising skips the layer silently.
                    if (!string.IsNullOrWhiteSpace(l.SvgBase64))
                    {
                        try
                        {
                            var svgBytes = Convert.FromBase64String(l.SvgBase64);
                            var settings = new MagickReadSettings
                            {
                                Format = MagickFormat.Svg,
                                Width = (uint)Math.Max(1, (int)Math.Round(b.Width * previewScale)),
                                Height = (uint)Math.Max(1, (int)Math.Round(b.Height * previewScale))
                            };

                            using var vector = new MagickImage(svgBytes, settings);
                            using var ms = new MemoryStream(vector.ToByteArray(MagickFormat.Png32));
                            using var img = Image.FromStream(ms);
                            using var bmp = new Bitmap(img);
                            DrawImageWithOpacity(g, bmp, dest, l.Opacity);
                        }
                        catch { }
                    }
                    else if (l.CachedImage != null)
                    {
                        DrawImageWithOpacity(g, l.CachedImage, dest, l.Opacity);
                    }
                }
                else if (l.Type == "text")
                {
                    using var font = new Font(l.FontName, Math.Max(1, l.FontSize * (float)previewScale), l.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
                    // Opacity becomes the brush alpha. For example, 0.5 gives 128.
                    using var br = new SolidBrush(Color.FromArgb((int)Math.Round(255f * Math.Clamp(l.Opacity, 0f, 1f)), ColorTranslator.FromHtml(l.Color)));
                    string displayedText = l.Text;
                    if (l.RevealProgress < 0.999f)
                    {
                        // The reveal shows a rounded share of the characters. For example, 10
                        // characters at 0.46 rounds to 5.
                        int characters = Math.Clamp((int)Math.Round(displayedText.Length * Math.Clamp(l.RevealProgress, 0f, 1f)), 0, displayedText.Length);
                        displayedText = displayedText.Substring(0, characters);
                    }
                    g.DrawString(displayedText, font, br, l.X * (float)previewScale, l.Y * (float)previewScale);
                }
            }
            finally { g.Restore(previousRotation); }
        }

        /// <summary>
        /// Draws a frame at CW x CH (preview: at previewScale), drawn `scale` times finer and then reduced.
        /// </summary>
        private Bitmap RenderFrame(FrameData frame, int scale, int skipLayer, bool preview)
        {
            float outputScale = preview ? (float)previewScale : 1f;
            float drawScale = outputScale * Math.Max(1, scale);
            // Example: previewScale 0.5 and scale 4 give drawScale 2, so an 800x600 canvas is
            // drawn at 1600x1200 and reduced to 400x300. Sizes are at least 1 pixel.
            int width = Math.Max(1, (int)Math.Round(CW * drawScale));
            int height = Math.Max(1, (int)Math.Round(CH * drawScale));
            var canvas = new Bitmap(width, height);
            using (var g = Graphics.FromImage(canvas))
            {
                g.SmoothingMode = Drawing2D.SmoothingMode.HighQuality;
                g.InterpolationMode = Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = Drawing2D.PixelOffsetMode.HighQuality;
                // The base image is stretched over the whole working canvas.
                g.DrawImage(frame.BaseImage, new Rectangle(0, 0, width, height));

                if (frame.AnimatedGradient)
                {
                    // The gradient scrolls by twice the canvas length per unit of progress, toward
                    // the negative side for Left or Up. For example, width 800, progress 0.25 and
                    // Right give a band from x 400 to 1200.
                    bool vertical = frame.GradientDirection == "Up" || frame.GradientDirection == "Down";
                    float length = vertical ? height : width;
                    float offset = length * 2 * frame.GradientProgress * (frame.GradientDirection == "Left" || frame.GradientDirection == "Up" ? -1 : 1);
                    var start = vertical ? new PointF(0, offset) : new PointF(offset, 0);
                    var end = vertical ? new PointF(0, offset + length) : new PointF(offset + length, 0);
                    // TileFlipX mirrors the gradient beyond its band, so every part of the canvas
                    // is covered however far the band has moved.
                    using var gradient = new Drawing2D.LinearGradientBrush(start, end, ColorTranslator.FromHtml(frame.GradientStartColor), ColorTranslator.FromHtml(frame.GradientEndColor)) { WrapMode = Drawing2D.WrapMode.TileFlipX };
                    g.FillRectangle(gradient, 0, 0, width, height);
                }

                for (int i = 0; i < frame.Layers.Count; i++)
                {
                    // skipLayer lets a caller render the frame without one layer; -1 keeps all of
                    // them.
                    if (i == skipLayer) continue;
                    var l = frame.Layers[i];
                    var b = LayerBounds(l);
                    var dest = new RectangleF(b.X * drawScale, b.Y * drawScale, b.Width * drawScale, b.Height * drawScale);
                    using var layerBitmap = RenderLayerBitmap(l, b, drawScale);
                    // A null result means a non-text layer with no image or SVG data, and that
                    // layer is skipped.
                    if (layerBitmap == null) continue;
                    using var effected = ApplyLayerPixelEffects(layerBitmap, l);
                    // One rotation wraps the shadow, glow and layer, so all three turn together
                    // about the layer's centre.
                    var previousRotation = BeginLayerRotation(g, l, drawScale);
                    try
                    {
                        // Shadow first, then glow, then the layer, so the layer ends up on top of
                        // both.
                        DrawLayerShadow(g, effected, dest, l, drawScale);
                        DrawLayerGlow(g, effected, dest, l, drawScale);
                        DrawImageWithOpacity(g, effected, dest, l.Opacity);
                    }
                    finally { g.Restore(previousRotation); }
                }
            }

            // Equality holds only when the scale passed is 1 or less (Math.Max makes it 1), and
            // then the working canvas is already the output size.
            if (drawScale == outputScale) return canvas;
            using (canvas)
            {
                // The supersampled canvas is reduced with bicubic filtering into a canvas at
                // output size, and the working canvas is disposed.
                var result = new Bitmap(Math.Max(1, (int)Math.Round(CW * outputScale)), Math.Max(1, (int)Math.Round(CH * outputScale)));
                using var g = Graphics.FromImage(result);
                g.InterpolationMode = Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(canvas, new Rectangle(0, 0, result.Width, result.Height));
                return result;
            }
        }

        /// <summary>
        /// One layer at its bounds times drawScale, with RevealProgress applied: a share of the text's characters, or of the image's width.
        /// </summary>
        private Bitmap RenderLayerBitmap(LayerData l, Rectangle b, float drawScale)
        {
            // Text layers always render; other layers need SVG or base64 image data, or the caller
            // gets null.
            if (l.Type != "text" && string.IsNullOrWhiteSpace(l.SvgBase64) && string.IsNullOrWhiteSpace(l.ImageBase64)) return null;
            var bitmap = new Bitmap(Math.Max(1, (int)Math.Round(b.Width * drawScale)), Math.Max(1, (int)Math.Round(b.Height * drawScale)));
            using var g = Graphics.FromImage(bitmap);
            float reveal = Math.Clamp(l.RevealProgress, 0f, 1f);
            if (l.Type == "text")
            {
                // The substring length is the rounded share. For example, a 12-character text at
                // 0.3 shows 4 characters.
                string displayedText = reveal < 0.999f ? l.Text.Substring(0, (int)Math.Round(l.Text.Length * reveal)) : l.Text;
                using var font = new Font(l.FontName, Math.Max(1, l.FontSize * drawScale), l.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
                using var brush = new SolidBrush(ColorTranslator.FromHtml(l.Color));
                // Anti-aliased text on the transparent bitmap gives soft edges that the later
                // effects and scaling keep.
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.DrawString(displayedText, font, brush, 0, 0);
                return bitmap;
            }

            // Image reveal clips to a left-hand strip. For example, a 200-pixel-wide bitmap at 0.3
            // shows only its first 60 pixels.
            if (reveal < 0.999f) g.SetClip(new RectangleF(0, 0, bitmap.Width * reveal, bitmap.Height));
            g.InterpolationMode = Drawing2D.InterpolationMode.HighQualityBicubic;
            if (!string.IsNullOrWhiteSpace(l.SvgBase64))
            {
                // The SVG is rasterised at the bitmap's exact pixel size, so vectors are drawn at
                // drawScale and not scaled up from a smaller raster.
                var settings = new MagickReadSettings { Format = MagickFormat.Svg, Width = (uint)bitmap.Width, Height = (uint)bitmap.Height };
                using var vector = new MagickImage(Convert.FromBase64String(l.SvgBase64), settings);
                using var rasterised = MagickToBitmap(vector);
                g.DrawImage(rasterised, 0, 0, bitmap.Width, bitmap.Height);
            }
            else
            {
                // The base64 image is decoded once and kept on the layer. Later renders, and
                // DrawLiveLayer, reuse that cached bitmap.
                l.CachedImage ??= BitmapFromBase64(l.ImageBase64);
                g.DrawImage(l.CachedImage, 0, 0, bitmap.Width, bitmap.Height);
            }
            return bitmap;
        }
    }
}
