using System.Runtime.InteropServices;

namespace ChordPlayer.Audio;

/// <summary>
/// Sounds chords through Windows' MIDI output (winmm). Each guitar string plays on a channel of its own, so a
/// string rings until it is played again, its ring time runs out, or everything is stopped. Notes are
/// (string index, MIDI note) pairs, low string first.
/// </summary>
public sealed class MidiPlayer : IDisposable
{
    private const int Strings = 6;
    private const int PickMs = 220;

    private readonly object _lock = new();
    private readonly int[] _sounding = [-1, -1, -1, -1, -1, -1];
    private readonly int[] _struck = new int[Strings];
    private nint _handle;
    private (int Program, int Volume)? _sent;
    private CancellationTokenSource _playing = new();

    /// <summary>The sounds to choose from: General MIDI guitars and a few others.</summary>
    public static IReadOnlyList<(string Name, int Program)> Instruments { get; } =
    [
        ("Steel-string guitar", 25), ("Nylon-string guitar", 24), ("Jazz guitar", 26), ("Clean electric guitar", 27),
        ("Muted electric guitar", 28), ("Overdriven guitar", 29), ("Distortion guitar", 30),
        ("Banjo", 105), ("Harp", 46), ("Piano", 0),
    ];

    /// <summary>The instrument with this program, or the first when there is none.</summary>
    public static (string Name, int Program) FindInstrument(int program) =>
        Instruments.FirstOrDefault(i => i.Program == program) is { Name: not null } found ? found : Instruments[0];

