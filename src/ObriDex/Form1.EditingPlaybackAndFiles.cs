/*
 * Edits the frames of a banner animation and their text and image layers, plays a timed preview,
 * saves and opens JSON projects, and exports animated GIFs through Magick.NET. Frames and layers
 * live in shared fields (frames, currentFrame, selectedLayer) that most methods index directly,
 * and the code keeps at least one frame in the list. Animation records point at a source frame, a
 * layer index and the generated frames that sit in the same frames list. Editing methods therefore
 * stop playback, fix or remove records, then refresh the canvas, frame strip and legend. Save
 * writes only source frames, and open rebuilds the generated ones by regenerating each chain.
 */
using System.Drawing.Imaging;
using System.Text.Json;
using ImageMagick;

namespace ObriDex;

public partial class Form1 : Form
{
    /// <summary>
    /// The copy gets its own bitmap and cloned layers, so editing one frame does not change the
    /// other. No animation record points at the copy, so it plays as a plain frame.
    /// </summary>
    private void DuplicateFrame()
    {
        if (frames.Count == 0)
            return;
        // Playback works from a list captured when it started, so it is stopped before the frame
        // list changes.
        StopPreview();
        FrameData original = frames[currentFrame];
        FrameData copy = new FrameData
        {
            BaseImage = new Bitmap(original.BaseImage),
            Layers = original.Layers.Select(x => x.Clone()).ToList(),
            Duration = original.Duration
        };
        // With frames [A, B, C] and currentFrame 1, the copy goes to index 2 and becomes the
        // current frame.
        frames.Insert(currentFrame + 1, copy);
        currentFrame++;
        ShowCurrentFrame();
        RefreshFrames();
    }

    private void DeleteFrame()
    {
        // Other methods index frames[currentFrame] without checking the count, so the last frame
        // is never removed.
        if (frames.Count <= 1)
        {
            MessageBox.Show(T("A project must contain at least one frame."), "BeldevexGIF Studio");
            return;
        }

        StopPreview();

        FrameData deleting = frames[currentFrame];

        // Deleting a source frame also deletes derived/generated frames that came
        // from this source. This makes animation removal predictable and prevents
        // hidden generated frames from staying inside the project.
        foreach (AnimationRecord animation in animations.Where(a => a.Source == deleting).ToList())
            RemoveAnimationRecordForFrameDeletion(animation, deleting);

        // If the record removal above already took this frame out of the list, it is neither
        // disposed nor removed again here.
        if (frames.Contains(deleting))
        {
            DisposeFrameResources(deleting);
            frames.Remove(deleting);
        }

        // Keeps the index in range after the list shrinks. Deleting index 3 of four frames leaves
        // three, so currentFrame becomes 2.
        currentFrame = Math.Min(currentFrame, frames.Count - 1);
        ShowCurrentFrame();
        RefreshFrames();
        RefreshAnimationLegend();
    }

    /// <summary>
    /// Resets the current frame to a blank background with no layers, and drops every animation
    /// record this frame is a source or a result of.
    /// </summary>
    private void ClearFrame()
    {
        StopPreview();
        FrameData frame = frames[currentFrame];

        // Animations tied to this frame are removed: their generated frames leave the
        // project and a different source frame gets its original duration back.
        foreach (AnimationRecord animation in animations.Where(a => a.Source == frame || a.Generated.Contains(frame)).ToList())
        {
            // Only the other generated frames leave the project. If the cleared frame is itself
            // generated, it stays as a plain frame because its record is dropped below.
            foreach (FrameData generated in animation.Generated.ToList())
            {
                if (generated != frame && frames.Remove(generated))
                    DisposeFrameResources(generated);
            }

            // The Contains check skips restoring a duration on a source that is no longer in the
            // project.
            if (animation.Source != frame && frames.Contains(animation.Source))
                animation.Source.Duration = animation.SourceDuration;

            animations.Remove(animation);
        }

        // Removals can sit before this frame, so its index is looked up again. With a source at 0,
        // generated frames at 1 to 3, and frame 3 cleared, frames 1 and 2 go and the frame ends at
        // index 1.
        currentFrame = frames.IndexOf(frame);
        using Graphics graphics = Graphics.FromImage(frame.BaseImage);
        // Graphics.Clear fills the whole base bitmap, so anything painted into it is lost, not
        // only the background.
        graphics.Clear(backgroundColor);
        foreach (LayerData layer in frame.Layers)
            layer.CachedImage?.Dispose();
        frame.Layers.Clear();
        // No layers remain, so no index can stay selected.
        selectedLayer = -1;
        InvalidateCurrentFrame();
        UpdatePreviewImage();
        RefreshFrames();
        RefreshAnimationLegend();
        SetStatus(T("Frame cleared"));
    }

