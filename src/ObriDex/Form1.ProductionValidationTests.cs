/*
 * Runs a set of end-to-end checks through the form's own rendering, animation regeneration,
 * playback, GIF and project-serialization code, and adds one RegressionTestResult per check to the
 * caller's list. The checks work directly on the form's live fields (canvas size, background,
 * frames, animations, selection, playback state). Each check catches its own exceptions, so one
 * failure is recorded and the next check still runs. The Timing, GIF and persistence checks reuse
 * the animation left in place by the Playback + Update All check, so their order matters. A
 * closing finally block disposes the frames made for testing, restores the saved state and
 * refreshes the UI; two small helpers at the end compare floats and layer properties within a
 * tolerance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using System.Drawing.Imaging;
using ImageMagick;

namespace ObriDex
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Mutates shared form state on purpose and relies on the outer finally to put it back. A
        /// failing check only adds a result with Passed false and the exception message, so the
        /// method returns normally unless the restore block itself throws.
        /// </summary>
        void RunProductionValidationTests(List<RegressionTestResult> results)
        {
            // Snapshot of everything the checks overwrite. The list copies are shallow: they hold
            // the same FrameData and AnimationRecord objects, which lets the cleanup tell
            // pre-existing frames (kept) from test frames (disposed) by reference.
            int originalCanvasWidth = canvasWidth;
            int originalCanvasHeight = canvasHeight;
            Color originalBackgroundColor = backgroundColor;
            List<FrameData> originalFrames = frames.ToList();
            List<AnimationRecord> originalAnimations = animations.ToList();
            int originalCurrentFrame = currentFrame;
            int originalSelectedLayer = selectedLayer;
            int originalNextAnimationId = nextAnimationId;

            try
            {
                // Custom canvas rendering.
                try
                {
                    // A 468x60 canvas is used so that a wrong size stands out against whatever
                    // canvas the user had open.
                    canvasWidth = 468;
                    canvasHeight = 60;
                    using Bitmap blank = Blank(Color.White);
                    // BaseImage gets its own copy because `blank` is disposed when this block
                    // ends, while the frame's image must live until DisposeFrameResources runs.
                    FrameData frame = new()
                    {
                        BaseImage = new Bitmap(blank),
                        Duration = 125,
                        Layers = new List<LayerData>()
                    };

                    try
                    {
                        using Bitmap rendered = RenderFrame(frame, 1, -1, false);
                        // The check expects a render called with 1 to match the canvas exactly;
                        // any other size is thrown and recorded as a failure.
                        if (rendered.Width != 468 || rendered.Height != 60)
                            throw new InvalidOperationException($"Custom canvas rendered {rendered.Width}x{rendered.Height}, expected 468x60.");
                        results.Add(new RegressionTestResult { Name = "Production: Custom canvas", Passed = true, Detail = "468x60 render PASS" });
                    }
                    finally
                    {
                        // Runs whether or not the size check throws, so the bitmaps are released
                        // before the outer catch records the failure.
                        DisposeFrameResources(frame);
                    }
                }
                catch (Exception ex)
                {
                    results.Add(new RegressionTestResult { Name = "Production: Custom canvas", Passed = false, Detail = ex.Message });
                }

                // Raster and SVG rendering.
                canvasWidth = 320;
                canvasHeight = 50;

                try
                {
                    using Bitmap raster = new(40, 20);
                    using (Graphics g = Graphics.FromImage(raster))
                        g.Clear(Color.FromArgb(30, 120, 220));

                    using MemoryStream ms = new();
                    raster.Save(ms, ImageFormat.Png);

                    // The layer box runs from x 20 to 100 and y 10 to 40, so the 40x20 source must
                    // be drawn into an 80x30 area on the white base.
                    FrameData frame = new()
                    {
                        BaseImage = Blank(Color.White),
                        Duration = 100,
                        Layers = new List<LayerData>
                        {
                            new LayerData
                            {
                                Type = "image",
                                X = 20,
                                Y = 10,
                                Width = 80,
                                Height = 30,
                                ImageBase64 = Convert.ToBase64String(ms.ToArray())
                            }
                        }
                    };

                    try
                    {
                        using Bitmap rendered = RenderFrame(frame, 1, -1, false);
                        // (40,20) lies well inside the layer box. The check only asks that the
                        // pixel is no longer pure white, so any visible drawing of the image
                        // passes, whatever its exact colour.
                        Color sample = rendered.GetPixel(40, 20);
                        if (sample.ToArgb() == Color.White.ToArgb())
                            throw new InvalidOperationException("Raster image was not detected in rendered output.");
                        results.Add(new RegressionTestResult { Name = "Production: Raster image", Passed = true, Detail = "raster render PASS" });
                    }
                    finally
                    {
                        DisposeFrameResources(frame);
                    }
                }
                catch (Exception ex)
                {
                    results.Add(new RegressionTestResult { Name = "Production: Raster image", Passed = false, Detail = ex.Message });
                }

                try
                {
                    // Small inline SVG: an 80x30 blue rectangle with an orange circle of radius 10
                    // at its centre.
                    string svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"80\" height=\"30\" viewBox=\"0 0 80 30\"><rect width=\"80\" height=\"30\" fill=\"#2080C0\"/><circle cx=\"40\" cy=\"15\" r=\"10\" fill=\"#FF8000\"/></svg>";
                    FrameData frame = new()
                    {
                        BaseImage = Blank(Color.White),
                        Duration = 100,
                        Layers = new List<LayerData>
                        {
                            new LayerData
                            {
                                // Same box as the raster check, but the content comes through
                                // SvgBase64 instead of ImageBase64, which exercises the SVG path.
                                Type = "image",
                                X = 20,
                                Y = 10,
                                Width = 80,
                                Height = 30,
                                SvgBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(svg))
                            }
                        }
                    };

                    try
                    {
                        using Bitmap rendered = RenderFrame(frame, 1, -1, false);
                        // (60,25) minus the layer offset (20,10) is (40,15) in SVG units, the
                        // circle's centre. Either the circle or the rectangle under it makes the
                        // pixel non-white.
                        Color sample = rendered.GetPixel(60, 25);
                        if (sample.ToArgb() == Color.White.ToArgb())
                            throw new InvalidOperationException("SVG was not detected in rendered output.");
                        results.Add(new RegressionTestResult { Name = "Production: SVG", Passed = true, Detail = "SVG render PASS" });
                    }
                    finally
                    {
                        DisposeFrameResources(frame);
                    }
                }
                catch (Exception ex)
                {
                    results.Add(new RegressionTestResult { Name = "Production: SVG", Passed = false, Detail = ex.Message });
                }

                // Update All regeneration + animation playback.
                try
                {
                    // Replace existing state with a controlled sequence.
                    foreach (FrameData old in frames.ToList())
                    {
                        if (!originalFrames.Contains(old))
                            DisposeFrameResources(old);
                    }

                    // The lists can be cleared safely because originalFrames and
                    // originalAnimations still hold the user's objects for the restore.
                    frames.Clear();
                    animations.Clear();

                    // A single text layer is the editable source; the animation's generated frames
                    // are derived from it.
                    FrameData source = new()
                    {
                        BaseImage = Blank(Color.White),
                        Duration = 500,
                        Layers = new List<LayerData>
                        {
                            new LayerData { Type = "text", X = 30, Y = 10, Width = 180, Height = 30, Text = "Before Update", FontName = "Segoe UI", FontSize = 18, Bold = true, Color = "#204080", Opacity = 1 }
                        }
                    };
                    frames.Add(source);

                    // The id is a fixed high value for this test. Generated starts empty and is
                    // filled by RegenerateAnimationChain. The record has to be in `animations`
                    // before the call so the chain for `source` can find it.
                    AnimationRecord animation = new()
                    {
                        Id = 900001,
                        Effect = "Slide",
                        Direction = "Left",
                        SpeedMs = 100,
                        RepeatCount = 1,
                        FrameCount = 7,
                        EndX = 30,
                        EndY = 10,
                        Amount = 1,
                        Angle = 360,
                        Radius = 8,
                        Intensity = 0.8f,
                        StartScale = 0.7f,
                        EndScale = 1,
                        StartValue = 0.65f,
                        EndValue = 1,
                        SecondaryColor = "#FF8000",
                        Easing = "Smooth",
                        Source = source,
                        SourceDuration = 500,
                        LayerIndex = 0,
                        AfterSource = false,
                        Order = 1,
                        LegendOrder = 1,
                        Generated = new List<FrameData>()
                    };
                    animations.Add(animation);
                    RegenerateAnimationChain(source);

                    // Regeneration must produce exactly FrameCount frames (7).
                    if (animation.Generated.Count != 7)
                        throw new InvalidOperationException($"Regeneration produced {animation.Generated.Count} frames, expected 7.");

                    List<FrameData> playback = GetAnimationPlaybackFrames();
                    if (playback.Count != 7)
                        throw new InvalidOperationException($"Playback returned {playback.Count} frames, expected 7.");
                    // Playback must contain only generated frames; the source frame itself must
                    // never appear in it, checked by reference.
                    if (playback.Any(f => ReferenceEquals(f, source)))
                        throw new InvalidOperationException("Editable source frame leaked into animation playback.");

                    // Editing the source and regenerating must replace the generated frames, not
                    // add to them. The count stays 7 and every frame's first layer must carry the
                    // new text.
                    source.Layers[0].Text = "After Update";
                    RegenerateAnimationChain(source);
                    if (animation.Generated.Count != 7)
                        throw new InvalidOperationException("Update regeneration changed generated frame count.");
                    if (animation.Generated.Any(f => f.Layers.Count == 0 || f.Layers[0].Text != "After Update"))
                        throw new InvalidOperationException("Source edit did not propagate through regenerated animation.");

                    results.Add(new RegressionTestResult { Name = "Production: Playback + Update All", Passed = true, Detail = "regeneration/playback propagation PASS" });
                }
                catch (Exception ex)
                {
                    results.Add(new RegressionTestResult { Name = "Production: Playback + Update All", Passed = false, Detail = ex.Message });
                }

                // Timing validation.
                try
                {
                    // This check depends on the animation left by the previous one. If that check
                    // failed before `animations.Add`, the failure shows up here as a missing
                    // animation.
                    if (animations.Count == 0)
                        throw new InvalidOperationException("Timing test has no generated animation.");
                    AnimationRecord animation = animations[0];
                    if (animation.Generated.Count == 0)
                        throw new InvalidOperationException("Timing test has no generated frames.");

                    // Frame duration is inversely tied to SpeedMs: SpeedMs is clamped to 10..500,
                    // 10000 is divided by it and rounded, and the result is clamped to 20..1000.
                    // With SpeedMs 100 that gives 10000/100 = 100 ms; SpeedMs 10 gives 1000 ms and
                    // 500 gives 20 ms.
                    int expectedDuration = Math.Clamp((int)Math.Round(10000.0 / Math.Clamp(animation.SpeedMs, 10, 500)), 20, 1000);
                    if (animation.Generated.Any(f => f.Duration != expectedDuration))
                        throw new InvalidOperationException("Generated frame timing does not match production speed calculation.");

                    // With the values above: 100 ms × 7 frames = 700, which TotalDuration must
                    // equal.
                    int expectedTotal = expectedDuration * animation.FrameCount;
                    if (animation.TotalDuration != expectedTotal)
                        throw new InvalidOperationException($"TotalDuration {animation.TotalDuration} does not match expected {expectedTotal}.");

                    results.Add(new RegressionTestResult { Name = "Production: Timing", Passed = true, Detail = $"{expectedDuration} ms/frame PASS" });
                }
                catch (Exception ex)
                {
                    results.Add(new RegressionTestResult { Name = "Production: Timing", Passed = false, Detail = ex.Message });
                }

                // GIF export pipeline (real Magick.NET composition).
                try
                {
                    // Builds the GIF from the same playback list the preview uses, so it covers
                    // the export path end to end.
                    List<FrameData> playback = GetAnimationPlaybackFrames();
                    if (playback.Count == 0)
                        throw new InvalidOperationException("GIF pipeline has no playback frames.");

                    using MagickImageCollection gif = CreateGif(playback);

                    // Under 10 bytes is treated as empty output. The first three bytes must be the
                    // ASCII "GIF" signature that opens every GIF file.
                    byte[] data = gif.ToByteArray(MagickFormat.Gif);
                    if (data.Length < 10)
                        throw new InvalidOperationException("GIF pipeline produced an empty result.");
                    if (data[0] != (byte)'G' || data[1] != (byte)'I' || data[2] != (byte)'F')
                        throw new InvalidOperationException("GIF pipeline output has invalid GIF signature.");

                    using MagickImageCollection decoded = new(data);
                    if (decoded.Count == 0)
                        throw new InvalidOperationException("Generated GIF could not be decoded.");

                    results.Add(new RegressionTestResult { Name = "Production: GIF export pipeline", Passed = true, Detail = $"{decoded.Count} decoded GIF frame(s) PASS" });
                }
                catch (Exception ex)
                {
                    results.Add(new RegressionTestResult { Name = "Production: GIF export pipeline", Passed = false, Detail = ex.Message });
                }

                // Persistence round-trip.
                try
                {
                    if (animations.Count == 0)
                        throw new InvalidOperationException("Persistence test has no animation.");

                    FrameData source = animations[0].Source;
                    // Master frames are the entries of `frames` that appear in no animation's
                    // Generated list. This mirrors what a saved project keeps: the source frames,
                    // not derived ones.
                    List<FrameData> masterFrames = frames.Where(f => !animations.SelectMany(a => a.Generated).Contains(f)).ToList();
                    int sourceIndex = masterFrames.IndexOf(source);
                    if (sourceIndex < 0)
                        throw new InvalidOperationException("Animation source not found among master frames.");

                    // Width and height are taken from CW and CH, and the round-trip checks compare
                    // the loaded values against CW and CH again.
                    ProjectFile project = new()
                    {
                        Width = CW,
                        Height = CH,
                        Background = ColorTranslator.ToHtml(backgroundColor)
                    };

                    // Each master frame is saved twice: its raw base image, and a full render made
                    // with 4 as the second RenderFrame argument. Layers are copied with Clone into
                    // the project.
                    foreach (FrameData frame in masterFrames)
                    {
                        using MemoryStream baseStream = new();
                        frame.BaseImage.Save(baseStream, ImageFormat.Png);
                        using Bitmap rendered = RenderFrame(frame, 4, -1, false);
                        using MemoryStream pngStream = new();
                        rendered.Save(pngStream, ImageFormat.Png);
                        project.Frames.Add(new ProjectFrame
                        {
                            Duration = frame.Duration,
                            PngBase64 = Convert.ToBase64String(pngStream.ToArray()),
                            BasePngBase64 = Convert.ToBase64String(baseStream.ToArray()),
                            Layers = frame.Layers.Select(x => x.Clone()).ToList()
                        });
                    }

                    foreach (AnimationRecord animation in animations)
                    {
                        // The source is stored as an index into masterFrames, so a reload can link
                        // it up again. IndexOf gives -1 when a source is not a master frame.
                        int index = masterFrames.IndexOf(animation.Source);
                        project.Animations.Add(new ProjectAnimation
                        {
                            Id = animation.Id,
                            Effect = animation.Effect,
                            Direction = animation.Direction,
                            TotalDuration = animation.TotalDuration,
                            SpeedMs = animation.SpeedMs,
                            RepeatCount = animation.RepeatCount,
                            FrameCount = animation.FrameCount,
                            EndX = animation.EndX,
                            EndY = animation.EndY,
                            Amount = animation.Amount,
                            Angle = animation.Angle,
                            Radius = animation.Radius,
                            Intensity = animation.Intensity,
                            StartScale = animation.StartScale,
                            EndScale = animation.EndScale,
                            StartValue = animation.StartValue,
                            EndValue = animation.EndValue,
                            SecondaryColor = animation.SecondaryColor,
                            Easing = animation.Easing,
                            SourceFrameIndex = index,
                            SourceDuration = animation.SourceDuration,
                            LayerIndex = animation.LayerIndex,
                            AfterSource = animation.AfterSource,
                            Order = animation.Order,
                            LegendOrder = animation.LegendOrder
                        });
                    }

                    string json = JsonSerializer.Serialize(project);
                    // Deserialize returns null for JSON that reads `null`; that case is turned
                    // into a failure instead of a null reference later on.
                    ProjectFile loaded = JsonSerializer.Deserialize<ProjectFile>(json) ?? throw new InvalidOperationException("Project JSON round-trip returned null.");

                    if (loaded.Width != CW || loaded.Height != CH)
                        throw new InvalidOperationException("Project dimensions did not survive persistence round-trip.");
                    if (loaded.Frames.Count != project.Frames.Count)
                        throw new InvalidOperationException("Master frame count changed during persistence round-trip.");
                    if (loaded.Animations.Count != project.Animations.Count)
                        throw new InvalidOperationException("Animation count changed during persistence round-trip.");
                    // Only the first animation's Effect is compared field by field; the other
                    // checks cover dimensions and counts.
                    if (loaded.Animations.Count > 0 && loaded.Animations[0].Effect != project.Animations[0].Effect)
                        throw new InvalidOperationException("Animation effect did not survive persistence round-trip.");

                    results.Add(new RegressionTestResult { Name = "Production: Project persistence", Passed = true, Detail = "project JSON round-trip PASS" });
                }
                catch (Exception ex)
                {
                    results.Add(new RegressionTestResult { Name = "Production: Project persistence", Passed = false, Detail = ex.Message });
                }

                // Multiple effects in one animation (sequential chaining).
                try
                {
                    // The same reset as in the Update check. It removes the frames from the
                    // earlier checks so this chain starts with one source frame and no animations.
                    foreach (FrameData old in frames.ToList())
                    {
                        if (!originalFrames.Contains(old))
                            DisposeFrameResources(old);
                    }

                    frames.Clear();
                    animations.Clear();

                    FrameData source = new()
                    {
                        BaseImage = Blank(Color.White),
                        Duration = 500,
                        Layers = new List<LayerData>
                        {
                            new LayerData { Type = "text", X = 30, Y = 10, Width = 180, Height = 30, Text = "Chain Test", FontName = "Segoe UI", FontSize = 18, Bold = true, Color = "#204080", Opacity = 1 }
                        }
                    };
                    frames.Add(source);

                    // Two animations share one source and layer, with Order 1 and 2 placing Slide
                    // before Spin in the chain.
                    AnimationRecord slide = new()
                    {
                        Id = 910001,
                        Effect = "Slide",
                        Direction = "Left",
                        SpeedMs = 100,
                        RepeatCount = 1,
                        FrameCount = 6,
                        EndX = 30,
                        EndY = 10,
                        Amount = 1,
                        Angle = 360,
                        Radius = 8,
                        Intensity = 0.8f,
                        StartScale = 0.7f,
                        EndScale = 1,
                        StartValue = 0.65f,
                        EndValue = 1,
                        SecondaryColor = "#FF8000",
                        Easing = "Smooth",
                        Source = source,
                        SourceDuration = 500,
                        LayerIndex = 0,
                        AfterSource = false,
                        Order = 1,
                        LegendOrder = 1,
                        Generated = new List<FrameData>()
                    };

                    // Same timing and frame count as the slide; StartScale is 1 here, while the
                    // slide starts at 0.7.
                    AnimationRecord spin = new()
                    {
                        Id = 910002,
                        Effect = "Spin / Rotate",
                        Direction = "Left",
                        SpeedMs = 100,
                        RepeatCount = 1,
                        FrameCount = 6,
                        EndX = 30,
                        EndY = 10,
                        Amount = 1,
                        Angle = 360,
                        Radius = 8,
                        Intensity = 0.8f,
                        StartScale = 1,
                        EndScale = 1,
                        StartValue = 0,
                        EndValue = 1,
                        SecondaryColor = "#FF8000",
                        Easing = "Smooth",
                        Source = source,
                        SourceDuration = 500,
                        LayerIndex = 0,
                        AfterSource = false,
                        Order = 2,
                        LegendOrder = 2,
                        Generated = new List<FrameData>()
                    };

                    animations.Add(slide);
                    animations.Add(spin);
                    // One regeneration call for the source is expected to build both sequences in
                    // order.
                    RegenerateAnimationChain(source);

                    if (slide.Generated.Count != 6 || spin.Generated.Count != 6)
                        throw new InvalidOperationException("Animation chain did not generate both sequences.");

                    List<FrameData> playback = GetAnimationPlaybackFrames();
                    // Expected 6 + 6 = 12: playback joins the chained sequences one after another.
                    if (playback.Count != 12)
                        throw new InvalidOperationException($"Animation chain playback has {playback.Count} frames, expected 12.");
                    // The second effect has to start from layer state carried over from the first;
                    // an empty layer list means nothing was passed on.
                    if (spin.Generated[0].Layers.Count == 0)
                        throw new InvalidOperationException("Second animation has no inherited layer state.");

                    results.Add(new RegressionTestResult { Name = "Production: Animation chaining", Passed = true, Detail = "2-effect sequential chain PASS" });
                }
                catch (Exception ex)
                {
                    results.Add(new RegressionTestResult { Name = "Production: Animation chaining", Passed = false, Detail = ex.Message });
                }
            }
            finally
            {
                // Cleanup first disposes every test frame still in `frames`; frames in
                // originalFrames are left alone because they go back into the list below.
                foreach (FrameData frame in frames.ToList())
                {
                    if (!originalFrames.Contains(frame))
                        DisposeFrameResources(frame);
                }

                // Generated frames can sit outside `frames`. Any already handled by the loop above
                // (those still in `frames`) are skipped, so no frame is disposed twice.
                foreach (AnimationRecord record in animations.ToList())
                {
                    foreach (FrameData frame in record.Generated.ToList())
                    {
                        if (!originalFrames.Contains(frame) && !frames.Contains(frame))
                            DisposeFrameResources(frame);
                    }
                }

                // Restores the same object references, in the same order, that the user had before
                // the checks ran.
                frames.Clear();
                frames.AddRange(originalFrames);
                animations.Clear();
                animations.AddRange(originalAnimations);

                canvasWidth = originalCanvasWidth;
                canvasHeight = originalCanvasHeight;
                backgroundColor = originalBackgroundColor;
                currentFrame = originalCurrentFrame;
                selectedLayer = originalSelectedLayer;
                nextAnimationId = originalNextAnimationId;
                // Preview playback is cleared and stopped because the test animations it may point
                // to have just been disposed. `timer?.` allows a form with no timer.
                previewPlaybackFrames.Clear();
                playing = false;
                timer?.Stop();

                // UI refresh runs only when there are frames to show. The frame index is clamped
                // to the list, so for example a saved index of 5 with 3 frames becomes 2.
                if (frames.Count > 0)
                {
                    currentFrame = Math.Clamp(currentFrame, 0, frames.Count - 1);
                    ShowCurrentFrame();
                    RefreshFrames();
                    RefreshAnimationLegend();
                    FitPreview();
                }
            }
        }

        /// <summary>
        /// Treats floats as equal within 0.001: 1.0 and 1.0005 count as unchanged, 1.0 and 1.002 as
        /// changed.
        /// </summary>
        bool RegressionFloatChanged(float a, float b, float tolerance = 0.001f) => Math.Abs(a - b) > tolerance;

        /// <summary>
        /// True if any compared property differs. Floats use the tolerance, while Width, Height and
        /// the two enabled flags must match exactly. Text and other properties not listed are
        /// ignored, so a text-only change returns false.
        /// </summary>
        bool RegressionLayerChanged(LayerData a, LayerData b) =>
            RegressionFloatChanged(a.X, b.X) ||
            RegressionFloatChanged(a.Y, b.Y) ||
            a.Width != b.Width ||
            a.Height != b.Height ||
            RegressionFloatChanged(a.Opacity, b.Opacity) ||
            RegressionFloatChanged(a.Rotation, b.Rotation) ||
            RegressionFloatChanged(a.BlurRadius, b.BlurRadius) ||
            RegressionFloatChanged(a.Brightness, b.Brightness) ||
            RegressionFloatChanged(a.Contrast, b.Contrast) ||
            RegressionFloatChanged(a.Grayscale, b.Grayscale) ||
            RegressionFloatChanged(a.HueShift, b.HueShift) ||
            a.GlowEnabled != b.GlowEnabled ||
            RegressionFloatChanged(a.GlowRadius, b.GlowRadius) ||
            RegressionFloatChanged(a.GlowOpacity, b.GlowOpacity) ||
            a.ShadowEnabled != b.ShadowEnabled ||
            RegressionFloatChanged(a.ShadowOffsetX, b.ShadowOffsetX) ||
            RegressionFloatChanged(a.ShadowOffsetY, b.ShadowOffsetY) ||
            RegressionFloatChanged(a.ShadowBlur, b.ShadowBlur) ||
            RegressionFloatChanged(a.ShadowOpacity, b.ShadowOpacity) ||
            RegressionFloatChanged(a.RevealProgress, b.RevealProgress);

    }
}
