/*
 * Simulates falling columns of glyphs for the rain display. Resize builds a pool of three streams
 * per character column and shuffles it; Density then exposes a prefix of that pool as Streams, so
 * changing density never recreates streams. Advance moves each visible stream's head down, shifts
 * its glyph indices as the head crosses cell boundaries, flickers one random glyph, and recycles
 * streams whose tail has left the bottom. Glyphs are indices into Alphabet, and a seed makes the
 * whole sequence reproducible.
 */
using System.Collections.Generic;

namespace ValnoTia;

/// <summary>
/// Head is in pixels; Glyphs[0] is the glyph at the head, and higher indices trail above it.
/// </summary>
internal sealed class RainStream
{
    internal int Column { get; init; }
    internal double Head { get; set; }
    internal double Speed { get; set; }
    internal double Brightness { get; init; }
    internal bool Distant { get; init; }
    internal required int[] Glyphs { get; init; }
}

internal sealed class RainScene
{
    internal const string Alphabet = "METCOmetco";
    internal const double CellWidth = 21;
    internal const double CellHeight = 25;

    private readonly Random random;
    private double width;
    private double height;
    private double density = 1;
    private double speed = 1;
    /// <summary>
    /// Rebuilt on every effective resize; Streams is always a prefix of this list.
    /// </summary>
    private readonly List<RainStream> availableStreams = [];

    internal List<RainStream> Streams { get; } = [];
    /// <summary>
    /// Steps counts Advance calls that did work; Loops counts stream recyclings.
    /// </summary>
    internal long Steps { get; private set; }
    internal long Loops { get; private set; }
    internal double Speed
    {
        get => speed;
        // Non-finite values reset to 1; others are clamped to 0.25–3.
        set => speed = double.IsFinite(value) ? Math.Clamp(value, .25, 3) : 1;
    }
    internal double Density
    {
        get => density;
        set
        {
            density = double.IsFinite(value) ? Math.Clamp(value, .2, 2) : 1;
            UpdateDensity();
        }
    }

    internal RainScene(int? seed = null)
    {
        random = seed is { } value ? new(value) : new();
    }

    internal void Resize(double newWidth, double newHeight)
    {
        // Non-positive or unchanged sizes are ignored, so existing streams keep their positions.
        if (newWidth <= 0 || newHeight <= 0 || (width == newWidth && height == newHeight))
            return;
        width = newWidth;
        height = newHeight;

        availableStreams.Clear();
        // Example: width 1000 gives ceil(47.6) = 48 columns and 144 pooled streams, about 22% of
        // them distant.
        for (var column = 0; column < Math.Ceiling(width / CellWidth); column++)
        {
            for (var stream = 0; stream < 3; stream++)
                AddStream(column, random.NextDouble() < .22);
        }
        // Fisher–Yates shuffle, so the density prefix mixes columns at random instead of filling
        // left to right.
        for (var i = availableStreams.Count - 1; i > 0; i--)
        {
            var j = random.Next(i + 1);
            (availableStreams[i], availableStreams[j]) = (availableStreams[j], availableStreams[i]);
        }
        UpdateDensity();
    }

    private void UpdateDensity()
    {
        // Example: 48 columns at density 1 gives round(61.44) = 61 streams; at the maximum density
        // 2, 123, still within the 144-stream pool. Before the first Resize the width is 0, so no
        // streams are shown.
        var count = Math.Min(availableStreams.Count,
            (int)Math.Round(Math.Ceiling(width / CellWidth) * 1.28 * density));
        Streams.Clear();
        for (var i = 0; i < count; i++)
            Streams.Add(availableStreams[i]);
    }

    private void AddStream(int column, bool distant)
    {
        RainStream stream = new()
        {
            Column = column,
            Distant = distant,
            Head = random.NextDouble() * (height * 1.8) - height * .55,
            Speed = StreamSpeed(distant),
            Brightness = distant ? .22 : .4 + random.NextDouble() * .6,
            Glyphs = new int[random.Next(10, 39)],
        };
        Randomize(stream);
        availableStreams.Add(stream);
    }

    /// <summary>A stream's fall speed in pixels per second; distant streams fall slower.</summary>
    private double StreamSpeed(bool distant) => (55 + random.NextDouble() * 130) * (distant ? .65 : 1);

    private void Randomize(RainStream stream)
    {
        for (var index = 0; index < stream.Glyphs.Length; index++)
            stream.Glyphs[index] = random.Next(Alphabet.Length);
    }

    internal void Advance(double seconds)
    {
        // Elapsed time is ignored when non-finite or non-positive, then scaled by Speed.
        if (!double.IsFinite(seconds) || seconds <= 0) return;
        seconds *= speed;
        foreach (var stream in Streams)
        {
            // Example: Head moving from 40 to 60 px with 25 px cells goes from cell 1 to cell 2, a
            // shift of 1; the shift is capped at the glyph count.
            var before = (int)Math.Floor(stream.Head / CellHeight);
            stream.Head += stream.Speed * seconds;
            var after = (int)Math.Floor(stream.Head / CellHeight);
            var shift = Math.Min(stream.Glyphs.Length, Math.Max(0, after - before));
            if (shift > 0)
            {
                // Array.Copy handles the overlapping range, moving old glyphs toward the tail
                // before fresh ones fill the head.
                Array.Copy(stream.Glyphs, 0, stream.Glyphs, shift, stream.Glyphs.Length - shift);
                for (var index = 0; index < shift; index++)
                    stream.Glyphs[index] = random.Next(Alphabet.Length);
            }
            // Flicker chance per step is seconds × 5, capped at 1: about 8% for a 1/60 s step at
            // speed 1.
            if (random.NextDouble() < Math.Min(1, seconds * 5))
                stream.Glyphs[random.Next(stream.Glyphs.Length)] = random.Next(Alphabet.Length);
            // Recycles once the tail, Glyphs.Length cells above the head, is below the bottom
            // edge; the stream restarts up to 0.65 heights above the top with new speed and
            // glyphs.
            if (stream.Head - stream.Glyphs.Length * CellHeight > height)
            {
                stream.Head = -random.NextDouble() * height * .65;
                stream.Speed = StreamSpeed(stream.Distant);
                Randomize(stream);
                Loops++;
            }
        }
        Steps++;
    }
}