    /// <summary>The MIDI outputs Windows has.</summary>
    public static IReadOnlyList<(int Id, string Name)> Outputs()
    {
        var outputs = new List<(int, string)>();
        try
        {
            for (uint id = 0, count = midiOutGetNumDevs(); id < count; id++)
                if (midiOutGetDevCapsW(id, out var caps, (uint)Marshal.SizeOf<MidiOutCaps>()) == 0)
                    outputs.Add(((int)id, caps.Name));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
        return outputs;
    }

    /// <summary>The General MIDI program.</summary>
    public int Program { get; set; } = 25;

    /// <summary>0 to 127.</summary>
    public int Volume { get; set; } = 100;

    /// <summary>The time between strings in a strum; null for the sound's default.</summary>
    public int? StrumMs { get; set; }

    /// <summary>How long a note rings; null for the sound's default.</summary>
    public int? RingMs { get; set; }

    public int EffectiveStrumMs => StrumMs ?? Defaults.StrumMs;

    public int EffectiveRingMs => RingMs ?? Defaults.RingMs;

    /// <summary>Why nothing can sound, or null.</summary>
    public string? Problem { get; private set; }

    /// <summary>A string sounded, with its velocity. Raised on a worker thread.</summary>
    public event Action<int, int>? StringSounded;

    /// <summary>The default timings for the kind of sound: a muted string is short, a harp is plucked slowly.</summary>
    private (int StrumMs, int RingMs) Defaults => Program switch
    {
        28 => (25, 700),
        29 or 30 => (20, 2500),
        46 => (70, 5000),
        0 => (15, 3000),
        105 => (25, 2500),
        _ => (30, 4000),
    };

    /// <summary>Opens an output by its id; -1 is the default output.</summary>
    public void ChangeDevice(int id)
    {
        lock (_lock)
        {
            Close();
            try
            {
                var result = midiOutOpen(out _handle, unchecked((uint)id), 0, 0, 0);
                if (result != 0) _handle = 0;
                Problem = result == 0 ? null : $"The MIDI output couldn't be opened (error {result}). Another program may be using it.";
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                Problem = "This computer has no MIDI output ChordPlayer can use.";
            }
        }
    }

    /// <summary>Strums the notes, down from the low string or up from the high one; 0 ms sounds them together.</summary>
    public void Strum(IEnumerable<(int String, int Note)> notes, StrumDirection direction = StrumDirection.Down,
        int? strumMs = null, int velocity = 100)
    {
        var ordered = direction == StrumDirection.Down ? notes.OrderBy(n => n.String) : notes.OrderByDescending(n => n.String);
        Play(ordered.ToList(), strumMs ?? EffectiveStrumMs, velocity);
    }

    /// <summary>Picks the notes one string at a time, low to high.</summary>
    public void Pick(IEnumerable<(int String, int Note)> notes) => Play(notes.OrderBy(n => n.String).ToList(), PickMs, 96);

    /// <summary>Sounds one string, leaving the others ringing.</summary>
    public void Pluck(int stringIndex, int note, int velocity)
    {
        lock (_lock) Prepare();
        Sound(stringIndex, note, velocity);
    }

    /// <summary>Silences everything.</summary>
    public void Stop()
    {
        _playing.Cancel();
        lock (_lock)
            for (var s = 0; s < Strings; s++)
                Silence(s);
    }

    private void Play(List<(int String, int Note)> notes, int gapMs, int velocity)
    {
        Stop();
        _playing = new CancellationTokenSource();
        var playing = _playing.Token;
        lock (_lock) Prepare();
        _ = Task.Run(async () =>
        {
            try
            {
                for (var i = 0; i < notes.Count; i++)
                {
                    if (i > 0 && gapMs > 0) await Task.Delay(gapMs, playing);
                    Sound(notes[i].String, notes[i].Note, Math.Clamp(velocity, 1, 127), playing);
                }
            }
            catch (OperationCanceledException) { }
        });
    }

    private void Sound(int s, int note, int velocity, CancellationToken playing = default)
    {
        int struck;
        lock (_lock)
        {
            // A strum stopped while its gap ran out sounds nothing more.
            if (playing.IsCancellationRequested) return;
            Silence(s);
            Send(0x90 | s, note, velocity);
            _sounding[s] = note;
            struck = ++_struck[s];
        }
        StringSounded?.Invoke(s, velocity);
        _ = Task.Delay(EffectiveRingMs).ContinueWith(_ =>
        {
            lock (_lock)
                if (_struck[s] == struck) Silence(s);
        });
    }

    /// <summary>Sets the sound and the volume on every string's channel when they changed.</summary>
    private void Prepare()
    {
        if (_sent == (Program, Volume)) return;
        for (var s = 0; s < Strings; s++)
        {
            Send(0xC0 | s, Program, 0);
            Send(0xB0 | s, 7, Math.Clamp(Volume, 0, 127));
        }
        _sent = (Program, Volume);
    }

    private void Silence(int s)
    {
        if (_sounding[s] < 0) return;
        Send(0x80 | s, _sounding[s], 0);
        _sounding[s] = -1;
    }

    private void Send(int status, int data1, int data2)
    {
        if (_handle != 0) midiOutShortMsg(_handle, (uint)(status | data1 << 8 | data2 << 16));
    }

    private void Close()
    {
        if (_handle == 0) return;
        midiOutReset(_handle);
        midiOutClose(_handle);
        _handle = 0;
        _sent = null;
        Array.Fill(_sounding, -1);
    }

    public void Dispose()
    {
        Stop();
        lock (_lock) Close();
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MidiOutCaps
    {
        public ushort Mid, Pid;
        public uint DriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
        public ushort Technology, Voices, Notes, ChannelMask;
        public uint Support;
    }

    [DllImport("winmm.dll")] private static extern uint midiOutGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern uint midiOutGetDevCapsW(nuint id, out MidiOutCaps caps, uint size);
    [DllImport("winmm.dll")] private static extern uint midiOutOpen(out nint handle, uint id, nint callback, nint instance, uint flags);
    [DllImport("winmm.dll")] private static extern uint midiOutShortMsg(nint handle, uint message);
    [DllImport("winmm.dll")] private static extern uint midiOutReset(nint handle);
    [DllImport("winmm.dll")] private static extern uint midiOutClose(nint handle);
}
