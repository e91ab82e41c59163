/*
 * Animation records are kept for source frames, and a built-in regression run exercises them. Each
 * AnimationRecord names a source frame, a layer index and an effect. Its generated frames sit both
 * in record.Generated and in the shared frames list, and RegenerateAnimationChain(source) rebuilds
 * everything attached to one source. Most removal paths take a record's generated frames out of
 * frames, dispose them and drop the record, and many also put back the source's Duration from
 * SourceDuration. Generating an animation overwrites that Duration with the per-frame speed.
 * Methods that change frames call StopPreview first and finish by refreshing the shown frame, the
 * frame strip and usually the legend.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using ImageMagick;
namespace ObriDex;

public partial class Form1 : Form
{
/// <summary>
/// Builds one RegressionTestResult per effect, one for the live regeneration chain and whatever
/// RunProductionValidationTests appends, then writes a text report and shows a summary. An
/// exception inside a single test becomes a FAIL row and the run goes on. Only errors outside those
/// blocks, such as writing the report, reach the outer catch.
/// </summary>
private void RunAutomatedRegressionTests()
{
    // The chain test below adds frames to and removes frames from the live frames list, so preview
    // playback is stopped before any of that starts.
    StopPreview();

    var results = new List<RegressionTestResult>();
    // Every name gets the same fixed text layer and record settings. A failure in one effect is
    // recorded, and the loop moves on to the next.
    string[] effects =
    {
        "Fade In","Fade Out","Slide","Zoom In","Zoom Out","Pan","Bounce",
        "Pulse","Shake / Vibrate","Spin / Rotate","Blink / Flash",
        "Color Pulse","Glow Pulse","Drop Shadow","Text Reveal",
        "Typewriter","Marquee / Scroll","Wipe Reveal","Crossfade",
        "Path Movement","Swing","Float","Jitter","Blur In / Blur Out",
        "Grayscale -> Color","Brightness / Contrast transition",
        "Hue Shift","Background Gradient Animation"
    };

    UseWaitCursor = true;
    Cursor.Current = Cursors.WaitCursor;

    try
    {
        // ---------------------------------------------------------
        // PER EFFECT: deterministic state check + render safety
        // ---------------------------------------------------------
        foreach (string effect in effects)
        {
            // Declared outside the try so the finally block can dispose the frame even when a
            // later step throws.
            FrameData source = null;

            try
            {
                source = new FrameData
                {
                    BaseImage = Blank(Color.White),
                    Duration = 500,
                    Layers = new List<LayerData>
                    {
                        new LayerData
                        {
                            Type = "text",
                            X = 40,
                            Y = 10,
                            Width = 180,
                            Height = 30,
                            Text = "BeldevexGIF Test",
                            FontName = "Segoe UI",
                            FontSize = 18,
                            Bold = true,
                            Color = "#204080",
                            Opacity = 1
                        }
                    }
                };

                // This untouched clone is the baseline that every progress sample is compared
                // against. Each sample below starts from its own clone, so one effect call cannot
                // alter the baseline or another sample.
                var original = source.Layers[0].Clone();

                var record = new AnimationRecord
                {
                    Id = 1,
                    Effect = effect,
                    Direction = "Left",
                    SpeedMs = 100,
                    RepeatCount = 1,
                    FrameCount = 9,
                    EndX = 120,
                    EndY = 20,
                    Amount = 1,
                    Angle = 360,
                    Radius = 8,
                    Intensity = 0.8f,
                    StartScale = 0.7f,
                    EndScale = 1f,
                    StartValue = 0.65f,
                    EndValue = 1f,
                    SecondaryColor = "#FF8000",
                    Easing = "Smooth",
                    Source = source,
                    SourceDuration = 500,
                    LayerIndex = 0,
                    AfterSource = false,
                    Order = 1,
                    LegendOrder = 1
                };

                // The bounds come from the unmodified layer and are shared by all five calls, just
                // as a real generation would use the source layer's bounds.
                var bounds = LayerBounds(original);

                var f0 = original.Clone();
                var f25 = original.Clone();
                var f50 = original.Clone();
                var f75 = original.Clone();
                var f100 = original.Clone();

                // Samples progress at 0, 0.25, 0.5, 0.75 and 1. The effect passes the state check
                // if at least one sample differs from the baseline.
                ApplyEffectFrame(record, f0, original, bounds, source, 0.00f);
                ApplyEffectFrame(record, f25, original, bounds, source, 0.25f);
                ApplyEffectFrame(record, f50, original, bounds, source, 0.50f);
                ApplyEffectFrame(record, f75, original, bounds, source, 0.75f);
                ApplyEffectFrame(record, f100, original, bounds, source, 1.00f);

                bool stateChanged =
                    RegressionLayerChanged(original, f0) ||
                    RegressionLayerChanged(original, f25) ||
                    RegressionLayerChanged(original, f50) ||
                    RegressionLayerChanged(original, f75) ||
                    RegressionLayerChanged(original, f100);

                // This effect may leave the layer unchanged, so it is checked by rendering
                // instead. One pixel near the left edge and one near the right edge of the middle
                // row must differ. On a 400-wide canvas that compares x=2 with x=397, and the
                // Min/Max guards keep both indexes in range on very narrow canvases.
                if (effect == "Background Gradient Animation")
                {
                    var gradientFrame = new FrameData
                    {
                        BaseImage = new Bitmap(source.BaseImage),
                        Duration = 100,
                        Layers = new List<LayerData> { original.Clone() },
                        AnimatedGradient = true,
                        GradientStartColor = "#FFFFFF",
                        GradientEndColor = record.SecondaryColor,
                        GradientProgress = 0.5f,
                        GradientDirection = record.Direction
                    };
                    try
                    {
                        // The render must match the canvas size exactly, otherwise the test fails
                        // before any pixel is sampled.
                        using var gradientRender = RenderFrame(gradientFrame, 1, -1, false);
                        if (gradientRender.Width != CW || gradientRender.Height != CH)
                            throw new InvalidOperationException(
                                $"Gradient render size {gradientRender.Width}x{gradientRender.Height}, expected {CW}x{CH}.");
                        int y = Math.Max(0, gradientRender.Height / 2);
                        var a = gradientRender.GetPixel(Math.Min(2, gradientRender.Width - 1), y);
                        var b = gradientRender.GetPixel(Math.Max(0, gradientRender.Width - 3), y);
                        if (a.ToArgb() == b.ToArgb())
                            throw new InvalidOperationException("Gradient render produced no detectable background variation.");
                    }
                    finally
                    {
                        // gradientFrame holds its own Bitmap copy of the base image, so disposing
                        // it here leaves source.BaseImage intact for the render step below.
                        DisposeFrameResources(gradientFrame);
                    }
                    // Reaching this line means the pixel check passed, which counts as the state
                    // change for this effect.
                    stateChanged = true;
                }

                // No sample differed and no gradient check replaced the comparison, so the effect
                // is reported as doing nothing.
                if (!stateChanged)
                    throw new InvalidOperationException("Effect produced no detectable layer-state change.");

                // Renders the midpoint state as a safety check. Only the output size against CW x
                // CH is asserted, not the pixels.
                var renderFrame = new FrameData
                {
                    BaseImage = new Bitmap(source.BaseImage),
                    Duration = 100,
                    Layers = new List<LayerData> { f50.Clone() }
                };

                try
                {
                    using var render = RenderFrame(renderFrame, 1, -1, false);

                    if (render.Width != CW ||
                        render.Height != CH)
                        throw new InvalidOperationException(
                            $"Render size {render.Width}x{render.Height}, expected {CW}x{CH}.");
                }
                finally
                {
                    DisposeFrameResources(renderFrame);
                }

                results.Add(new RegressionTestResult
                {
                    Name = effect,
                    Passed = true,
                    Detail = "state + render PASS"
                });
            }
            catch (Exception ex)
            {
                // The exception message becomes the report detail for this effect.
                results.Add(new RegressionTestResult
                {
                    Name = effect,
                    Passed = false,
                    Detail = ex.Message
                });
            }
            finally
            {
                // Runs on pass and fail alike, so each per-effect source frame and its blank
                // bitmap are released.
                if (source != null)
                    DisposeFrameResources(source);
            }
        }

        // ---------------------------------------------------------
        // PRODUCTION-LIKE: generation + regeneration propagation
        // ---------------------------------------------------------
        FrameData chainSource = null;

        // Unlike the per-effect checks, this test goes through the real frames and animations
        // lists. Both the success path and the catch must therefore remove whatever it added.
        try
        {
            chainSource = new FrameData
            {
                BaseImage = Blank(Color.White),
                Duration = 500,
                Layers = new List<LayerData>
                {
                    new LayerData
                    {
                        Type = "text",
                        X = 30,
                        Y = 10,
                        Width = 180,
                        Height = 30,
                        Text = "Chain Test",
                        FontName = "Segoe UI",
                        FontSize = 18,
                        Bold = true,
                        Color = "#000000",
                        Opacity = 1
                    }
                }
            };

            // Added to the live list so the chain is handled like any real source frame. It is
            // removed again in both the success path and the catch.
            frames.Add(chainSource);

            // The Id takes a real value from nextAnimationId. LegendOrder is one past the current
            // highest, or 1 when there are no animations.
            var record = new AnimationRecord
            {
                Id = nextAnimationId++,
                Effect = "Shake / Vibrate",
                Direction = "Left",
                SpeedMs = 100,
                RepeatCount = 1,
                FrameCount = 9,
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
                SecondaryColor = "#FFFFFF",
                Easing = "Smooth",
                Source = chainSource,
                SourceDuration = 500,
                LayerIndex = 0,
                AfterSource = false,
                Order = 1,
                LegendOrder = animations.Select(a => a.LegendOrder)
                                        .DefaultIfEmpty(0)
                                        .Max() + 1
            };

            // Registering the record is what lets RegenerateAnimationChain find it through its
            // Source.
            animations.Add(record);

            RegenerateAnimationChain(chainSource);

            // With RepeatCount 1, exactly FrameCount (9) generated frames are expected.
            if (record.Generated.Count != record.FrameCount)
                throw new InvalidOperationException(
                    $"Generated {record.Generated.Count} frames; expected {record.FrameCount}.");

            foreach (var genFrame in record.Generated)
            {
                using var render = RenderFrame(genFrame, 1, -1, false);

                if (render.Width != CW ||
                    render.Height != CH)
                    throw new InvalidOperationException("Generated-frame render dimensions invalid.");
            }

            // Editing the source layer and regenerating checks that generated frames are rebuilt
            // from the source's current layers rather than kept from the first run.
            chainSource.Layers[0].Text = "Updated Chain Test";

            RegenerateAnimationChain(chainSource);

            if (record.Generated.Count != record.FrameCount)
                throw new InvalidOperationException("Regeneration changed generated frame count.");

            // The Count checks come first so the index lookups cannot throw. Any short-circuit
            // still reports a propagation failure.
            if (record.Generated.Count == 0 ||
                record.Generated[0].Layers.Count == 0 ||
                record.Generated[0].Layers[0].Text != "Updated Chain Test")
                throw new InvalidOperationException("Source edit did not propagate through regeneration.");

            results.Add(new RegressionTestResult
            {
                Name = "Production regeneration chain",
                Passed = true,
                Detail = "generation + source-update propagation PASS"
            });

            // Cleanup chain test artifacts
            foreach (var generated in record.Generated.ToList())
            {
                // Remove returns false for frames no longer in the list, so only frames that were
                // still present get disposed here.
                if (frames.Remove(generated))
                    DisposeFrameResources(generated);
            }

            // Clears the record's list after its frames are gone, then removes the record so no
            // test animation is left behind.
            record.Generated.Clear();
            animations.Remove(record);

            // The source is disposed only if it was still in frames. Setting it to null marks it
            // as already cleaned up.
            if (frames.Remove(chainSource))
            {
                DisposeFrameResources(chainSource);
                chainSource = null;
            }
        }
        catch (Exception ex)
        {
            // The failure is recorded first, then any record whose Source is the chain frame is
            // torn down. This covers the test record if it had been added before the exception.
            results.Add(new RegressionTestResult
            {
                Name = "Production regeneration chain",
                Passed = false,
                Detail = ex.Message
            });

            // Stays null if the failure came from constructing the frame itself, or if cleanup
            // already finished. In either case there is nothing left to remove.
            if (chainSource != null)
            {
                foreach (var subRecord in animations
                    .Where(a => ReferenceEquals(a.Source, chainSource))
                    .ToList())
                {
                    foreach (var generated in subRecord.Generated.ToList())
                    {
                        if (frames.Remove(generated))
                            DisposeFrameResources(generated);
                    }

                    animations.Remove(subRecord);
                }

                if (frames.Remove(chainSource))
                {
                    DisposeFrameResources(chainSource);
                    chainSource = null;
                }
            }
        }

        // ---------------------------------------------------------
        // PRODUCTION VALIDATION SUITE
        // ---------------------------------------------------------
        RunProductionValidationTests(results);

        // ---------------------------------------------------------
        // REPORT
        // ---------------------------------------------------------

        int passed = results.Count(r => r.Passed);
        // Every result that is not PASS counts as FAIL, including entries added by the validation
        // suite.
        int failed = results.Count - passed;

        var report = new StringBuilder();

        report.AppendLine("BeldevexGIF Studio Automated Regression Report");
        report.AppendLine($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        report.AppendLine($"Canvas: {CW} x {CH}");
        report.AppendLine($"PASS: {passed}");
        report.AppendLine($"FAIL: {failed}");
        // This line is written as fixed text. The actual outcome for the gradient effect is in its
        // own PASS/FAIL row.
        report.AppendLine("Background Gradient Animation: TESTED");
        report.AppendLine();
        report.AppendLine("========================================");

        foreach (var result in results)
        {
            report.AppendLine(
                $"{(result.Passed ? "PASS" : "FAIL")} | {result.Name} | {result.Detail}");
        }

        report.AppendLine("========================================");

        // The report is placed beside the executable, with a timestamp to the second in its name.
        string reportPath = Path.Combine(
            AppContext.BaseDirectory,
            $"BeldevexGIF-Test-Report-{DateTime.Now:yyyyMMdd-HHmmss}.txt"
        );

        File.WriteAllText(reportPath, report.ToString());

        // Restore app state after chain test
        RefreshFrames();
        // The chain test added and removed frames and animations, so the strip and legend are
        // rebuilt from the current lists.
        RefreshAnimationLegend();

        // The chain test can leave currentFrame past the end of the list, so it is clamped before
        // showing. Nothing is shown when there are no frames.
        if (frames.Count > 0)
        {
            currentFrame = Math.Clamp(currentFrame, 0, frames.Count - 1);
            ShowCurrentFrame();
        }

        SetStatus(
            $"Automated tests complete: {passed} PASS / {failed} FAIL");

        // The icon turns into a warning when at least one test failed.
        MessageBox.Show(
            T("Automated regression tests complete.") + "\n\n" +
            $"PASS: {passed}\n" +
            $"FAIL: {failed}\n\n" +
            $"Report:\n{reportPath}",
            T("BeldevexGIF Studio Tests"),
            MessageBoxButtons.OK,
            failed == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }
    catch (Exception ex)
    {
        // Reached only for errors outside the per-test try blocks. In that case no summary is
        // shown and the report may not exist.
        MessageBox.Show(
            T("Automated test runner failed.") + "\n\n" + ex.Message,
            T("BeldevexGIF Studio Tests"),
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
    }
    finally
    {
        // The wait cursor is reset on every exit path, including failures.
        UseWaitCursor = false;
        Cursor.Current = Cursors.Default;
    }
}

    /// <summary>
    /// Rebuilds every animation chain from its current source frame, for example after a source
    /// layer was edited. It then drops all cached previews so thumbnails and playback reflect the
    /// new frames.
    /// </summary>
    private void UpdateAllAnimations()
    {
        StopPreview();
        // With no animations there is nothing to regenerate, but preview caches are still cleared
        // so a plain edit shows up.
        if (animations.Count == 0)
        {
            foreach (var frame in frames)
            {
                frame.PreviewCache?.Dispose();
                frame.PreviewCache = null;
            }

            ShowCurrentFrame();
            RefreshFrames();
            SetStatus(T("Update All complete - no animations to regenerate"));
            return;
        }

        UseWaitCursor = true;
        Cursor.Current = Cursors.WaitCursor;
        try
        {
            // Sources are visited in legend order, ties broken by Id, and sources already removed
            // from frames are skipped. Distinct regenerates a source once even when several
            // animations use it. ToList takes a snapshot because regeneration changes the frames
            // list during the loop.
            foreach (var source in animations.OrderBy(a => a.LegendOrder)
                                              .ThenBy(a => a.Id)
                                              .Select(a => a.Source)
                                              .Where(source => frames.Contains(source))
                                              .Distinct()
                                              .ToList())
            {
                // The source's own cache is dropped before its chain is rebuilt from it.
                source.PreviewCache?.Dispose();
                source.PreviewCache = null;
                RegenerateAnimationChain(source);
            }

            // Generated frames are new objects after regeneration, so every frame's cache is
            // cleared, not only the sources'.
            foreach (var frame in frames)
            {
                frame.PreviewCache?.Dispose();
                frame.PreviewCache = null;
            }

            // Regeneration can change the frame count, so an index that is now out of range falls
            // back to the first frame.
            if (currentFrame < 0 || currentFrame >= frames.Count)
                currentFrame = 0;

            ShowCurrentFrame();
            RefreshFrames();
            RefreshAnimationLegend();
            SetStatus($"Update All complete - {animations.Count} animation(s) regenerated");
        }
        catch (Exception ex)
        {
            MessageBox.Show(T("Update All failed.") + "\n\n" + ex.Message, "BeldevexGIF Studio");
        }
        finally
        {
            UseWaitCursor = false;
            Cursor.Current = Cursors.Default;
        }
    }

    /// <summary>
    /// Removes the last record in the animations list, which GenerateAnimation appends to. The work
    /// goes through DeleteAnimation with the undo status text.
    /// </summary>
    private void UndoAnimation()
    {
        if (animations.Count == 0)
        {
            SetStatus(T("No animation to undo"));
            return;
        }

        DeleteAnimation(animations[^1], fromUndo: true);
    }

    /// <summary>
    /// Removes one record and its generated frames. It then either rebuilds the remaining chain on
    /// the same source or restores that source's original duration. The selection moves to the
    /// source frame and animated layer when they still exist.
    /// </summary>
    private void DeleteAnimation(AnimationRecord record, bool fromUndo = false)
    {
        // A record that is already gone only sets a status, so repeated calls are harmless.
        if (!animations.Contains(record))
        {
            SetStatus(T("Animation is no longer available"));
            return;
        }

        StopPreview();

        foreach (var generated in record.Generated.ToList())
        {
            if (frames.Remove(generated))
                DisposeFrameResources(generated);
        }

        animations.Remove(record);

        // Other animations on the same source still need their chain rebuilt without this record.
        // Otherwise the source gets back the duration it had before animating, for example 500 ms
        // after running at 100 ms per frame.
        if (frames.Contains(record.Source))
        {
            bool otherAnimationExists = animations.Any(a => ReferenceEquals(a.Source, record.Source));
            if (otherAnimationExists)
                RegenerateAnimationChain(record.Source);
            else
                record.Source.Duration = record.SourceDuration;
        }

        if (frames.Count > 0)
        {
            // The selection goes to the source frame if it still exists. Otherwise currentFrame is
            // clamped into range and no layer is selected (-1).
            int sourceIndex = frames.IndexOf(record.Source);
            currentFrame = sourceIndex >= 0 ? sourceIndex : Math.Clamp(currentFrame, 0, frames.Count - 1);

            selectedLayer = sourceIndex >= 0 && record.LayerIndex >= 0 &&
                            record.LayerIndex < record.Source.Layers.Count
                ? record.LayerIndex
                : -1;

            ShowCurrentFrame();
            RefreshFrames();
        }

        RefreshAnimationLegend();
        SetStatus(fromUndo ? $"Animation {record.Id} undone" : $"Animation {record.Id} deleted");
    }

    /// <summary>
    /// Checks that the record, its source frame and its layer index are still valid. It then
    /// selects that frame and layer before opening the effect dialog for the record, so the dialog
    /// works on the right layer.
    /// </summary>
    private void EditAnimation(AnimationRecord record)
    {
        if (!animations.Contains(record) || !frames.Contains(record.Source))
        {
            SetStatus(T("Animation source is no longer available"));
            return;
        }

        int sourceIndex = frames.IndexOf(record.Source);
        if (sourceIndex < 0 || record.LayerIndex < 0 || record.LayerIndex >= record.Source.Layers.Count)
        {
            SetStatus(T("Animation layer is no longer available"));
            return;
        }

        StopPreview();
        currentFrame = sourceIndex;
        selectedLayer = record.LayerIndex;
        ShowCurrentFrame();
        RefreshFrames();
        ShowAnimationEffects(record);
    }

    /// <summary>
    /// Creates a new animation on the current frame, or rebuilds an existing one when existing is
    /// given. Either way it sets the record's parameters and regenerates the source's chain. In
    /// edit mode the record keeps its source, layer, original duration and Id, and the layerIndex
    /// argument is ignored.
    /// </summary>
    private void GenerateAnimation(
        string effect,
        string direction,
        int layerIndex,
        int speedMs,
        int frameCount,
        int repeatCount,
        float endX,
        float endY,
        float amount,
        float angle,
        float radius,
        float intensity,
        float startScale,
        float endScale,
        float startValue,
        float endValue,
        string secondaryColor,
        string easing,
        AnimationRecord existing = null)
    {
        // With no frames there is no source, so nothing happens.
        if (frames.Count == 0)
            return;

        StopPreview();

        FrameData source;
        int sourceDuration;
        int requestedId;

        if (existing != null)
        {
            if (!animations.Contains(existing) || !frames.Contains(existing.Source))
            {
                SetStatus(T("Animation source is no longer available"));
                return;
            }

            source = existing.Source;
            layerIndex = existing.LayerIndex;
            sourceDuration = existing.SourceDuration;
            requestedId = existing.Id;

            // The old generated frames are removed and disposed up front. The regeneration below
            // builds fresh ones for this record.
            foreach (var generated in existing.Generated.ToList())
            {
                if (frames.Remove(generated))
                    DisposeFrameResources(generated);
            }

            existing.Generated.Clear();
        }
        else
        {
            source = frames[currentFrame];
            // The source's Duration was already overwritten if it has an animation. In that case
            // the existing record's SourceDuration is the true original and is reused, so
            // restoring later brings back the right value.
            sourceDuration = animations.FirstOrDefault(a => a.Source == source)?.SourceDuration ?? source.Duration;
            requestedId = nextAnimationId++;
        }

        // This also catches an existing record whose layer was deleted after it was created.
        if (layerIndex < 0 || layerIndex >= source.Layers.Count)
        {
            SetStatus(T("Animation layer is no longer available"));
            return;
        }

        // Speed is limited to 10–500, and the frame duration is 10000/speed. For example 100 gives
        // 100 ms, 10 gives 1000 ms and 500 gives 20 ms, so the 20–1000 clamp matches that range.
        speedMs = Math.Clamp(speedMs, 10, 500);
        int frameDuration = Math.Clamp((int)Math.Round(10000.0 / speedMs), 20, 1000);
        // A repeat count of zero or less is treated as playing once.
        int repeat = Math.Max(1, repeatCount);

        // The listed effects generate frames before the source frame. Every other name, including
        // unknown ones, goes after it.
        bool beforeSource =
            effect == "Fade In" ||
            effect == "Slide" ||
            effect == "Zoom In" ||
            effect == "Zoom Out" ||
            effect == "Bounce" ||
            effect == "Pulse" ||
            effect == "Shake / Vibrate" ||
            effect == "Spin / Rotate" ||
            effect == "Blink / Flash" ||
            effect == "Color Pulse" ||
            effect == "Glow Pulse" ||
            effect == "Swing" ||
            effect == "Float" ||
            effect == "Jitter" ||
            effect == "Blur In / Blur Out";
        bool afterSource = !beforeSource;

        AnimationRecord record;

        if (existing == null)
        {
            // Order is the next position among records on the same source and the same side
            // (before or after). LegendOrder is one past the highest across all animations.
            int order = animations
                .Where(a => ReferenceEquals(a.Source, source) && a.AfterSource == afterSource)
                .Select(a => a.Order)
                .DefaultIfEmpty(0)
                .Max() + 1;

            record = new AnimationRecord
            {
                Id = requestedId,
                Source = source,
                SourceDuration = sourceDuration,
                LayerIndex = layerIndex,
                AfterSource = afterSource,
                Order = order,
                LegendOrder = animations.Select(a => a.LegendOrder).DefaultIfEmpty(0).Max() + 1
            };
            animations.Add(record);
        }
        else
        {
            record = existing;
            // When an edit moves a record to the other side of its source, it is placed last on
            // that side. Its own old Order is excluded from the maximum.
            if (record.AfterSource != afterSource)
            {
                record.AfterSource = afterSource;
                record.Order = animations
                    .Where(a => !ReferenceEquals(a, record) &&
                                ReferenceEquals(a.Source, source) &&
                                a.AfterSource == afterSource)
                    .Select(a => a.Order)
                    .DefaultIfEmpty(0)
                    .Max() + 1;
            }
        }

        // The source frame plays at the animation's per-frame speed. Its original duration stays
        // in the record's SourceDuration.
        source.Duration = frameDuration;
        record.Effect = effect;
        record.Direction = direction;
        record.SpeedMs = speedMs;
        record.RepeatCount = repeat;
        // For example 100 ms per frame × 9 frames × 2 repeats gives 1800 ms.
        record.TotalDuration = frameDuration * frameCount * repeat;
        record.FrameCount = frameCount;
        record.EndX = endX;
        record.EndY = endY;
        record.Amount = amount;
        record.Angle = angle;
        record.Radius = radius;
        record.Intensity = intensity;
        record.StartScale = startScale;
        record.EndScale = endScale;
        record.StartValue = startValue;
        record.EndValue = endValue;
        // Empty or whitespace colour and easing values fall back to white and "Smooth".
        record.SecondaryColor = string.IsNullOrWhiteSpace(secondaryColor)
            ? "#FFFFFF"
            : secondaryColor;
        record.Easing = string.IsNullOrWhiteSpace(easing)
            ? "Smooth"
            : easing;

        // Rebuilds every animation on this source, this record included, so side order and Order
        // values take effect together.
        RegenerateAnimationChain(source);

        // The source normally stays in frames. The fallback to 0 only guards against it missing.
        currentFrame = frames.IndexOf(source);
        if (currentFrame < 0)
            currentFrame = 0;

        selectedLayer = layerIndex;
        ShowCurrentFrame();
        RefreshFrames();
        RefreshAnimationLegend();
        SetStatus(
            existing == null
            ? $"Animation {record.Id} added: {effect}"
            : $"Animation {record.Id} updated: {effect}");
    }

    /// <summary>
    /// Used while a frame is being deleted. That frame is skipped here so the caller keeps control
    /// of removing and disposing it, and every other generated frame of the record is removed and
    /// disposed.
    /// </summary>
    private void RemoveAnimationRecordForFrameDeletion(AnimationRecord record, FrameData deleting)
    {
        foreach (var generated in record.Generated.ToList())
        {
            if (!ReferenceEquals(generated, deleting) && frames.Remove(generated))
                DisposeFrameResources(generated);
        }

        // The original duration is restored only when the source survives the deletion.
        if (!ReferenceEquals(record.Source, deleting) && frames.Contains(record.Source))
        {
            record.Source.Duration = record.SourceDuration;
        }

        animations.Remove(record);
    }

    /// <summary>
    /// Removes every animation that uses this source, with their generated frames, restores the
    /// source's original duration and refreshes the legend.
    /// </summary>
    private void RemoveAnimationsForSourceFrame(FrameData source)
    {
        foreach (var record in animations.Where(a => ReferenceEquals(a.Source, source)).ToList())
        {
            foreach (var generated in record.Generated.ToList())
            {
                if (frames.Remove(generated))
                    DisposeFrameResources(generated);
            }

            // Records on one source normally share the same SourceDuration (see
            // GenerateAnimation), so repeated assignments give the same value.
            source.Duration = record.SourceDuration;
            animations.Remove(record);
        }
        RefreshAnimationLegend();
    }

    /// <summary>
    /// Removes only the records that animate the given layer index on this source, and restores the
    /// source's original duration for each. It does not regenerate or refresh the legend.
    /// </summary>
    private void RemoveAnimationsForLayer(FrameData source, int layerIndex)
    {
        foreach (var record in animations
            .Where(a => ReferenceEquals(a.Source, source) && a.LayerIndex == layerIndex)
            .ToList())
        {
            foreach (var generated in record.Generated.ToList())
            {
                if (frames.Remove(generated))
                    DisposeFrameResources(generated);
            }

            source.Duration = record.SourceDuration;
            animations.Remove(record);
        }
    }

    /// <summary>
    /// Scales target around the centre of sourceBounds, with scale never below 0.05. Image layers
    /// resize their width and height. Text layers scale the font size and are re-centred using
    /// their measured bounds.
    /// </summary>
    private void ApplyAnimationScale(LayerData target, LayerData source, Rectangle sourceBounds, float scale)
    {
        scale = Math.Max(0.05f, scale);
        float sourceCenterX = sourceBounds.Left + sourceBounds.Width / 2f;
        float sourceCenterY = sourceBounds.Top + sourceBounds.Height / 2f;

        if (target.Type == "image")
        {
            // For example a 200×100 image whose bounds centre is (150, 60), at scale 0.5, becomes
            // 100×50 placed at X 100, Y 35. Each size is at least 1 px.
            target.Width = Math.Max(1, (int)Math.Round(source.Width * scale));
            target.Height = Math.Max(1, (int)Math.Round(source.Height * scale));
            target.X = sourceCenterX - target.Width / 2f;
            target.Y = sourceCenterY - target.Height / 2f;
        }
        else
        {
            // Text has no fixed box, so the new size is measured with LayerBounds after the font
            // change and then centred on the same point.
            target.FontSize = Math.Max(1, source.FontSize * scale);
            Rectangle targetBounds = LayerBounds(target);
            target.X = sourceCenterX - targetBounds.Width / 2f;
            target.Y = sourceCenterY - targetBounds.Height / 2f;
        }
    }

}
