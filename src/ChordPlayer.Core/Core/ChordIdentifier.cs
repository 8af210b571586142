namespace ChordPlayer.Core;

/// <summary>
/// Name a set of sounding notes as a chord. Works on the note set alone (enharmonics not
/// distinguished). Every sounding pitch class is tried as the root of each known chord type.
/// All notes must belong to the chord, except that a foreign lowest note is allowed as a slash
/// bass. Root position, short formulas and common chord types rank higher.
/// </summary>
public static class ChordIdentifier
{
    public static IReadOnlyList<ChordSymbol> Identify(Fingering fingering, bool sharps, int max = 3)
    {
        var midi = fingering.MidiNotes();
        if (midi.Count < 2) return [];
        var have = midi.Select(n => n % 12).ToHashSet();
        int low = midi.Min() % 12;

        var scored = new List<(ChordSymbol Sym, double Score)>();
        foreach (int root in have)
        {
            foreach (var t in ChordTypes.All)
            {
                var tones = t.Intervals.Select(i => Note.Mod(root + i, 12)).ToHashSet();
                var must = t.Required.Select(i => Note.Mod(root + i, 12)).ToHashSet();
                var missing = have.Where(p => !tones.Contains(p)).ToList();
                // A foreign note is tolerated only when it is the single one, it is the lowest
                // note, and it is not the root.
                bool inversion = missing.Count == 1 && missing[0] == low && low != root;
                if (missing.Count > 0 && !inversion) continue;
                if (!must.All(have.Contains)) continue;
                // Skip formulas needing more than two tones beyond the sounding set.
                if (t.Intervals.Length > have.Count + 2) continue;

                // A fully sounding three-tone type scores 2.0 - 1.8 = 0.2 before bonuses.
                double score = 2.0 * tones.Count(have.Contains) / tones.Count
                             - 0.6 * t.Intervals.Length
                             + (t.InOriginalList ? 0.4 : 0);
                if (low != root) score -= inversion ? 4.0 : 2.2;
                if (t.Suffix is "" or "m" or "7" or "m7" or "M7" or "5") score += 0.6;

                Note? bass = low == root ? null : ChordSymbol.NoteFor(low, sharps);
                scored.Add((new ChordSymbol(ChordSymbol.NoteFor(root, sharps), t.Suffix, t, bass), score));
            }
        }

        // Sorting comes before DistinctBy so each name keeps its best score.
        return scored.OrderByDescending(s => s.Score).Select(s => s.Sym).DistinctBy(s => s.Name).Take(max).ToList();
    }
}