    /// <summary>
    /// Repaints only the current frame's base image. Other frames keep their old background, and
    /// the new color is used by later clears.
    /// </summary>
    private void ChooseBackground()
    {
        using ColorDialog picker = new ColorDialog { Color = backgroundColor, FullOpen = true };
        if (picker.ShowDialog(this) != DialogResult.OK)
            return;
        backgroundColor = picker.Color;
        using Graphics graphics = Graphics.FromImage(frames[currentFrame].BaseImage);
        graphics.Clear(backgroundColor);
        InvalidateCurrentFrame();
        UpdatePreviewImage();
        SetStatus(T("Background changed"));
    }

    /// <summary>
    /// Adds an image layer to the current frame after the user places it. SVG files keep their
    /// original bytes, and other formats are re-encoded as PNG.
    /// </summary>
    private void AddImage()
    {
        using OpenFileDialog picker = new OpenFileDialog
        {
            Title = T("Add Image"),
            Filter = T("Images") + "|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp;*.svg|" + T("All files") + "|*.*"
        };

        if (picker.ShowDialog(this) != DialogResult.OK)
            return;

        try
        {
            // The extension test ignores case, so ".SVG" also takes the SVG path.
            if (string.Equals(Path.GetExtension(picker.FileName), ".svg", StringComparison.OrdinalIgnoreCase))
            {
                byte[] svgData = File.ReadAllBytes(picker.FileName);
                // The format is set explicitly because the bytes are read without a file name to
                // infer it from.
                MagickReadSettings settings = new MagickReadSettings { Format = MagickFormat.Svg };
                using MagickImage svg = new MagickImage(svgData, settings);
                using ImagePlacementDialog placement = new ImagePlacementDialog((int)svg.Width, (int)svg.Height, CW, CH);
                // Cancelling placement returns before any layer is added.
                if (placement.ShowDialog(this) != DialogResult.OK)
                    return;

                frames[currentFrame].Layers.Add(new LayerData
                {
                    Type = "image",
                    X = placement.XValue,
                    Y = placement.YValue,
                    Width = placement.WValue,
                    Height = placement.HValue,
                    SvgBase64 = Convert.ToBase64String(svgData)
                });
            }
            else
            {
                using Image source = Image.FromFile(picker.FileName);
                using ImagePlacementDialog placement = new ImagePlacementDialog(source.Width, source.Height, CW, CH);
                if (placement.ShowDialog(this) != DialogResult.OK)
                    return;

                using MemoryStream ms = new MemoryStream();
                // Storing PNG bytes makes the layer independent of the source file and its format
                // once the image is disposed.
                source.Save(ms, ImageFormat.Png);
                frames[currentFrame].Layers.Add(new LayerData
                {
                    Type = "image",
                    X = placement.XValue,
                    Y = placement.YValue,
                    Width = placement.WValue,
                    Height = placement.HValue,
                    ImageBase64 = Convert.ToBase64String(ms.ToArray())
                });
            }

            // The new layer is appended, and the layer-order methods treat the end of the list as
            // the front, so it lands on top and is selected.
            selectedLayer = frames[currentFrame].Layers.Count - 1;
            InvalidateCurrentFrame();
            UpdatePreviewImage();
            SetStatus("Added editable image: " + Path.GetFileName(picker.FileName));
        }
        catch (Exception ex)
        {
            // Decoding or reading failures land here before Layers.Add, so nothing is added.
            MessageBox.Show(T("Could not add image.") + "\n\n" + ex.Message, "BeldevexGIF Studio");
        }
    }

