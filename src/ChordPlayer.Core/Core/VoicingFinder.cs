namespace ChordPlayer.Core;

/// <summary>
/// Given a chord symbol, find playable guitar voicings.
///
/// Model: slide a four-fret window up the neck. In each window every string may be
/// muted, open (if it sounds a chord tone) or fretted inside the window on a chord tone.
/// A shape must sound enough strings and touch the window's lowest fret. Its lowest note
/// must be the chord bass. It may have at most one interior mute and at most two muted top
/// strings, and it must contain every required chord tone. Candidates are scored for
/// sounding strings, few mutes, low position, few fingers, no barre, open strings near the
/// nut, optional tones present, little doubling and a root on top. The pick prefers
/// variety in bass string and position.
/// </summary>
public static class VoicingFinder
{
    public static IReadOnlyList<Fingering> Find(ChordSymbol chord, int max = 8, int highestFret = 15)
    {
        var found = Candidates(chord, highestFret, relax: false);
        if (found.Count == 0) found = Candidates(chord, highestFret, relax: true);
        return Pick(found, max);
    }

    private static List<Candidate> Candidates(ChordSymbol chord, int highestFret, bool relax)
    {
        int root = chord.RootPitch;
        int bass = chord.BassPitch ?? root;
        var pitchClasses = chord.PitchClasses;
        var optional = chord.OptionalIntervals.ToHashSet();
        var required = chord.Intervals.Where(i => !optional.Contains(i) && !(relax && (i == 7 || i == 14 || i == 17 || (i == 21 && chord.Intervals.Count > 5))))
                                      .Select(i => Note.Mod(root + i, 12)).ToHashSet();
        required.Add(bass);
        var optionalPcs = chord.Intervals.Where(optional.Contains).Select(i => Note.Mod(root + i, 12)).ToHashSet();

        int minSounding = pitchClasses.Count <= 2 ? 2 : 4;
        var results = new Dictionary<Fingering, Candidate>();
        int[] frets = new int[Fingering.StringCount];

        for (int lo = 1; lo + 3 <= Math.Max(4, highestFret); lo++)
        {
            int hi = lo + 3;
            var options = new List<int>[Fingering.StringCount];
            for (int s = 0; s < Fingering.StringCount; s++)
            {
                var o = new List<int> { Fingering.Muted };
                if (pitchClasses.Contains(Fingering.OpenStrings[s] % 12)) o.Add(0);
                for (int f = lo; f <= hi && f <= highestFret; f++)
                    if (pitchClasses.Contains((Fingering.OpenStrings[s] + f) % 12)) o.Add(f);
                options[s] = o;
            }

            Dfs(0, lo);

            void Dfs(int s, int start)
            {
                if (s == Fingering.StringCount) { Score(start); return; }
                foreach (int f in options[s])
                {
                    frets[s] = f;
                    Dfs(s + 1, start);
                }
            }
        }

        void Score(int lo)
        {
            int sounding = 0, muted = 0, openCount = 0, low = -1, high = -1, bassNote = int.MaxValue, bassString = -1;
            bool touches = false;
            for (int s = 0; s < Fingering.StringCount; s++)
            {
                if (frets[s] >= 0)
                {
                    sounding++;
                    if (low < 0) low = s;
                    high = s;
                    if (frets[s] == 0) openCount++;
                    if (frets[s] == lo) touches = true;
                    int p = Fingering.OpenStrings[s] + frets[s];
                    if (p < bassNote) { bassNote = p; bassString = s; }
                }
            }

            if (sounding < minSounding) return;
            if (!touches && !(lo == 1 && frets.All(f => f <= 0))) return;
            if (bassNote % 12 != bass) return;             // lowest sounding note must be the chord bass
            for (int s = low; s <= high; s++) if (frets[s] < 0) muted++;
            if (muted > 1) return;                         // at most one interior mute
            if (5 - high > 2) return;                      // at most two muted top strings

            var pc = new int[12];
            for (int s = 0; s < Fingering.StringCount; s++) if (frets[s] >= 0) pc[(Fingering.OpenStrings[s] + frets[s]) % 12]++;
            foreach (int r in required) if (pc[r] == 0) return;

            var f0 = new Fingering(frets, "Suggested");
            var (fingers, barre, impossible) = f0.SuggestFingers();
            if (impossible) return;                        // not playable

            int distinct = fingers.Where(f => f > 0).Distinct().Count();
            double score = 10.0 * sounding - 9 * muted - 1.3 * f0.MinFret - 1.5 * distinct - (barre != null ? 1 : 0)
                         - 3 * (5 - high);
            if (f0.MaxFretUsed <= 4) score += 2.5 * openCount; else score -= 2 * openCount;
            foreach (int opc in optionalPcs) if (pc[opc] > 0) score += 2.0;
            for (int c = 0; c < 12; c++) if (pc[c] > 2) score -= 3 * (pc[c] - 2);
            if (high >= 0 && (Fingering.OpenStrings[high] + frets[high]) % 12 == root) score += 1.0; // highest note is the root

            if (!results.TryGetValue(f0, out var best) || best.Score < score)
                results[f0] = new Candidate(f0, score, bassString);
        }

        return results.Values.ToList();
    }

    private static IReadOnlyList<Fingering> Pick(List<Candidate> all, int max)
    {
        var ranked = all.OrderByDescending(c => c.Score).ThenBy(c => c.Fingering.MinFret).ToList();
        var chosen = new List<Candidate>();

        // one per bass string and position first, then keep adding the best extras
        foreach (var c in ranked)
        {
            if (chosen.Count >= max) break;
            if (chosen.Any(p => p.LowString == c.LowString && Math.Abs(p.Fingering.Position - c.Fingering.Position) <= 2))
                continue;
            chosen.Add(c);
        }
        foreach (var c in ranked)
        {
            if (chosen.Count >= max) break;
            if (!chosen.Contains(c)) chosen.Add(c);
        }

        if (chosen.Count > 1)
        {
            var first = chosen[0];
            chosen = new[] { first }
                .Concat(chosen.Skip(1).OrderBy(p => p.Fingering.Position).ThenByDescending(p => p.Score))
                .ToList();
        }
        return chosen.Select(p => p.Fingering).ToList();
    }

    private sealed record Candidate(Fingering Fingering, double Score, int LowString);
}
