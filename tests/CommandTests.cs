namespace ZalnoNo.HostService.Tests;

/// <summary>Each of SelriTo's commands, run as a user runs it.</summary>
[Collection("wine")]
public sealed class CommandTests
{
    private readonly Wine _wine;

    public CommandTests(Wine wine)
    {
        _wine = wine;
        _wine.Reset();
    }

    [Fact]
    public void No_arguments_print_the_usage_and_an_unknown_one_fails()
    {
        var (exitCode, output) = _wine.Run();
        Assert.Equal(0, exitCode);
        Assert.Contains("--check-credential-screen", output);

        (exitCode, output) = _wine.Run("--bogus");
        Assert.Equal(1, exitCode);
        Assert.Contains("--install [--app-path PATH]", output);
    }
}