    private void AddText()
    {
        using TextLayerDialog dialog = new TextLayerDialog();
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        // Whitespace-only text adds no layer.
        if (string.IsNullOrWhiteSpace(dialog.TextValue))
            return;

        // ColorTranslator.ToHtml drops alpha, so the stored text color is opaque.
        frames[currentFrame].Layers.Add(new LayerData
        {
            Type = "text",
            X = dialog.XValue,
            Y = dialog.YValue,
            Text = dialog.TextValue,
            FontName = dialog.FontName,
            FontSize = dialog.FontSize,
            Bold = dialog.Bold,
            Color = ColorTranslator.ToHtml(dialog.TextColor)
        });
        selectedLayer = frames[currentFrame].Layers.Count - 1;
        InvalidateCurrentFrame();
        UpdatePreviewImage();
        SetStatus(T("Editable text added"));
    }

    /// <summary>
    /// Removes the selected layer from the current frame, drops its animations and shifts the layer
    /// indices of the frame's other animations.
    /// </summary>
    private void DeleteSelectedLayer()
    {
        if (frames.Count == 0)
        {
            SetStatus(T("Select a text or image layer first"));
            return;
        }

        // Keeps currentFrame in range before it is used as an index.
        currentFrame = Math.Clamp(currentFrame, 0, frames.Count - 1);
        if (selectedLayer < 0 || selectedLayer >= frames[currentFrame].Layers.Count)
        {
            SetStatus(T("Select a text or image layer first"));
            return;
        }

        StopPreview();
        int deletedLayer = selectedLayer;
        FrameData frame = frames[currentFrame];

        // The layer belongs to this frame, so animations for this frame must also go away.
        RemoveAnimationsForLayer(frame, deletedLayer);

        // The cached bitmap is disposed before the layer leaves the list, where nothing would
        // reach it.
        frame.Layers[deletedLayer].CachedImage?.Dispose();
        frame.Layers.RemoveAt(deletedLayer);

        // Animations on this frame that point at later layers move down by one.
        foreach (AnimationRecord animation in animations.Where(a => a.Source == frame && a.LayerIndex > deletedLayer))
            animation.LayerIndex--;

        // Called only after indices are shifted, so the chain is rebuilt against the final layer
        // order.
        RegenerateAnimationChain(frame);
        // The frame's position is looked up again in case the rebuilt chain moved it.
        currentFrame = frames.IndexOf(frame);
        selectedLayer = -1;
        InvalidateCurrentFrame();
        UpdatePreviewImage();
        RefreshFrames();
        RefreshAnimationLegend();
        SetStatus(T("Selected layer deleted"));
    }

    /// <summary>
    /// Moves only X, and Y is kept. All three align methods do nothing without a valid selection.
    /// </summary>
    private void AlignLayerLeft()
    {
        if (frames.Count == 0 || selectedLayer < 0 || selectedLayer >= frames[currentFrame].Layers.Count)
            return;
        frames[currentFrame].Layers[selectedLayer].X = 0f;
        InvalidateCurrentFrame();
        UpdatePreviewImage();
        SetStatus(T("Layer aligned left"));
    }

    private void AlignLayerCenter()
    {
        if (frames.Count == 0 || selectedLayer < 0 || selectedLayer >= frames[currentFrame].Layers.Count)
            return;
        LayerData layer = frames[currentFrame].Layers[selectedLayer];
        Rectangle bounds = LayerBounds(layer);
        // Uses float division, so odd gaps give half pixels. With CW 401 and a 100-wide layer, X
        // becomes 150.5.
        layer.X = (CW - bounds.Width) / 2f;
        InvalidateCurrentFrame();
        UpdatePreviewImage();
        SetStatus(T("Layer aligned center"));
    }

