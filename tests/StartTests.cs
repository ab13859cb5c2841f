using Microsoft.EntityFrameworkCore;
using Xunit;

/// <summary>The start: migrated tables, the install pages, and / for a signed-in user.</summary>
[Collection("app")]
public class StartTests
{
    readonly AppFixture app;
    public StartTests(AppFixture app) { this.app = app; }

    [Fact]
    public void StartMigratesAndRootRedirectsToInstall()
    {
        // The app's start has already applied every migration.
        using (var db = AppFixture.Db()) Assert.Empty(db.Database.GetPendingMigrations());
        // Even with an admin session, / answers a redirect to /install.
        var answer = app.Answer("/", AppFixture.Admin);
        Assert.Equal(System.Net.HttpStatusCode.Redirect, answer.StatusCode);
        Assert.Equal("/install", answer.Headers.Location.ToString());
    }
}
