/*
 * Tests games added by hand through StubToolsEnvironment, which supplies the services and a data
 * folder. Entries are read back through a new LocalGameLibrary to show they are kept in the file
 * and not only in the instance that wrote them. The launch test goes the program's way, first
 * through LibraryService to get the game, then through GameLaunchService.
 */
using Dalsavan.Application.Library;
using Dalsavan.Application.Providers;
using Dalsavan.Infrastructure.Providers.Local;
using Xunit;

namespace Dalsavan.Tests.Library;

/// <summary>The games added by hand: the JSON file under the data folder, and their launch.</summary>
[Collection("Environment")]
public sealed class LocalGameLibraryTests : IDisposable
{
    /// <summary>
    /// A fresh environment per test, disposed after it.
    /// </summary>
    private readonly StubToolsEnvironment _env = new();

    public void Dispose() => _env.Dispose();

    private ILocalGameLibrary Library => _env.Get<ILocalGameLibrary>();

    [Fact]
    public async Task Add_edit_and_remove_are_kept_in_the_file()
    {
        // Added without a title, the entry takes the program's name as its title and gets empty
        // arguments.
        var program = _env.WriteProgram("corrida");
        Assert.True((await Library.AddAsync(program)).Success);
        var entry = Assert.Single(await Library.GetEntriesAsync());
        Assert.Equal(("corrida", ""), (entry.Title, entry.Arguments));

        Assert.True((await Library.UpdateAsync(entry.Id, "Corrida Rápida", program, "--modo turbo")).Success);
        // A new instance built with no arguments still finds the entry, so the stored list doesn't
        // depend on the instance that wrote it.
        var reread = Assert.Single(await new LocalGameLibrary().GetEntriesAsync());
        Assert.Equal((entry.Id, "Corrida Rápida", "--modo turbo"), (reread.Id, reread.Title, reread.Arguments));

        Assert.True((await Library.RemoveAsync(entry.Id)).Success);
        Assert.Empty(await new LocalGameLibrary().GetEntriesAsync());
    }

    [Theory]
    [InlineData("")]
    [InlineData("nao-existe")]
    public async Task A_blank_or_missing_executable_is_refused(string name)
    {
        // The blank case passes a single space; the other passes a path to a file that doesn't
        // exist.
        var path = name.Length == 0 ? " " : Path.Combine(_env.DataDir, name);
        Assert.True((await Library.AddAsync(_env.WriteProgram("jogo"), "Jogo")).Success);
        var entry = Assert.Single(await Library.GetEntriesAsync());

        var added = await Library.AddAsync(path);
        var updated = await Library.UpdateAsync(entry.Id, "Jogo", path);

        Assert.False(added.Success);
        Assert.False(updated.Success);
        // Both refusals leave the existing entry exactly as it was.
        Assert.Equal(entry, Assert.Single(await Library.GetEntriesAsync()));
    }

    [Fact]
    public async Task Launch_runs_the_executable_with_its_arguments()
    {
        Assert.True((await Library.AddAsync(_env.WriteProgram("jogo"), "Jogo", "--nivel 3")).Success);
        var game = (await _env.Get<LibraryService>().RefreshAsync()).Games.Single(game => game.Title == "Jogo");

        var result = await _env.Get<GameLaunchService>().LaunchAsync(game);

        Assert.True(result.Success, result.Error);
        var output = Path.Combine(_env.DataDir, "args.txt");
        // Launch returns before the program has run, so this waits up to 50 × 100 ms, five
        // seconds, for it to write its arguments.
        for (var wait = 0; wait < 50 && !File.Exists(output); wait++)
        {
            await Task.Delay(100);
        }

        // The arguments arrive as the single string given at add time; Trim drops the trailing
        // newline.
        Assert.Equal("--nivel 3", File.ReadAllText(output).Trim());
    }
}
