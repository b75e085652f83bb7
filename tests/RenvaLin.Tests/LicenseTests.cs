/*
 * Checks licence gating by replacing the status that the running app's TestLicense returns. An
 * unlicensed workspace is refused licensed writes with 403 but can still save settings, create
 * accounts and import. A licence without the export flag is refused exports while approval still
 * works.
 */
namespace RenvaLin.Tests;

public sealed class LicenseTests : AppTests
{
    [Fact]
    public async Task AnUnlicensedWorkspaceIsRefusedLicensedWritesButKeepsSetupOpen()
    {
        // Both flags false: creating rules and approving reviews return 403, but the settings,
        // account and import calls below still succeed.
        app.License.Status = new("test", "unlicensed", false, false, "No license.");
        Assert.Equal("A valid license is required for this action. Existing accounting data and backups remain available.",
            await client.Post("/api/rules", new { }).Error(403));
        await client.Post("/api/settings", new { storeNumber = "12", dealershipName = "", stampAccounts = new[] { "", "", "", "" } }).Json200();
        var stock = await client.Account("Parts stock", "210");
        var batch = await client.ImportWeek(Workspace.Oil);
        Assert.Equal(403, (int)(await client.Post($"/api/batches/{batch.Id()}/invoices/{Workspace.Oil.Number}/review", Workspace.Review(batch.Invoice(), true, (stock, 150m)))).StatusCode);
    }

    [Fact]
    public async Task ALicenceWithoutExportPermissionIsRefusedExports()
    {
        var stock = await client.Account("Parts stock", "210");
        var batch = await client.ImportWeek(Workspace.Oil);
        await client.Approve(batch.Id(), batch.Invoice(), (stock, 150m));
        // The status is swapped after approval, with only the second flag off, so just the export
        // is refused.
        app.License.Status = new("test", "subscription", true, false, "Licensed installation.");
        Assert.Equal("This license does not include accounting export permission. Existing records and backups remain available.",
            await client.Post($"/api/batches/{batch.Id()}/export").Error(403));
    }
}