    private void AlignLayerRight()
    {
        if (frames.Count == 0 || selectedLayer < 0 || selectedLayer >= frames[currentFrame].Layers.Count)
            return;
        LayerData layer = frames[currentFrame].Layers[selectedLayer];
        Rectangle bounds = LayerBounds(layer);
        // With CW 400 and a 100-wide layer, X becomes 300, so the right edge touches the canvas
        // edge.
        layer.X = CW - bounds.Width;
        InvalidateCurrentFrame();
        UpdatePreviewImage();
        SetStatus(T("Layer aligned right"));
    }

    /// <summary>
    /// Remaps LayerIndex on this frame's records after one layer moves from oldIndex to newIndex,
    /// shifting the layers in between by one.
    /// </summary>
    private void UpdateAnimationLayerIndicesForMove(FrameData source, int oldIndex, int newIndex)
    {
        if (oldIndex == newIndex)
            return;

        foreach (AnimationRecord animation in animations.Where(a => a.Source == source))
        {
            // The moved layer's records follow it to its new index.
            if (animation.LayerIndex == oldIndex)
            {
                animation.LayerIndex = newIndex;
            }
            else if (oldIndex < newIndex && animation.LayerIndex > oldIndex && animation.LayerIndex <= newIndex)
            {
                // Moving 1 to 3 among layers 0 to 3 makes layer 1 into 3, 2 into 1 and 3 into 2,
                // while 0 is unchanged.
                animation.LayerIndex--;
            }
            else if (oldIndex > newIndex && animation.LayerIndex >= newIndex && animation.LayerIndex < oldIndex)
            {
                // Moving 3 to 0 makes layer 3 into 0, 0 into 1, 1 into 2 and 2 into 3.
                animation.LayerIndex++;
            }
        }
    }

    private void BringLayerToFront()
    {
        if (frames.Count == 0 || selectedLayer < 0)
            return;

        FrameData frame = frames[currentFrame];
        List<LayerData> layers = frame.Layers;
        // A layer already last is already in front, so nothing changes.
        if (selectedLayer >= layers.Count || selectedLayer == layers.Count - 1)
            return;

        int oldIndex = selectedLayer;
        int newIndex = layers.Count - 1;
        LayerData layer = layers[oldIndex];
        // Remove then Add shifts every later layer down one, which the index helper mirrors.
        layers.RemoveAt(oldIndex);
        layers.Add(layer);

        UpdateAnimationLayerIndicesForMove(frame, oldIndex, newIndex);
        selectedLayer = newIndex;
        InvalidateCurrentFrame();
        UpdatePreviewImage();
        RefreshAnimationLegend();
        SetStatus(T("Layer brought to front"));
    }

    private void BringLayerForward()
    {
        if (frames.Count == 0 || selectedLayer < 0)
            return;

        FrameData frame = frames[currentFrame];
        List<LayerData> layers = frame.Layers;
        // The last layer has no layer above it to swap with.
        if (selectedLayer >= layers.Count - 1)
            return;

        int oldIndex = selectedLayer;
        int newIndex = oldIndex + 1;
        (layers[oldIndex], layers[newIndex]) = (layers[newIndex], layers[oldIndex]);

        UpdateAnimationLayerIndicesForMove(frame, oldIndex, newIndex);
        selectedLayer = newIndex;
        InvalidateCurrentFrame();
        UpdatePreviewImage();
        RefreshAnimationLegend();
        SetStatus(T("Layer brought forward"));
    }

    private void SendLayerBackward()
    {
        // Index 0 is already the back, and a negative index means no selection.
        if (frames.Count == 0 || selectedLayer <= 0)
            return;

        FrameData frame = frames[currentFrame];
        List<LayerData> layers = frame.Layers;
        if (selectedLayer >= layers.Count)
            return;

        int oldIndex = selectedLayer;
        int newIndex = oldIndex - 1;
        (layers[oldIndex], layers[newIndex]) = (layers[newIndex], layers[oldIndex]);

        UpdateAnimationLayerIndicesForMove(frame, oldIndex, newIndex);
        selectedLayer = newIndex;
        InvalidateCurrentFrame();
        UpdatePreviewImage();
        RefreshAnimationLegend();
        SetStatus(T("Layer sent backward"));
    }

