/*
 * Runs bale's account-free commands in process through Program.RunAsync and checks the exit code
 * and console text, plus alias validation through Program.CheckAliasFree directly. Run swaps
 * Console.Out and Console.Error for string writers, which affects the whole process, so these
 * tests sit in the "Console" collection.
 */
using Bale.Core;

namespace Bale.Tests;

/// <summary>
/// Disabling parallelization keeps other collections from writing to the console while Run has it
/// redirected.
/// </summary>
[CollectionDefinition("Console", DisableParallelization = true)]
public class ConsoleCollection;

/// <summary>The commands that need no account, through Program.RunAsync as Main calls it.</summary>
[Collection("Console")]
public class ProgramTests
{
    private static async Task<(int Code, string Out, string Error)> Run(params string[] args)
    {
        // The old writers are restored in finally, even when RunAsync throws, so later tests don't
        // write into this test's writers.
        var (oldOut, oldError) = (Console.Out, Console.Error);
        var (output, error) = (new StringWriter(), new StringWriter());
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            var code = await Program.RunAsync(args, CancellationToken.None);
            return (code, output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldError);
        }
    }

    /// <summary>
    /// With no arguments the usage is still printed, but the exit code is 2 rather than 0.
    /// </summary>
    [Theory]
    [InlineData(0, "--help")]
    [InlineData(0, "-h")]
    [InlineData(0, "help")]
    [InlineData(2)]
    public async Task HelpPrintsTheUsage(int expected, params string[] args)
    {
        var (code, output, _) = await Run(args);
        Assert.Equal(expected, code);
        Assert.Contains("bale account add [--alias <name>]", output);
    }

    [Fact]
    public async Task VersionPrintsTheVersion()
    {
        var (code, output, _) = await Run("--version");
        Assert.Equal(0, code);
        // \A and \z anchor the whole output, and \s* allows only trailing whitespace such as the
        // newline.
        Assert.Matches(@"\Abale \d+\.\d+\.\d+\s*\z", output);
    }

    [Fact]
    public async Task AnUnknownCommandGoesToStandardError()
    {
        var (code, output, error) = await Run("account", "rename", "x");
        Assert.Equal(2, code);
        Assert.Empty(output);
        Assert.StartsWith("Unknown command: bale account rename x", error);
        Assert.Contains("Usage:", error);
    }

    [Fact]
    public void AnAliasMustBeValidAndFree()
    {
        var accounts = new[] { new BaleAccount("work", "1.t", "a@contoso.example") };
        Assert.Equal(BaleError.BadArgument, Assert.Throws<BaleException>(() => Program.CheckAliasFree("Not Valid", accounts, null)).Kind);
        Assert.Contains("already called", Assert.Throws<BaleException>(() => Program.CheckAliasFree("work", accounts, null)).Message);
        // With the account's own second field as the third argument, its existing alias passes
        // without throwing.
        Program.CheckAliasFree("work", accounts, "1.t");
    }
}
