/*
 * Holds the data types behind the editor's frames, layers, saved projects and animation records,
 * together with the mouse handling that selects, moves and resizes layers on the preview. A
 * mouse-down on the preview tests the selected layer's corner handles first and then hit-tests all
 * layers from the top. It sets shared fields such as draggingLayer, resizingLayer, dragStart and
 * resizeStartBounds, which mouse-move then reads to update the layer's X, Y, Width, Height or
 * FontSize. PreviewPaint draws the selection outline from the same state. The file also fetches up
 * to three banner images over HTTP, opens their click targets, and backs the animation dialog's
 * control enabling and apply step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ImageMagick;
using System.Text.Json;
using System.Net.Http;

namespace ObriDex
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// One layer of a frame, serialized with System.Text.Json; Type selects between image and
        /// text handling, and the layer code in this file tests for the values "image" and "text".
        /// </summary>
        internal sealed class LayerData
        {
            /// <summary>
            /// Excluded from JSON, so a saved layer carries its picture only through ImageBase64 or
            /// SvgBase64.
            /// </summary>
            [System.Text.Json.Serialization.JsonIgnore]
            public Bitmap CachedImage { get; set; } = null;
            public string Type { get; set; } = "image";
            public string ImageBase64 { get; set; } = "";
            public string SvgBase64 { get; set; } = "";
            public string Text { get; set; } = "";
            public string FontName { get; set; } = "Segoe UI";
            public float FontSize { get; set; } = 22;
            public bool Bold { get; set; }
            public float X { get; set; }
            public float Y { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
            /// <summary>
            /// Colors are kept as HTML-style hex strings, such as the "#000000" default, rather
            /// than as Color values.
            /// </summary>
            public string Color { get; set; } = "#000000";
            public float Opacity { get; set; } = 1.0f;
            public float Rotation { get; set; } = 0f;
            public float BlurRadius { get; set; } = 0f;
            public float Brightness { get; set; } = 1.0f;
            public float Contrast { get; set; } = 1.0f;
            public float Grayscale { get; set; } = 0f;
            public float HueShift { get; set; } = 0f;
            public bool GlowEnabled { get; set; } = false;
            public string GlowColor { get; set; } = "#FFFFFF";
            public float GlowRadius { get; set; } = 0f;
            public float GlowOpacity { get; set; } = 0f;
            public bool ShadowEnabled { get; set; } = false;
            public string ShadowColor { get; set; } = "#000000";
            public float ShadowOffsetX { get; set; } = 0f;
            public float ShadowOffsetY { get; set; } = 0f;
            public float ShadowBlur { get; set; } = 0f;
            public float ShadowOpacity { get; set; } = 0f;
            public float RevealProgress { get; set; } = 1f;

            /// <summary>
            /// Copies every serialized property one by one; CachedImage is not copied, so the clone
            /// starts with a null cache and shares no Bitmap with the source.
            /// </summary>
            public LayerData Clone()
            {
                return new LayerData
                {
                    Type = Type,
                    X = X,
                    Y = Y,
                    Width = Width,
                    Height = Height,
                    ImageBase64 = ImageBase64,
                    SvgBase64 = SvgBase64,
                    Text = Text,
                    FontName = FontName,
                    FontSize = FontSize,
                    Bold = Bold,
                    Color = Color,
                    Opacity = Opacity,
                    Rotation = Rotation,
                    BlurRadius = BlurRadius,
                    Brightness = Brightness,
                    Contrast = Contrast,
                    Grayscale = Grayscale,
                    HueShift = HueShift,
                    GlowEnabled = GlowEnabled,
                    GlowColor = GlowColor,
                    GlowRadius = GlowRadius,
                    GlowOpacity = GlowOpacity,
                    ShadowEnabled = ShadowEnabled,
                    ShadowColor = ShadowColor,
                    ShadowOffsetX = ShadowOffsetX,
                    ShadowOffsetY = ShadowOffsetY,
                    ShadowBlur = ShadowBlur,
                    ShadowOpacity = ShadowOpacity,
                    RevealProgress = RevealProgress
                };
            }
        }

        /// <summary>
        /// Runtime state of one frame: a base bitmap, its layers, a duration and the background
        /// gradient settings. Unlike ProjectFrame, it holds live Bitmaps rather than base64 text.
        /// </summary>
        private sealed class FrameData
        {
            public Bitmap BaseImage { get; set; }
            /// <summary>
            /// Starts null; DisposeFrameResources receives the whole FrameData when the form
            /// closes.
            /// </summary>
            public Bitmap PreviewCache { get; set; } = null;
            public List<LayerData> Layers { get; set; } = new List<LayerData>();
            public int Duration { get; set; } = 500;
            public string GradientStartColor { get; set; } = "#FFFFFF";
            public string GradientEndColor { get; set; } = "#FFFFFF";
            public string GradientDirection { get; set; } = "Left";
            public bool AnimatedGradient { get; set; } = false;
            public float GradientProgress { get; set; }
        }

        /// <summary>
        /// Paints the selection overlay on top of the preview image. It exits during playback, when
        /// nothing is selected, and when selectedLayer is past the current frame's layer list, so a
        /// stale index does not throw.
        /// </summary>
        private void PreviewPaint(object sender, PaintEventArgs e)
        {
            if (playing || selectedLayer < 0 || frames.Count == 0 || selectedLayer >= frames[currentFrame].Layers.Count) return;

            var layer = frames[currentFrame].Layers[selectedLayer];
            // While a drag or resize is under way, the moving layer is drawn live here on top of
            // the preview bitmap that mouse-down rendered.
            if (draggingLayer || resizingLayer) DrawLiveLayer(e.Graphics, layer);

            // LayerBounds is in canvas units, so each edge is multiplied by previewScale to get
            // screen pixels; at scale 2 a layer at (10,5) sized 50x20 is outlined at (20,10) sized
            // 100x40.
            Rectangle r = LayerBounds(layer);
            Rectangle sr = new Rectangle(
                (int)Math.Round(r.X * previewScale),
                (int)Math.Round(r.Y * previewScale),
                (int)Math.Round(r.Width * previewScale),
                (int)Math.Round(r.Height * previewScale));

            using (Pen pen = new Pen(Color.DodgerBlue, 2.0f))
            {
                pen.DashStyle = DashStyle.Dash;
                e.Graphics.DrawRectangle(pen, sr);

                // Handles are drawn only for image layers, though HitResizeHandle also accepts
                // text layers, so text can be resized from its corners without visible squares.
                if (layer.Type == "image")
                {
                    // The handle size is in screen pixels and does not change with previewScale;
                    // each square is centred on its corner.
                    const int handle = 10;
                    Point[] corners = {
                        new Point(sr.Left, sr.Top),
                        new Point(sr.Right, sr.Top),
                        new Point(sr.Right, sr.Bottom),
                        new Point(sr.Left, sr.Bottom)
                    };
                    foreach (var p in corners) e.Graphics.FillRectangle(Brushes.White, p.X - handle / 2, p.Y - handle / 2, handle, handle);
                    foreach (var p in corners) e.Graphics.DrawRectangle(Pens.DodgerBlue, p.X - handle / 2, p.Y - handle / 2, handle, handle);
                }
            }
        }

        /// <summary>
        /// Returns the corner index under p (0 top-left, 1 top-right, 2 bottom-right, 3
        /// bottom-left) or -1. p and the bounds are both in canvas units.
        /// </summary>
        private int HitResizeHandle(LayerData l, Point p)
        {
            if (l.Type != "image" && l.Type != "text") return -1;
            Rectangle r = LayerBounds(l);
            // The hit half-size is 6 screen pixels turned into canvas units, with at least 3
            // canvas units: at scale 0.5 it is ceil(12) = 12, while at scale 4 ceil(1.5) = 2 is
            // raised to 3.
            int hit = Math.Max(3, (int)Math.Ceiling(6.0 / previewScale));
            Point[] corners = {
                new Point(r.Left, r.Top),
                new Point(r.Right, r.Top),
                new Point(r.Right, r.Bottom),
                new Point(r.Left, r.Bottom)
            };
            // Corners are tested in order, so when a tiny layer's hit squares overlap, the lower
            // index wins.
            for (int i = 0; i < corners.Length; i++)
            {
                Rectangle hr = new Rectangle(corners[i].X - hit, corners[i].Y - hit, hit * 2, hit * 2);
                if (hr.Contains(p)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Turns a mouse position in preview pixels into canvas coordinates by dividing by
        /// previewScale and rounding, then clamps each axis to -1000..1000. For example, x = 301 at
        /// scale 1.5 gives 200.67, which rounds to 201.
        /// </summary>
        private Point CanvasPoint(MouseEventArgs e)
        {
            return new Point(
                Math.Clamp((int)Math.Round(e.X / previewScale), -1000, 1000),
                Math.Clamp((int)Math.Round(e.Y / previewScale), -1000, 1000));
        }

        /// <summary>
        /// Starts a resize or a drag. The selected layer's handles get first chance, so a handle
        /// just outside the layer's bounds still starts a resize instead of clearing the selection.
        /// </summary>
        private void PreviewMouseDown(object sender, MouseEventArgs e)
        {
            if (playing || e.Button != MouseButtons.Left || frames.Count == 0) return;
            Point p = CanvasPoint(e);
            var layers = frames[currentFrame].Layers;

            if (selectedLayer >= 0 && selectedLayer < layers.Count)
            {
                resizeHandle = HitResizeHandle(layers[selectedLayer], p);
                if (resizeHandle >= 0)
                {
                    resizingLayer = true;
                    draggingLayer = false;
                    dragStart = p;
                    // The starting bounds and font size are stored so each mouse-move scales from
                    // the original size, not from the previous step, and rounding does not build
                    // up.
                    resizeStartBounds = LayerBounds(layers[selectedLayer]);
                    resizeStartFontSize = layers[selectedLayer].FontSize;
                    // The preview is rendered again with the selected layer's index passed in
                    // before the live drawing in PreviewPaint takes over.
                    SetPreviewBitmap(RenderFrame(frames[currentFrame], 4, selectedLayer, false));
                    // Handles 0 and 2 lie on the top-left to bottom-right diagonal, and handles 1
                    // and 3 on the other.
                    preview.Cursor = resizeHandle == 0 || resizeHandle == 2 ? Cursors.SizeNWSE : Cursors.SizeNESW;
                    SetStatus(layers[selectedLayer].Type == "text" ? "Resizing text proportionately" : "Resizing image proportionately");
                    return;
                }
            }

            // The selection is cleared before the search, so a click on empty canvas leaves
            // nothing selected.
            selectedLayer = -1;
            // Searching from the last layer down picks the topmost layer when several overlap,
            // since later layers sit above earlier ones.
            for (int i = layers.Count - 1; i >= 0; i--)
            {
                Rectangle r = LayerBounds(layers[i]);
                if (r.Contains(p))
                {
                    selectedLayer = i;
                    break;
                }
            }

            if (selectedLayer >= 0)
            {
                draggingLayer = true;
                dragStart = p;
                // The layer's position is rounded to whole canvas units at the start of the drag,
                // so a fractional X or Y snaps to an integer once the drag moves it.
                layerStart = new Point((int)Math.Round(layers[selectedLayer].X), (int)Math.Round(layers[selectedLayer].Y));
                SetPreviewBitmap(RenderFrame(frames[currentFrame], 4, selectedLayer, false));
                preview.Cursor = Cursors.SizeAll;
                SetStatus("Selected " + layers[selectedLayer].Type + " layer - drag to move");
            }
            else
            {
                preview.Cursor = Cursors.Default;
            }
            // Invalidating in every case removes the old outline when the selection changed or was
            // cleared.
            preview.Invalidate();
        }

        /// <summary>
        /// Three separate jobs run in order: a cursor update when idle with a selection, then
        /// resizing, which returns early, then dragging.
        /// </summary>
        private void PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Hovering only sets the cursor to match what a press at that point would start: a
            // diagonal resize, a move, or nothing.
            if (!draggingLayer && !resizingLayer && selectedLayer >= 0 && frames.Count > 0)
            {
                Point hoverPoint = CanvasPoint(e);
                LayerData selected = frames[currentFrame].Layers[selectedLayer];
                int handle = HitResizeHandle(selected, hoverPoint);
                if (handle == 0 || handle == 2) preview.Cursor = Cursors.SizeNWSE;
                else if (handle == 1 || handle == 3) preview.Cursor = Cursors.SizeNESW;
                else if (LayerBounds(selected).Contains(hoverPoint)) preview.Cursor = Cursors.SizeAll;
                else preview.Cursor = Cursors.Default;
            }

            // A proportional resize: the corner opposite the grabbed handle stays fixed at its
            // position from resizeStartBounds.
            if (resizingLayer && selectedLayer >= 0 && frames.Count > 0)
            {
                Point p = CanvasPoint(e);
                var layer = frames[currentFrame].Layers[selectedLayer];
                int oldW = Math.Max(1, resizeStartBounds.Width);
                int oldH = Math.Max(1, resizeStartBounds.Height);
                // For left-side handles (0, 3) the width grows as the mouse moves left of the
                // fixed right edge. For right-side handles it grows to the right of the fixed left
                // edge. The top and bottom pair (0, 1) works the same way for height.
                int desiredW = resizeHandle == 0 || resizeHandle == 3 ? resizeStartBounds.Right - p.X : p.X - resizeStartBounds.Left;
                int desiredH = resizeHandle == 0 || resizeHandle == 1 ? resizeStartBounds.Bottom - p.Y : p.Y - resizeStartBounds.Top;
                // Desired sizes below 1, such as when the mouse crosses the fixed edge, are raised
                // to 1, so the layer shrinks to a minimum instead of flipping.
                double scaleW = Math.Max(1, desiredW) / (double)oldW;
                double scaleH = Math.Max(1, desiredH) / (double)oldH;
                // Whichever axis departs further from 1 sets the scale for both axes, which keeps
                // the aspect ratio. For example, start bounds (10,10,100,50) and handle 2 with the
                // mouse at (130,55) give scaleW 1.2 and scaleH 0.9; 1.2 wins, so the new size is
                // 120x60 at (10,10).
                double scale = Math.Abs(scaleW - 1.0) >= Math.Abs(scaleH - 1.0) ? scaleW : scaleH;
                // Text is resized through its font size, and its bounds are measured again
                // afterwards, because text width need not grow in exact step with the scale.
                if (layer.Type == "text")
                {
                    // At least 1 so the font size never reaches zero or below.
                    layer.FontSize = Math.Max(1, resizeStartFontSize * (float)scale);
                    Rectangle tr = LayerBounds(layer);
                    layer.X = resizeHandle == 0 || resizeHandle == 3 ? resizeStartBounds.Right - tr.Width : resizeStartBounds.Left;
                    layer.Y = resizeHandle == 0 || resizeHandle == 1 ? resizeStartBounds.Bottom - tr.Height : resizeStartBounds.Top;
                }
                else
                {
                    // Rounded and kept at 1 or more so an image layer never gets a zero size.
                    int newW = Math.Max(1, (int)Math.Round(oldW * scale));
                    int newH = Math.Max(1, (int)Math.Round(oldH * scale));
                    layer.Width = newW;
                    layer.Height = newH;
                    layer.X = resizeHandle == 0 || resizeHandle == 3 ? resizeStartBounds.Right - newW : resizeStartBounds.Left;
                    layer.Y = resizeHandle == 0 || resizeHandle == 1 ? resizeStartBounds.Bottom - newH : resizeStartBounds.Top;
                }
                preview.Invalidate();
                return;
            }

            if (!draggingLayer || selectedLayer < 0 || frames.Count == 0) return;

            // This uses the raw mouse position rather than CanvasPoint, so the drag is not rounded
            // or clamped. Algebraically it equals e.X / previewScale minus dragStart.X, the canvas
            // distance moved since mouse-down.
            double dx = (e.X - dragStart.X * previewScale) / previewScale;
            double dy = (e.Y - dragStart.Y * previewScale) / previewScale;
            var dragged = frames[currentFrame].Layers[selectedLayer];
            dragged.X = layerStart.X + (float)dx;
            dragged.Y = layerStart.Y + (float)dy;
            preview.Invalidate();
        }

        /// <summary>
        /// Fetches up to three banners, one request per slot from 1 to 3 in sequence, each from a
        /// base address read from an environment variable or a built-in default. A slot whose JSON
        /// has no "banner" or a null one, or an empty image_url, is skipped, and the loop moves on
        /// to the next slot.
        /// </summary>
        private async void LoadGBanners()
        {
            try
            {
                // Any exception, including a missing "image_url" property, a non-string value, a
                // failed download or an undecodable image, leaves the loop at once. The remaining
                // slots are not tried, and the message is shown in the status bar.
                using (var http = new HttpClient())
                {
                    for (int slot = 1; slot <= 3; slot++)
                    {
                        var json = await http.GetStringAsync((Environment.GetEnvironmentVariable("BELDEVEX_BANNER_SERVICE") ?? "https://banners.example") + "/admin-api/v1/gifstudio/banner?slot=" + slot);
                        using var doc = JsonDocument.Parse(json);

                        if (!doc.RootElement.TryGetProperty("banner", out var banner) ||
                            banner.ValueKind == JsonValueKind.Null)
                            continue;

                        string url = banner.GetProperty("image_url").GetString() ?? "";
                        // click_url is optional; when it is absent the slot stores an empty
                        // string, and OpenGBanner then ignores clicks.
                        string clickUrl = banner.TryGetProperty("click_url", out var clickElement)
                            ? clickElement.GetString() ?? ""
                            : "";

                        if (string.IsNullOrWhiteSpace(url))
                            continue;

                        byte[] bytes = await http.GetByteArrayAsync(url);
                        // The MemoryStream is not disposed but kept in gbannerStreams, because a
                        // GDI+ Image made by Image.FromStream needs its stream to stay open for
                        // the image's lifetime.
                        var ms = new MemoryStream(bytes);
                        var img = Image.FromStream(ms);
                        gbannerStreams.Add(ms);

                        // Slot numbers map one-to-one onto the three picture boxes and their
                        // click-URL fields; the loop bounds keep any other slot from reaching the
                        // final else.
                        if (slot == 1)
                        {
                            gbanner1.Image = img;
                            gbanner1ClickUrl = clickUrl;
                        }
                        else if (slot == 2)
                        {
                            gbanner2.Image = img;
                            gbanner2ClickUrl = clickUrl;
                        }
                        else
                        {
                            gbanner3.Image = img;
                            gbanner3ClickUrl = clickUrl;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SetStatus(T("GBanner load failed") + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Opens a banner's click target in the system's default handler. It accepts only absolute
        /// http or https URLs, and any other scheme or an unparseable string returns without doing
        /// anything.
        /// </summary>
        private void OpenGBanner(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var target) ||
                (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps)) return;

            try
            {
                // UseShellExecute is required so the URL is handed to the shell rather than run as
                // a program path. A failure to launch is swallowed, so a click never raises an
                // error.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does nothing when the status control is null, so callers such as the banner loader can
        /// report before that control exists.
        /// </summary>
        private void SetStatus(string s)
        {
            if (status != null) status.Text = s;
        }

        /// <summary>
        /// Stops the preview first, then releases each frame's resources, and only then runs the
        /// base closing logic.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            StopPreview();
            foreach (FrameData fd in frames) DisposeFrameResources(fd);
            base.OnFormClosing(e);
        }

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Standard designer pattern: the components container is disposed only on an explicit
        /// Dispose, not from a finalizer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the form's dark colors, default font, starting and minimum sizes, and title. The
        /// window icon is taken from the running executable's associated icon.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(24, 27, 34);
            this.MinimumSize = new System.Drawing.Size(1000, 650);
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.ForeColor = System.Drawing.Color.White;
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.ClientSize = new System.Drawing.Size(1280, 760);
            this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
            this.Text = "BeldevexGIF Studio";
        }

        /// <summary>
        /// Draws a 24x16 icon for a language code, made of filled rectangles, ellipses and pies. An
        /// unknown code gets the plain white background. Every result has the one-pixel gray
        /// border, and the caller owns and must dispose the returned Bitmap.
        /// </summary>
        internal static Bitmap CreateFlagBitmap(string code)
        {
            Bitmap bmp = new Bitmap(24, 16);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                switch (code)
                {
                    case "en":
                        g.FillRectangle(Brushes.White, 0, 0, 24, 16);
                        for (int y = 0; y < 16; y += 4) g.FillRectangle(Brushes.Red, 0, y, 24, 2);
                        g.FillRectangle(Brushes.Navy, 0, 0, 10, 8);
                        break;
                    case "es":
                        g.FillRectangle(Brushes.Red, 0, 0, 24, 4);
                        g.FillRectangle(Brushes.Gold, 0, 4, 24, 8);
                        g.FillRectangle(Brushes.Red, 0, 12, 24, 4);
                        break;
                    case "fr":
                        g.FillRectangle(Brushes.Blue, 0, 0, 8, 16);
                        g.FillRectangle(Brushes.White, 8, 0, 8, 16);
                        g.FillRectangle(Brushes.Red, 16, 0, 8, 16);
                        break;
                    case "de":
                        g.FillRectangle(Brushes.Black, 0, 0, 24, 5);
                        g.FillRectangle(Brushes.Red, 0, 5, 24, 6);
                        g.FillRectangle(Brushes.Gold, 0, 11, 24, 5);
                        break;
                    case "it":
                        g.FillRectangle(Brushes.Green, 0, 0, 8, 16);
                        g.FillRectangle(Brushes.White, 8, 0, 8, 16);
                        g.FillRectangle(Brushes.Red, 16, 0, 8, 16);
                        break;
                    case "pt":
                        g.FillRectangle(Brushes.Green, 0, 0, 10, 16);
                        g.FillRectangle(Brushes.Red, 10, 0, 14, 16);
                        g.FillEllipse(Brushes.Gold, 7, 5, 6, 6);
                        break;
                    case "ja":
                        g.FillRectangle(Brushes.White, 0, 0, 24, 16);
                        g.FillEllipse(Brushes.Red, 8, 4, 8, 8);
                        break;
                    case "ko":
                        g.FillRectangle(Brushes.White, 0, 0, 24, 16);
                        g.FillPie(Brushes.Red, 8, 4, 8, 8, 180, 180);
                        g.FillPie(Brushes.Blue, 8, 4, 8, 8, 0, 180);
                        break;
                    case "zh":
                        g.FillRectangle(Brushes.Red, 0, 0, 24, 16);
                        g.FillEllipse(Brushes.Gold, 3, 3, 5, 5);
                        break;
                }
                // Width and height 23 and 15 keep the border inside the 24x16 bitmap, since
                // DrawRectangle covers one pixel more than its size on each axis.
                g.DrawRectangle(Pens.Gray, 0, 0, 23, 15);
            }
            return bmp;
        }

        /// <summary>
        /// Builds a string from Unicode scalar values. char.ConvertFromUtf32 emits a surrogate pair
        /// for values above U+FFFF and throws for surrogate code points or values above U+10FFFF.
        /// </summary>
        internal static string FromCodePoints(params int[] codePoints)
        {
            return string.Concat(codePoints.Select(char.ConvertFromUtf32));
        }

        /// <summary>
        /// Root of a saved project: the canvas size, the background color, and the frames and
        /// animations in serializable form.
        /// </summary>
        private sealed class ProjectFile
        {
            public int Width { get; set; } = 320;
            public int Height { get; set; } = 50;
            public string Background { get; set; } = "#FFFFFF";
            public List<ProjectFrame> Frames { get; set; } = new List<ProjectFrame>();
            public List<ProjectAnimation> Animations { get; set; } = new List<ProjectAnimation>();
        }

        /// <summary>
        /// A frame as saved: pixel data as base64 PNG text in place of the live Bitmaps that
        /// FrameData holds.
        /// </summary>
        private sealed class ProjectFrame
        {
            public int Duration { get; set; }
            public string PngBase64 { get; set; } = "";
            public string BasePngBase64 { get; set; } = "";
            public List<LayerData> Layers { get; set; } = new List<LayerData>();
        }

        /// <summary>
        /// One outcome of a named check, with a pass flag and free-text detail.
        /// </summary>
        private sealed class RegressionTestResult
        {
            public bool Passed { get; set; }
            public string Name { get; set; } = "";
            public string Detail { get; set; } = "";
        }

        /// <summary>
        /// The saved form of AnimationRecord. It refers to its source frame by SourceFrameIndex
        /// instead of by object reference, and has no Generated list, so generated frames are not
        /// part of this record.
        /// </summary>
        private sealed class ProjectAnimation
        {
            public int Id { get; set; }
            public string Effect { get; set; } = "";
            public string Direction { get; set; } = "Left";
            public int TotalDuration { get; set; } = 1000;
            public int SpeedMs { get; set; } = 100;
            public int RepeatCount { get; set; } = 1;
            public int FrameCount { get; set; } = 10;
            public int SourceFrameIndex { get; set; } = 0;
            public float EndX { get; set; }
            public float EndY { get; set; }
            public float StartValue { get; set; }
            public float Amount { get; set; } = 1f;
            public float Angle { get; set; } = 360f;
            public float Radius { get; set; } = 10f;
            public float Intensity { get; set; } = 1f;
            public float StartScale { get; set; } = 1f;
            public float EndScale { get; set; } = 1f;
            public float EndValue { get; set; } = 1f;
            public string SecondaryColor { get; set; } = "#FFFFFF";
            public string Easing { get; set; } = "Smooth";
            public int SourceDuration { get; set; }
            public int LayerIndex { get; set; }
            public bool AfterSource { get; set; }
            public int Order { get; set; }
            public int LegendOrder { get; set; }
        }

        /// <summary>
        /// An applied animation effect together with its parameters, the FrameData it was built
        /// from and the frames it produced in Generated.
        /// </summary>
        private sealed class AnimationRecord
        {
            public int Id { get; set; }
            public string Effect { get; set; } = "";
            public string Direction { get; set; } = "Left";
            public int TotalDuration { get; set; } = 1000;
            public int SpeedMs { get; set; } = 100;
            public int RepeatCount { get; set; } = 1;
            public int FrameCount { get; set; } = 10;
            public float EndX { get; set; }
            public float EndY { get; set; }
            public float StartValue { get; set; }

            public float Amount { get; set; } = 1f;
            public float Angle { get; set; } = 360f;
            public float Radius { get; set; } = 10f;
            public float Intensity { get; set; } = 1f;
            public float StartScale { get; set; } = 1f;
            public float EndScale { get; set; } = 1f;
            public float EndValue { get; set; } = 1f;
            public string SecondaryColor { get; set; } = "#FFFFFF";
            public string Easing { get; set; } = "Smooth";
            public FrameData Source { get; set; }
            public int SourceDuration { get; set; }
            public int LayerIndex { get; set; }
            public bool AfterSource { get; set; }
            public int Order { get; set; }
            public int LegendOrder { get; set; }
            public List<FrameData> Generated { get; set; } = new List<FrameData>();
        }

        /// <summary>
        /// A combo-box item pairing a stable Value, which the code compares against English effect
        /// names, with a Display text; ToString returns Display so the combo box shows the
        /// localized text.
        /// </summary>
        private sealed class LocalizedChoice
        {
            public string Value { get; }
            public string Display { get; }
            public LocalizedChoice(string value, string display) { Value = value; Display = display; }
            public override string ToString() { return Display; }
        }

        /// <summary>
        /// Enables or disables a parameter control together with its label, so the two always
        /// match.
        /// </summary>
        internal static void SetEnabled(Control label, Control control, bool enabled)
        {
            label.Enabled = enabled;
            control.Enabled = enabled;
        }

        private sealed partial class LanguageMenuContext
        {
            /// <summary>
            /// Links the language menu to the form that owns it.
            /// </summary>
            public Form1 owner; public ContextMenuStrip languageMenu;
        }

        /// <summary>
        /// Holds the controls of one animation dialog so its event handlers can reach them and the
        /// owning form without closures.
        /// </summary>
        private sealed class AnimationDialogContext
        {
            public TextBox secondaryColor; public Form dialog; public ComboBox effect; public Label directionLabel; public ComboBox direction; public Label endXLabel; public NumericUpDown endX; public Label endYLabel; public NumericUpDown endY; public Label amountLabel; public NumericUpDown amount; public Label angleLabel; public NumericUpDown angle; public Label radiusLabel; public NumericUpDown radius; public Label intensityLabel; public NumericUpDown intensity; public Label startValueLabel; public NumericUpDown startValue; public Label endValueLabel; public NumericUpDown endValue; public Label startScaleLabel; public NumericUpDown startScale; public Label endScaleLabel; public NumericUpDown endScale; public Label colorLabel; public Button chooseColor; public Label parameterHint; public Form1 owner;
            public NumericUpDown speed; public NumericUpDown frameCount; public NumericUpDown repeatCount; public ComboBox easing; public AnimationRecord editing;

            /// <summary>
            /// Starts the color dialog from the current text. ColorTranslator.FromHtml throws on
            /// text it cannot parse, and the catch falls back to white. The text changes only when
            /// the user confirms.
            /// </summary>
            internal void ChooseColorClicked(object sender, EventArgs e)
            {
                using (var colorDialog = new ColorDialog())
                {
                    try { colorDialog.Color = ColorTranslator.FromHtml(secondaryColor.Text); } catch { colorDialog.Color = Color.White; }
                    if (colorDialog.ShowDialog(dialog) == DialogResult.OK) secondaryColor.Text = ColorTranslator.ToHtml(colorDialog.Color);
                }
            }

            /// <summary>
            /// Enables only the inputs the selected effect reads and sets a matching hint. With no
            /// selection it acts as if "Fade In" were chosen, which enables only the shared timing
            /// controls.
            /// </summary>
            internal void UpdateParameterControls()
            {
                string v = (effect.SelectedItem as LocalizedChoice)?.Value ?? "Fade In";
                bool moves = v == "Slide" || v == "Pan" || v == "Path Movement" || v == "Marquee / Scroll";
                // Direction covers every moving effect plus three effects that are not moves, so
                // it is a superset of the Stop X and Stop Y inputs.
                bool hasDirection = moves || v == "Shake / Vibrate" || v == "Drop Shadow" || v == "Wipe Reveal";
                bool usesAmount = v == "Shake / Vibrate" || v == "Drop Shadow" || v == "Float" || v == "Jitter";
                bool usesAngle = v == "Spin / Rotate" || v == "Swing" || v == "Hue Shift";
                bool usesRadius = v == "Glow Pulse" || v == "Drop Shadow" || v == "Blur In / Blur Out";
                bool usesIntensity = v == "Color Pulse" || v == "Glow Pulse" || v == "Drop Shadow";
                bool usesColor = v == "Color Pulse" || v == "Glow Pulse" || v == "Drop Shadow" || v == "Background Gradient Animation";
                bool usesValues = v == "Brightness / Contrast transition";
                SetEnabled(directionLabel, direction, hasDirection);
                SetEnabled(endXLabel, endX, moves);
                SetEnabled(endYLabel, endY, moves);
                SetEnabled(amountLabel, amount, usesAmount);
                SetEnabled(angleLabel, angle, usesAngle);
                SetEnabled(radiusLabel, radius, usesRadius);
                SetEnabled(intensityLabel, intensity, usesIntensity);
                SetEnabled(startValueLabel, startValue, usesValues);
                SetEnabled(endValueLabel, endValue, usesValues);
                // The start and end scale inputs share the usesValues flag, so they are enabled
                // only for the brightness and contrast transition.
                SetEnabled(startScaleLabel, startScale, usesValues);
                SetEnabled(endScaleLabel, endScale, usesValues);
                // The color label, text box and button are set one by one, since SetEnabled
                // handles only a label and a single control.
                colorLabel.Enabled = usesColor; secondaryColor.Enabled = usesColor; chooseColor.Enabled = usesColor;
                // The hint is picked by the effect's untranslated Value, then passed through
                // owner.T for display; effects not listed get the standard-timing sentence.
                parameterHint.Text =
                    v == "Shake / Vibrate" ? owner.T("Amount controls shake strength. Direction selects horizontal or vertical movement.") :
                    v == "Spin / Rotate" ? owner.T("Angle controls the total rotation.") :
                    v == "Color Pulse" ? owner.T("Intensity controls the pulse strength.") :
                    v == "Glow Pulse" ? owner.T("Radius, intensity and effect color control the glow.") :
                    v == "Drop Shadow" ? owner.T("Amount controls offset. Radius controls blur. Intensity controls opacity.") :
                    v == "Text Reveal" ? owner.T("Text is progressively revealed across the generated frames.") :
                    v == "Typewriter" ? owner.T("Characters are progressively revealed across the generated frames.") :
                    v == "Marquee / Scroll" ? owner.T("Direction and Stop X / Stop Y control the scrolling destination.") :
                    v == "Wipe Reveal" ? owner.T("Direction controls the reveal direction.") :
                    v == "Path Movement" ? owner.T("Stop X / Stop Y set the destination.") :
                    v == "Swing" ? owner.T("Angle controls swing range.") :
                    v == "Float" ? owner.T("Amount controls vertical travel.") :
                    v == "Jitter" ? owner.T("Amount controls jitter strength.") :
                    v == "Blur In / Blur Out" ? owner.T("Radius controls maximum blur.") :
                    v == "Grayscale -> Color" ? owner.T("The layer transitions from grayscale to its original color.") :
                    v == "Brightness / Contrast transition" ? owner.T("Set starting and ending brightness and contrast.") :
                    v == "Hue Shift" ? owner.T("Angle controls the total hue rotation.") :
                    v == "Background Gradient Animation" ? owner.T("Effect color is reserved for the animated gradient.") :
                    owner.T("The selected effect uses the standard timing controls.");
            }

            /// <summary>
            /// Runs on every selection change, so the enabled inputs and the hint always follow the
            /// current effect.
            /// </summary>
            internal void EffectChanged(object sender, EventArgs e)
            {
                UpdateParameterControls();
            }

            /// <summary>
            /// Reads every input, falling back to "Fade In", "Left" and "Smooth" when a combo box
            /// has no selection, and hands them with the current selected layer and the editing
            /// record to GenerateAnimation. The dialog is closed with OK only after that call
            /// returns.
            /// </summary>
            internal void ApplyClicked(object sender, EventArgs e)
            {
                owner.GenerateAnimation((effect.SelectedItem as LocalizedChoice)?.Value ?? "Fade In", (direction.SelectedItem as LocalizedChoice)?.Value ?? "Left", owner.selectedLayer, (int)speed.Value, (int)frameCount.Value, (int)repeatCount.Value, (float)endX.Value, (float)endY.Value, (float)amount.Value, (float)angle.Value, (float)radius.Value, (float)intensity.Value, (float)startScale.Value, (float)endScale.Value, (float)startValue.Value, (float)endValue.Value, secondaryColor.Text, (easing.SelectedItem as LocalizedChoice)?.Value ?? "Smooth", editing); dialog.DialogResult = DialogResult.OK; dialog.Close();
            }

            /// <summary>
            /// Closes with Cancel and makes no call into the owner, so no animation is generated.
            /// </summary>
            internal void CancelClicked(object sender, EventArgs e)
            {
                dialog.DialogResult = DialogResult.Cancel; dialog.Close();
            }
        }
    }
}