    private void SendLayerToBack()
    {
        if (frames.Count == 0 || selectedLayer <= 0)
            return;

        FrameData frame = frames[currentFrame];
        List<LayerData> layers = frame.Layers;
        if (selectedLayer >= layers.Count)
            return;

        int oldIndex = selectedLayer;
        int newIndex = 0;
        LayerData layer = layers[oldIndex];
        layers.RemoveAt(oldIndex);
        // Insert at 0 shifts every earlier layer up one, which the helper's increment branch
        // mirrors.
        layers.Insert(0, layer);

        UpdateAnimationLayerIndicesForMove(frame, oldIndex, newIndex);
        selectedLayer = newIndex;
        InvalidateCurrentFrame();
        UpdatePreviewImage();
        RefreshAnimationLegend();
        SetStatus(T("Layer sent to back"));
    }

    /// <summary>
    /// Edits only text layers, through the same dialog used to add them, filled from the layer.
    /// </summary>
    private void EditSelectedText()
    {
        if (frames.Count == 0 || selectedLayer < 0 || selectedLayer >= frames[currentFrame].Layers.Count)
        {
            SetStatus(T("Select a text layer first"));
            return;
        }

        LayerData layer = frames[currentFrame].Layers[selectedLayer];
        if (layer.Type != "text")
        {
            SetStatus(T("Selected layer is not text"));
            return;
        }

        using TextLayerDialog dialog = new TextLayerDialog(layer);
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        // Blank text cancels the edit, so the layer keeps all its old values.
        if (string.IsNullOrWhiteSpace(dialog.TextValue))
            return;

        layer.X = dialog.XValue;
        layer.Y = dialog.YValue;
        layer.Text = dialog.TextValue;
        layer.FontName = dialog.FontName;
        layer.FontSize = dialog.FontSize;
        layer.Bold = dialog.Bold;
        layer.Color = ColorTranslator.ToHtml(dialog.TextColor);
        InvalidateCurrentFrame();
        UpdatePreviewImage();
        SetStatus(T("Text layer updated"));
    }

    /// <summary>
    /// Swaps the pixels of the selected image layer, keeping its position and size. The file filter
    /// offers no SVG here.
    /// </summary>
    private void ReplaceSelectedImage()
    {
        if (frames.Count == 0 || selectedLayer < 0 || selectedLayer >= frames[currentFrame].Layers.Count)
        {
            SetStatus(T("Select an image layer first"));
            return;
        }

        LayerData layer = frames[currentFrame].Layers[selectedLayer];
        if (layer.Type != "image")
        {
            SetStatus(T("Selected layer is not an image"));
            return;
        }

        using OpenFileDialog picker = new OpenFileDialog
        {
            Title = T("Replace Image"),
            Filter = T("Images") + "|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|" + T("All files") + "|*.*"
        };

        if (picker.ShowDialog(this) != DialogResult.OK)
            return;

        try
        {
            using Image source = Image.FromFile(picker.FileName);
            using MemoryStream ms = new MemoryStream();
            source.Save(ms, ImageFormat.Png);

            // The old cache is disposed and the reference cleared, so no disposed bitmap stays
            // attached to the layer.
            layer.CachedImage?.Dispose();
            layer.CachedImage = null;
            layer.ImageBase64 = Convert.ToBase64String(ms.ToArray());
            // Emptied so a layer that held an SVG now carries only the new PNG data.
            layer.SvgBase64 = "";
            InvalidateCurrentFrame();
            UpdatePreviewImage();
            SetStatus(T("Image replaced") + ": " + Path.GetFileName(picker.FileName));
        }
        catch (Exception ex)
        {
            MessageBox.Show(T("Could not replace image.") + "\n\n" + ex.Message, "BeldevexGIF Studio");
        }
    }

    /// <summary>
    /// Renders a frame once with the same arguments StartPreview uses, then hands out a copy, so
    /// callers can dispose what they get without touching the cache.
    /// </summary>
    private Bitmap GetPreviewFrame(FrameData f)
    {
        // Preview-only bitmap cache.
        if (f.PreviewCache == null)
            f.PreviewCache = RenderFrame(f, 4, -1, true);
        return new Bitmap(f.PreviewCache);
    }

