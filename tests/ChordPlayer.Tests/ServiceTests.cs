/*
 * Checks process-level services. A second SingleInstance forwards its arguments to the first one,
 * which is listening. The install worker's argument string parses back to the same scope and
 * desktop choice. MidiPlayer timings follow the selected sound unless they are set explicitly.
 */
using ChordPlayer.Audio;
using ChordPlayer.Core;
using ChordPlayer.Services;

namespace ChordPlayer.Tests;

public class ServiceTests
{
    [Fact]
    public async Task A_second_copy_hands_its_command_line_to_the_first()
    {
        using var first = new SingleInstance();
        var received = new TaskCompletionSource<string[]>();
        first.ArgumentsReceived += args => received.TrySetResult(args);
        // The handler is attached before listening starts, so arguments that arrive at once are
        // not missed.
        first.StartListening();

        using var second = new SingleInstance();

        Assert.True(first.IsPrimary);
        Assert.False(second.IsPrimary);
        Assert.True(second.TrySend(["--chord", "Am"]));
        // The ten-second timeout keeps the test from hanging if the message never arrives.
        Assert.Equal(["--chord", "Am"], await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Theory]
    [InlineData(InstallScope.Machine, true)]
    [InlineData(InstallScope.User, false)]
    public void The_install_worker_reads_back_the_scope_and_desktop_choice(InstallScope scope, bool desktop)
    {
        Assert.True(CommandLine.TryParse(Installer.InstallWorkerArgs(scope, desktop).Split(' '), out var options, out _));

        Assert.Equal(scope, options.InstallWorker);
        // The parsed options carry a no-desktop flag, so the desktop choice is its negation.
        Assert.Equal(desktop, !options.NoDesktop);
    }

    [Fact]
    public void Timings_follow_the_set_value_else_the_sound()
    {
        using var player = new MidiPlayer { Program = 25 };
        var guitar = (player.EffectiveStrumMs, player.EffectiveRingMs);
        player.Program = 46;
        Assert.NotEqual(guitar, (player.EffectiveStrumMs, player.EffectiveRingMs));

        player.StrumMs = 0;
        player.RingMs = 1500;

        // Explicit values, a zero strum among them, override the defaults taken from the program.
        Assert.Equal((0, 1500), (player.EffectiveStrumMs, player.EffectiveRingMs));
    }
}
