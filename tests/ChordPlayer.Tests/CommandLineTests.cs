/*
 * Checks CommandLine.TryParse. A flag takes its value either as the next argument or after '=',
 * and a leading slash also marks a flag. Unknown double-dash flags are collected in Ignored, while
 * a missing value, an unreadable scope or number, or a bare word fails with an error.
 */
using ChordPlayer.Core;
using ChordPlayer.Services;

namespace ChordPlayer.Tests;

public class CommandLineTests
{
    [Fact]
    public void Flags_take_values_either_way()
    {
        // "/settings" sets OpenSettings, while "--whatever" is kept in Ignored instead of failing
        // the parse.
        Assert.True(CommandLine.TryParse(["--chord", "Em/G", "--play", "--activate=CPL-1", "/settings", "--whatever"],
            out var o, out var error));

        Assert.Null(error);
        Assert.Equal("Em/G", o.Chord);
        Assert.True(o.Play && o.OpenSettings);
        Assert.Equal("CPL-1", o.ActivateKey);
        Assert.Equal(["--whatever"], o.Ignored);
        Assert.False(o.IsEmpty);
    }

    [Fact]
    public void Worker_options_are_read()
    {
        Assert.True(CommandLine.TryParse(["--uninstall-worker", "Machine", "--parent-pid", "42", "--quiet"], out var o, out _));

        Assert.Equal(InstallScope.Machine, o.UninstallWorker);
        Assert.Equal(42, o.ParentPid);
        Assert.True(o.Quiet);
    }

    [Theory]
    [InlineData("--chord")]
    [InlineData("--install-worker", "everyone")]
    [InlineData("--parent-pid", "x")]
    [InlineData("Am")]
    public void Bad_command_lines_are_refused(params string[] args)
    {
        Assert.False(CommandLine.TryParse(args, out _, out var error));
        Assert.NotNull(error);
    }
}