    /// <summary>
    /// Returns the frame order used by preview and GIF export. With no animations it is a copy of
    /// the full list.
    /// </summary>
    private List<FrameData> GetAnimationPlaybackFrames()
    {
        if (animations.Count == 0)
            return frames.ToList();

        // Source frames that produced generated animation frames are skipped;
        // their generated frames play in their place.
        HashSet<FrameData> animatedSources = animations
            .Where(a => a.Generated.Count > 0)
            .Select(a => a.Source)
            .ToHashSet();

        return frames.Where(f => !animatedSources.Contains(f)).ToList();
    }

    private void StartPreview()
    {
        if (frames.Count == 0)
            return;

        // The list is fixed for this run, so frames added or removed later are not seen until the
        // preview restarts.
        previewPlaybackFrames = GetAnimationPlaybackFrames();
        if (previewPlaybackFrames.Count == 0)
            return;

        // Render and cache every frame before the clock starts so the first
        // visible frame is not delayed by rendering.
        UseWaitCursor = true;
        Cursor.Current = Cursors.WaitCursor;
        try
        {
            foreach (FrameData frame in previewPlaybackFrames)
                frame.PreviewCache ??= RenderFrame(frame, 4, -1, true);
        }
        finally
        {
            UseWaitCursor = false;
            Cursor.Current = Cursors.Default;
        }

        // Playback time is measured from the clock restart below, and previewFrameStartMs holds
        // the start time of the frame at playIndex.
        playing = true;
        playIndex = 0;

        previewFrameStartMs = 0;
        SetPreviewBitmap(GetPreviewFrame(previewPlaybackFrames[0]));
        previewClock.Restart();

        // A smaller timer interval makes playback smoother; each frame's own
        // duration decides when playback advances.
        timer.Interval = 15;
        timer.Start();
        SetStatus(T("Preview playing"));
    }

    /// <summary>
    /// Picks the frame by elapsed time, not by tick count. Late ticks skip frames rather than slow
    /// playback down.
    /// </summary>
    private void PreviewTick()
    {
        if (!playing || previewPlaybackFrames.Count == 0)
            return;

        long elapsed = previewClock.ElapsedMilliseconds;

        // With durations 100, 100 and 100 and a tick at 250 ms, the loop passes two frame ends and
        // stops at playIndex 2 with a start time of 200.
        while (playIndex < previewPlaybackFrames.Count - 1)
        {
            // A 20 ms floor keeps zero or tiny durations from flashing by in less than one timer
            // interval.
            int duration = Math.Max(20, previewPlaybackFrames[playIndex].Duration);
            long nextFrameStart = previewFrameStartMs + duration;
            if (elapsed < nextFrameStart)
                break;

            previewFrameStartMs = nextFrameStart;
            playIndex++;
        }

        SetPreviewBitmap(GetPreviewFrame(previewPlaybackFrames[playIndex]));

        // The preview plays once. It stops after the last frame has shown for its full duration
        // and does not loop.
        if (playIndex >= previewPlaybackFrames.Count - 1)
        {
            int lastDuration = Math.Max(20, previewPlaybackFrames[playIndex].Duration);
            if (elapsed >= previewFrameStartMs + lastDuration)
            {
                playing = false;
                timer.Stop();
                previewClock.Stop();
                SetStatus(T("Preview complete"));
            }
        }
    }

    private void TogglePreview()
    {
        if (playing)
            StopPreview();
        else
            StartPreview();
    }

    private void StopPreview()
    {
        playing = false;
        // The null check lets this run when the timer does not exist yet.
        timer?.Stop();
        previewClock.Stop();
        previewFrameStartMs = 0;
        // Shows the current editing frame again in place of the last preview frame, when there is
        // a frame and a preview control to show it in.
        if (frames.Count > 0 && preview != null)
            UpdatePreviewImage();
    }

