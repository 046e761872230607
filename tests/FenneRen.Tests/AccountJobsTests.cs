using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Text;
using BelbeFen;
using Xunit;

namespace FenneRen.Tests;

/// <summary>The account page, feedback, tutorial and updater jobs, against the backend stand-in.</summary>
public class AccountJobsTests
{
    static string Temp()
    {
        var dir = Path.Combine(Path.GetTempPath(), "fenneren-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public async Task Tutorial_shows_the_bundled_steps_until_the_server_revision_replaces_them()
    {
        using var backend = await BackendStandIn.StartAsync();
        var client = new TutorialContentClient(backend.Url, "en", Temp());
        Assert.Null(client.ReadCache());
        Assert.Equal("sign-in", BundledTutorial.GetSteps("fr")[0].Id);
        var served = await client.FetchAsync(default);
        Assert.True(served.Revision > BundledTutorial.Revision);
        Assert.Equal(served.Revision, client.ReadCache().Revision);
    }
}
