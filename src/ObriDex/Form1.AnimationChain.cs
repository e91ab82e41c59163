/*
 * Rebuilds the frames generated for every animation attached to a source frame and splices them
 * into the frame list just before that source frame. RegenerateAnimationChain drops the old
 * generated frames and clones the source layers into a running chain state. It primes each layer's
 * first animation to a hidden or offscreen start, then renders each animation in legend order
 * through ApplyEffectFrame and carries the last frame's layers forward as the next animation's
 * starting state. ApplyEffectEasing shapes progress before each effect maps it to layer
 * properties. MoveAnimation swaps legend order and regenerates the affected chains.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using ImageMagick;

namespace ObriDex
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Ordering by LegendOrder then Id decides both the order in which animations chain and
        /// which animation counts as first on each layer.
        /// </summary>
        private void RegenerateAnimationChain(FrameData source)
        {
            if (!frames.Contains(source))
            {
                return;
            }

            List<AnimationRecord> sourceAnimations = animations
                .Where(a => a.Source == source)
                .OrderBy(a => a.LegendOrder)
                .ThenBy(a => a.Id)
                .ToList();

            if (sourceAnimations.Count == 0)
            {
                return;
            }

            // Frames are disposed only when they were still in the frame list.
            foreach (AnimationRecord old in sourceAnimations)
            {
                foreach (FrameData generated in old.Generated.ToList())
                {
                    if (frames.Remove(generated))
                    {
                        DisposeFrameResources(generated);
                    }
                }

                // Animations skipped later for a bad layer index keep this empty list instead of
                // holding removed frames.
                old.Generated.Clear();
            }

            // Cloned so the source frame's own layers are never changed; this state is what every
            // generated frame copies.
            List<LayerData> chainState = source.Layers.Select(x => x.Clone()).ToList();

            // GroupBy keeps first-seen order, so each group's First is the earliest animation on
            // that layer. Example: Id 3 (layer 0, order 1), Id 5 (layer 0, order 2), Id 4 (layer
            // 1) gives {3, 4}.
            HashSet<int> firstAnimationIds = sourceAnimations
                .GroupBy(x => x.LayerIndex)
                .Select(g => g.First().Id)
                .ToHashSet();

            foreach (AnimationRecord startAnimation in sourceAnimations.Where(a => firstAnimationIds.Contains(a.Id)))
            {
                if (startAnimation.LayerIndex >= 0 && startAnimation.LayerIndex < chainState.Count)
                {
                    LayerData startState = chainState[startAnimation.LayerIndex];
                    // Because every frame copies the chain state, a layer whose first animation
                    // comes later stays hidden in the frames of the animations before it.
                    startState.Opacity = 0;
                    if (startAnimation.Effect == "Slide")
                    {
                        Rectangle startBounds = LayerBounds(startState);
                        // Slide starts outside the other edge: X = CW for Left, minus the layer
                        // width for Right, and the same with Y, CH and height for Up and Down.
                        if (startAnimation.Direction == "Left") startState.X = CW;
                        else if (startAnimation.Direction == "Right") startState.X = -startBounds.Width;
                        else if (startAnimation.Direction == "Up") startState.Y = CH;
                        else if (startAnimation.Direction == "Down") startState.Y = -startBounds.Height;
                    }
                }
            }

            foreach (AnimationRecord animation in sourceAnimations)
            {
                // A skipped animation keeps the empty Generated list and adds no frames.
                if (animation.LayerIndex < 0 || animation.LayerIndex >= chainState.Count)
                {
                    continue;
                }

                int speedMs = Math.Clamp(animation.SpeedMs, 10, 500);
                int frameCount = Math.Clamp(animation.FrameCount, 2, 240);
                int repeatCount = Math.Max(1, animation.RepeatCount);
                // Higher speed gives shorter frames: SpeedMs 100 gives 10000 / 100 = 100 ms, and
                // the speed clamp keeps the result between 20 and 1000 ms.
                int frameDuration = (int)Math.Round(10000.0 / speedMs);
                frameDuration = Math.Clamp(frameDuration, 20, 1000);

                if (animation.Effect == "Path Movement")
                {
                    // Path Movement ignores FrameCount and samples about every 30 ms. Example:
                    // speed 100 gives 1000 ms, Ceiling(33.3) + 1 = 35 frames of Round(28.6) = 29
                    // ms. Speed 10 gives 10000 ms, which hits the 240-frame cap at 42 ms each.
                    int desiredDuration = Math.Clamp((int)Math.Round(100000.0 / speedMs), 200, 10000);
                    const int maxCreatedFrames = 240;
                    frameCount = Math.Clamp((int)Math.Ceiling(desiredDuration / 30.0) + 1, 2, maxCreatedFrames);
                    frameDuration = Math.Max(20, (int)Math.Round((double)desiredDuration / frameCount));
                }

                LayerData animatedTemplate = chainState[animation.LayerIndex].Clone();
                // Undoes the priming at zero opacity so the layer shows from this animation
                // onward. Fade In is left at zero because it derives its opacity from the source
                // layer.
                if (firstAnimationIds.Contains(animation.Id) && animation.Effect != "Fade In")
                {
                    float originalVisibleOpacity = animation.LayerIndex < source.Layers.Count ? source.Layers[animation.LayerIndex].Opacity : 1f;
                    animatedTemplate.Opacity = originalVisibleOpacity;
                    chainState[animation.LayerIndex].Opacity = originalVisibleOpacity;
                }

                // Taken before any effect runs, so scale and offscreen offsets refer to the
                // layer's starting size.
                Rectangle startBounds = LayerBounds(animatedTemplate);
                List<FrameData> generated = new List<FrameData>();

                for (int repeat = 0; repeat < repeatCount; repeat++)
                {
                    for (int step = 0; step < frameCount; step++)
                    {
                        // Progress runs from 0 on the first step to 1 on the last and restarts on
                        // each repeat. With 5 frames it is 0, 0.25, 0.5, 0.75, 1.
                        float progress = frameCount <= 1 ? 1f : step / (float)(frameCount - 1);
                        // Each frame gets its own Bitmap copy and its own layer clones, so frames
                        // share no layer objects.
                        FrameData f = new FrameData
                        {
                            BaseImage = new Bitmap(source.BaseImage),
                            Layers = chainState.Select(x => x.Clone()).ToList(),
                            Duration = frameDuration
                        };

                        // Only this layer is changed; every other layer keeps the chain state.
                        LayerData animatedLayer = f.Layers[animation.LayerIndex];
                        ApplyEffectFrame(animation, animatedLayer, animatedTemplate, startBounds, source, progress);

                        // The gradient lives on the frame, not the layer. It runs from the form's
                        // background colour to SecondaryColor (white when blank) along Direction
                        // (Left when blank).
                        if (animation.Effect == "Background Gradient Animation")
                        {
                            f.AnimatedGradient = true;
                            f.GradientStartColor = ColorTranslator.ToHtml(backgroundColor);
                            f.GradientEndColor = string.IsNullOrWhiteSpace(animation.SecondaryColor) ? "#FFFFFF" : animation.SecondaryColor;
                            f.GradientProgress = ApplyEffectEasing(animation.Easing, progress);
                            f.GradientDirection = string.IsNullOrWhiteSpace(animation.Direction) ? "Left" : animation.Direction;
                        }

                        generated.Add(f);
                    }
                }

                animation.Generated = generated;
                // Example: 100 ms × 10 frames × 2 repeats = 2000 ms.
                animation.TotalDuration = frameDuration * frameCount * repeatCount;

                if (generated.Count > 0)
                {
                    // The next animation, even on another layer, starts from the final pose of
                    // this one.
                    chainState = generated[^1].Layers.Select(x => x.Clone()).ToList();
                }
            }

            RebuildAnimationSequence(source);
        }

        /// <summary>
        /// Names that match no case fall back to smoothstep. At p = 0.25: Linear 0.25, Ease In
        /// 0.0625, Ease Out 0.4375, Ease In Out 0.125, default 0.15625.
        /// </summary>
        private float ApplyEffectEasing(string easing, float progress)
        {
            float p = Math.Clamp(progress, 0f, 1f);
            return easing switch
            {
                "Linear" => p,
                "Ease In" => p * p,
                "Ease Out" => 1f - (1f - p) * (1f - p),
                "Ease In Out" => p < 0.5f ? 2f * p * p : 1f - (float)Math.Pow(-2f * p + 2f, 2) / 2f,
                _ => p * p * (3f - 2f * p)
            };
        }

        /// <summary>
        /// Effects not listed leave the cloned layer unchanged. Slide and Pan apply smoothstep
        /// again on top of the chosen easing.
        /// </summary>
        private void ApplyEffectFrame(AnimationRecord record, LayerData l, LayerData startLayer, Rectangle startBounds, FrameData source, float progress)
        {
            progress = ApplyEffectEasing(record.Easing, progress);
            switch (record.Effect)
            {
                case "Fade In":
                    // The target is the source layer's opacity, because the template may still be
                    // at the primed zero.
                    float visibleOpacity = record.LayerIndex < source.Layers.Count ? source.Layers[record.LayerIndex].Opacity : 1f;
                    l.Opacity = Math.Clamp(visibleOpacity * progress, 0, 1);
                    break;
                case "Fade Out":
                    l.Opacity = Math.Clamp(startLayer.Opacity * (1 - progress), 0, 1);
                    break;
                case "Slide":
                    float slideX = startLayer.X;
                    float slideY = startLayer.Y;
                    // An unrecognised Direction keeps the template position as the start; the
                    // layer always ends at EndX, EndY.
                    if (record.Direction == "Left") slideX = CW;
                    else if (record.Direction == "Right") slideX = -startBounds.Width;
                    else if (record.Direction == "Up") slideY = CH;
                    else if (record.Direction == "Down") slideY = -startBounds.Height;
                    float slideProgress = progress * progress * (3f - 2f * progress);
                    l.X = slideX + (record.EndX - slideX) * slideProgress;
                    l.Y = slideY + (record.EndY - slideY) * slideProgress;
                    break;
                case "Zoom In":
                    // Zoom In scales from 0.1 to 1; Zoom Out scales from 2 down to 1.
                    ApplyAnimationScale(l, startLayer, startBounds, 0.1f + 0.9f * progress);
                    break;
                case "Zoom Out":
                    ApplyAnimationScale(l, startLayer, startBounds, 2f - progress);
                    break;
                case "Pan":
                    float panProgress = progress * progress * (3f - 2f * progress);
                    l.X = startLayer.X + (record.EndX - startLayer.X) * panProgress;
                    l.Y = startLayer.Y + (record.EndY - startLayer.Y) * panProgress;
                    break;
                case "Pulse":
                    // One sine cycle: scale 1, then 1.2 at progress 0.25, 1 at 0.5, 0.8 at 0.75,
                    // and back to 1.
                    float pulse = 1f + 0.20f * (float)Math.Sin(progress * Math.PI * 2);
                    ApplyAnimationScale(l, startLayer, startBounds, pulse);
                    break;
                case "Bounce":
                    // The amplitude is at least 20 and at least the layer's size or 20% of CW or
                    // CH on the moving axis. It decays linearly over 1.5 sine cycles, so the layer
                    // ends where it started.
                    float bounce = Math.Max(20, record.Direction == "Left" || record.Direction == "Right"
                        ? Math.Max(startBounds.Width, CW * 0.20f)
                        : Math.Max(startBounds.Height, CH * 0.20f));
                    float fade = 1f - progress;
                    float wave = (float)Math.Sin(progress * Math.PI * 3);
                    float offset = bounce * fade * wave;
                    if (record.Direction == "Left") l.X = startLayer.X + offset;
                    else if (record.Direction == "Right") l.X = startLayer.X - offset;
                    else if (record.Direction == "Up") l.Y = startLayer.Y + offset;
                    else if (record.Direction == "Down") l.Y = startLayer.Y - offset;
                    break;
                case "Shake / Vibrate":
                    // Example: Amount 2 gives 16 at the start, over four cycles fading to 0. Up
                    // and Down shake vertically; any other direction shakes horizontally.
                    float amp = Math.Max(1f, record.Amount * 8f);
                    float frequencyOverFrames = 4f;
                    float envelope = 1f - progress;
                    float shake = (float)Math.Sin(progress * Math.PI * 2 * frequencyOverFrames) * amp * envelope;
                    if (record.Direction == "Up" || record.Direction == "Down") l.Y = startLayer.Y + shake;
                    else l.X = startLayer.X + shake;
                    break;
                case "Spin / Rotate":
                    l.Rotation = startLayer.Rotation + record.Angle * progress;
                    break;
                case "Blink / Flash":
                    // The sign of Sin(8πp) toggles visibility four times; the last frame is forced
                    // visible.
                    l.Opacity = progress >= 0.999f
                        ? startLayer.Opacity
                        : (Math.Sin(progress * Math.PI * 8) >= 0 ? startLayer.Opacity : 0);
                    break;
                case "Color Pulse":
                    // Opacity dims by up to Intensity × 35%. At progress 0.25 with Intensity 1 the
                    // sine term is 1, so opacity becomes 0.65 × start.
                    l.Opacity = progress >= 0.999f
                        ? startLayer.Opacity
                        : Math.Clamp(
                            startLayer.Opacity * (1f - record.Intensity * 0.35f * (float)((Math.Sin(progress * Math.PI * 2) + 1) / 2)),
                            0,
                            1);
                    break;
                case "Glow Pulse":
                    l.GlowEnabled = true;
                    // Sin(πp) is 0 at both ends and peaks mid-animation, so the glow grows and
                    // then vanishes.
                    l.GlowRadius = Math.Max(1, record.Radius) * (float)Math.Sin(progress * Math.PI);
                    l.GlowOpacity = Math.Clamp(record.Intensity * (float)Math.Sin(progress * Math.PI), 0, 1);
                    l.GlowColor = record.SecondaryColor;
                    break;
                case "Drop Shadow":
                    l.ShadowEnabled = true;
                    // The shadow is fixed for every frame. Example: Amount 3 with Left gives
                    // offset X −12 and Y 12; any other direction gives positive offsets.
                    l.ShadowOffsetX = record.Direction == "Left" ? -Math.Abs(record.Amount * 4) : Math.Abs(record.Amount * 4);
                    l.ShadowOffsetY = record.Direction == "Up" ? -Math.Abs(record.Amount * 4) : Math.Abs(record.Amount * 4);
                    l.ShadowBlur = Math.Max(1, record.Radius);
                    l.ShadowOpacity = Math.Clamp(record.Intensity, 0, 1);
                    l.ShadowColor = record.SecondaryColor;
                    break;
                case "Text Reveal":
                case "Wipe Reveal":
                case "Typewriter":
                    l.RevealProgress = Math.Clamp(progress, 0, 1);
                    break;
                case "Crossfade":
                    // Rises from 0 to the template opacity.
                    l.Opacity = Math.Clamp(startLayer.Opacity * progress, 0, 1);
                    break;
                case "Path Movement":
                    l.X = startLayer.X + (record.EndX - startLayer.X) * progress;
                    l.Y = startLayer.Y + (record.EndY - startLayer.Y) * progress;
                    break;
                case "Swing":
                    // One full swing that returns to the start rotation. Example: Angle 90 gives
                    // amplitude 7.2.
                    l.Rotation = startLayer.Rotation + (float)Math.Sin(progress * Math.PI * 2) * Math.Max(1, record.Angle * 0.08f);
                    break;
                case "Float":
                    float floatOffset = Math.Max(2, record.Amount * 6f);
                    // Y decreases first, so the layer rises, then sinks below the start and
                    // returns.
                    l.Y = startLayer.Y - (float)Math.Sin(progress * Math.PI * 2) * floatOffset;
                    break;
                case "Jitter":
                    // Nine cycles on X and seven on Y, with amplitude decaying to 0 at the end.
                    float jitterAmp = Math.Max(1, record.Amount * 3f) * (1 - progress);
                    l.X = startLayer.X + (float)Math.Sin(progress * Math.PI * 18) * jitterAmp;
                    l.Y = startLayer.Y + (float)Math.Cos(progress * Math.PI * 14) * jitterAmp;
                    break;
                case "Marquee / Scroll":
                    float marqueeX = startLayer.X;
                    float marqueeY = startLayer.Y;
                    if (record.Direction == "Left") marqueeX = CW;
                    else if (record.Direction == "Right") marqueeX = -startBounds.Width;
                    else if (record.Direction == "Up") marqueeY = CH;
                    else if (record.Direction == "Down") marqueeY = -startBounds.Height;
                    // Same start rule as Slide, but moves at the eased progress without the extra
                    // smoothstep.
                    l.X = marqueeX + (record.EndX - marqueeX) * progress;
                    l.Y = marqueeY + (record.EndY - marqueeY) * progress;
                    break;
                case "Blur In / Blur Out":
                    // Peaks at Radius mid-animation and is 0 at both ends; Max keeps a negative
                    // Radius from giving negative blur.
                    l.BlurRadius = Math.Max(0, record.Radius * (float)Math.Sin(progress * Math.PI));
                    break;
                case "Grayscale -> Color":
                    // Goes from fully grey at the start to full colour at the end.
                    l.Grayscale = 1f - progress;
                    break;
                case "Brightness / Contrast transition":
                    l.Brightness = record.StartValue + (record.EndValue - record.StartValue) * progress;
                    l.Contrast = record.StartScale + (record.EndScale - record.StartScale) * progress;
                    break;
                case "Hue Shift":
                    l.HueShift = record.Angle * progress;
                    break;
                case "Background Gradient Animation":
                    // The layer holds its opacity; the caller sets the gradient fields on the
                    // frame.
                    l.Opacity = startLayer.Opacity;
                    break;
            }
        }

        /// <summary>
        /// Keep the base frame last in the chronological animation strip so the GIF loop always lands on the original static frame.
        /// </summary>
        private void RebuildAnimationSequence(FrameData source)
        {
            if (!frames.Contains(source))
            {
                return;
            }

            List<AnimationRecord> sourceAnimations = animations
                .Where(a => a.Source == source)
                .OrderBy(a => a.LegendOrder)
                .ThenBy(a => a.Id)
                .ToList();

            // Removes, without disposing, every generated frame for this source; the set stops a
            // frame shared by two animations from being removed twice.
            foreach (FrameData generated in sourceAnimations.SelectMany(a => a.Generated).ToHashSet())
            {
                frames.Remove(generated);
            }

            int sourceIndex = frames.IndexOf(source);
            if (sourceIndex < 0)
            {
                return;
            }

            // Example: [A, S, B] with animations of 3 and 2 frames becomes [A, g1, g1, g1, g2, g2,
            // S, B], and insertAt ends at 6.
            int insertAt = sourceIndex;
            foreach (AnimationRecord animation in sourceAnimations)
            {
                frames.InsertRange(insertAt, animation.Generated);
                insertAt += animation.Generated.Count;
            }

            // The source lands at insertAt, directly after the last generated frame.
            sourceIndex = frames.IndexOf(source);
            frames.RemoveAt(sourceIndex);
            frames.Insert(insertAt, source);
        }

        /// <summary>
        /// Only the sign of direction matters for messages; ±1 moves one slot in the global legend
        /// order, so the neighbour may belong to another source frame.
        /// </summary>
        private void MoveAnimation(AnimationRecord record, int direction)
        {
            if (!animations.Contains(record))
            {
                SetStatus(T("Animation is no longer available"));
                return;
            }

            List<AnimationRecord> ordered = animations
                .OrderBy(a => a.LegendOrder)
                .ThenBy(a => a.Id)
                .ToList();

            int index = ordered.IndexOf(record);
            int targetIndex = index + direction;
            if (index < 0 || targetIndex < 0 || targetIndex >= ordered.Count)
            {
                SetStatus(direction < 0 ? "Animation is already first" : "Animation is already last");
                return;
            }

            // Preview stops before the frame list is rebuilt beneath it.
            StopPreview();
            AnimationRecord other = ordered[targetIndex];
            int temp = record.LegendOrder;
            record.LegendOrder = other.LegendOrder;
            other.LegendOrder = temp;

            // Distinct avoids regenerating the same chain twice when both animations share a
            // source.
            foreach (FrameData source in new[] { record.Source, other.Source }.Distinct().ToList())
            {
                RegenerateAnimationChain(source);
            }

            // Falls back to frame 0 if the moved animation's source is no longer in the list.
            currentFrame = frames.IndexOf(record.Source);
            if (currentFrame < 0) currentFrame = 0;
            ShowCurrentFrame();
            RefreshFrames();
            RefreshAnimationLegend();
            SetStatus($"Animation {record.Id} moved {(direction < 0 ? "up" : "down")}");
        }
    }
}