    /* Save only the source frames. Animation results are generated frames tracked by
       AnimationRecord and are left out of the file. */
    private void SaveProject()
    {
        using SaveFileDialog dialog = new SaveFileDialog
        {
            Title = T("Save BeldevexGIF Project"),
            Filter = T("BeldevexGIF Project") + "|*.vexagif",
            DefaultExt = "vexagif"
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        try
        {
            ProjectFile project = new ProjectFile
            {
                Width = CW,
                Height = CH,
                Background = ColorTranslator.ToHtml(backgroundColor)
            };

            // Only base frames are saved; generated animation frames are skipped.
            HashSet<FrameData> generatedFrames = animations.SelectMany(a => a.Generated).ToHashSet();
            // With frames [S0, G1, G2, S1] where the G frames are generated, sourceFrames is [S0,
            // S1].
            List<FrameData> sourceFrames = frames.Where(f => !generatedFrames.Contains(f)).ToList();

            foreach (FrameData frame in sourceFrames)
            {
                using MemoryStream baseMs = new MemoryStream();
                // Both the bare base image and a flattened render are written. OpenProject reads
                // back only the base PNG and the layers.
                frame.BaseImage.Save(baseMs, ImageFormat.Png);

                using Bitmap composed = RenderFrame(frame, 4, -1, false);
                using MemoryStream ms = new MemoryStream();
                composed.Save(ms, ImageFormat.Png);
                project.Frames.Add(new ProjectFrame
                {
                    Duration = frame.Duration,
                    PngBase64 = Convert.ToBase64String(ms.ToArray()),
                    BasePngBase64 = Convert.ToBase64String(baseMs.ToArray()),
                    Layers = frame.Layers.Select(x => x.Clone()).ToList()
                });
            }

            // Records are written in legend order, with Id breaking ties.
            foreach (AnimationRecord animation in animations.OrderBy(a => a.LegendOrder).ThenBy(a => a.Id))
            {
                // The index counts source frames only, the same order in which OpenProject loads
                // them. A record on S1 above is stored with index 1.
                int sourceIndex = sourceFrames.IndexOf(animation.Source);
                // Records whose source is not a saved frame are left out.
                if (sourceIndex < 0)
                    continue;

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
                    SourceFrameIndex = sourceIndex,
                    SourceDuration = animation.SourceDuration,
                    LayerIndex = animation.LayerIndex,
                    AfterSource = animation.AfterSource,
                    Order = animation.Order,
                    LegendOrder = animation.LegendOrder
                });
            }

            File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(project, new JsonSerializerOptions { WriteIndented = true }));
            SetStatus($"Saved: {Path.GetFileName(dialog.FileName)} | {project.Frames.Count} source frame(s) | {project.Animations.Count} animation(s)");
        }
        catch (Exception ex)
        {
            MessageBox.Show(T("Could not save project.") + "\n\n" + ex.Message, "BeldevexGIF Studio");
        }
    }

    /// <summary>
    /// Loads a project into local lists first, and replaces the current frames and records only
    /// after all parsing succeeds. A failure before that leaves the open project untouched.
    /// </summary>
    private void OpenProject()
    {
        using OpenFileDialog dialog = new OpenFileDialog
        {
            Title = T("Open BeldevexGIF Project"),
            Filter = T("BeldevexGIF Project") + "|*.vexagif"
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        List<FrameData> loadedFrames = new List<FrameData>();
        try
        {
            ProjectFile project = JsonSerializer.Deserialize<ProjectFile>(File.ReadAllText(dialog.FileName))
                ?? throw new InvalidDataException("The file holds no project.");
            // FromHtml throws on an unreadable color, which ends the load before any state
            // changes.
            Color background = ColorTranslator.FromHtml(project.Background);

            foreach (ProjectFrame frame in project.Frames)
            {
                loadedFrames.Add(new FrameData
                {
                    BaseImage = BitmapFromBase64(frame.BasePngBase64),
                    Layers = frame.Layers,
                    Duration = frame.Duration
                });
            }

            if (loadedFrames.Count == 0)
                throw new InvalidDataException("The project has no frames.");

            // ProjectAnimation holds AnimationRecord's settings under the same names.
            List<AnimationRecord> loadedAnimations = new List<AnimationRecord>();
            foreach (ProjectAnimation animation in project.Animations)
            {
                // A JSON round trip copies every same-named setting into a new record. Source
                // cannot travel this way, so it is set from the stored index.
                AnimationRecord record = JsonSerializer.Deserialize<AnimationRecord>(JsonSerializer.Serialize(animation));
                // An index outside the loaded frames throws here and is reported by the catch
                // below.
                record.Source = loadedFrames[animation.SourceFrameIndex];
                loadedAnimations.Add(record);
            }

            StopPreview();
            foreach (FrameData old in frames)
                DisposeFrameResources(old);
            frames.Clear();
            frames.AddRange(loadedFrames);
            animations.Clear();
            animations.AddRange(loadedAnimations);
            // The next id is one past the largest loaded id, or 1 when there are no records, so
            // new animations never reuse a loaded id.
            nextAnimationId = loadedAnimations.Select(a => a.Id).DefaultIfEmpty(0).Max() + 1;
            canvasWidth = project.Width;
            canvasHeight = project.Height;
            backgroundColor = background;

            // Each source is regenerated once even if several records share it, rebuilding the
            // generated frames that save left out.
            foreach (FrameData source in loadedAnimations.Select(a => a.Source).Distinct().ToList())
                RegenerateAnimationChain(source);

            currentFrame = 0;
            selectedLayer = -1;
            SyncBannerSize();
            ShowCurrentFrame();
            RefreshFrames();
            RefreshAnimationLegend();
            FitPreview();
            SetStatus($"Opened: {Path.GetFileName(dialog.FileName)} | {project.Frames.Count} source frame(s) | {animations.Count} animation(s)");
        }
        catch (Exception ex)
        {
            // Only frames that never became part of the project are disposed, so a failure after
            // the swap does not free bitmaps in use.
            foreach (FrameData loaded in loadedFrames.Where(f => !frames.Contains(f)))
                DisposeFrameResources(loaded);
            MessageBox.Show(T("Could not open project.") + "\n\n" + ex.Message, "BeldevexGIF Studio");
        }
    }

    private void ExportGif()
    {
        using SaveFileDialog dialog = new SaveFileDialog
        {
            Title = T("Export GIF"),
            Filter = "GIF|*.gif",
            DefaultExt = "gif"
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        try
        {
            StopPreview();
            // Exports the same frame order the preview plays.
            List<FrameData> playback = GetAnimationPlaybackFrames();
            using MagickImageCollection gif = CreateGif(playback);
            gif.Write(dialog.FileName, MagickFormat.Gif);
            SetStatus($"Exported: {Path.GetFileName(dialog.FileName)} | {playback.Count} frame(s)");
        }
        catch (Exception ex)
        {
            MessageBox.Show(T("Could not export GIF.") + "\n\n" + ex.Message, "BeldevexGIF Studio");
        }
    }

    /* The playback frames as one animated GIF at the banner size: each rendered 4x finer, then reduced,
       with its own delay; the animation plays once and ends on the last frame. */
    private MagickImageCollection CreateGif(List<FrameData> playback)
    {
        // The caller owns the returned collection and disposes it.
        MagickImageCollection gif = new();
        foreach (FrameData frame in playback)
        {
            using Bitmap rendered = RenderFrame(frame, 4, -1, false);
            using MemoryStream pngStream = new();
            rendered.Save(pngStream, ImageFormat.Png);
            pngStream.Position = 0;
            MagickImage image = new(pngStream);
            // GIF delays count hundredths of a second. 125 ms gives 12.5, which Math.Round rounds
            // to even as 12. 10 ms gives 1, which is raised to the floor of 2, matching the
            // preview's 20 ms minimum.
            image.AnimationDelay = (uint)Math.Max(2, (int)Math.Round(frame.Duration / 10.0));
            // Each frame's area is cleared to the background before the next one is drawn.
            image.GifDisposeMethod = GifDisposeMethod.Background;
            gif.Add(image);
        }

        // The loop count is set on the first image. With an empty playback list this index throws,
        // and ExportGif reports it.
        gif[0].AnimationIterations = 1;
        // Optimize reduces later frames to the regions that change, which shrinks the file.
        gif.Optimize();
        return gif;
    }
}
