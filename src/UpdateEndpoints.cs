/*
 * Registers two read-only update routes: one returns the installed product and version, the other
 * fetches the published release document and reports whether it is newer.
 */
namespace RenvaLin;

public static class UpdateEndpoints
{
    public static void MapUpdates(this WebApplication app)
    {
        app.MapGet("/api/updates/version", (IUpdateService updates) => TypedResults.Ok(updates.Version))
            .WithSummary("Read this installation's product and version.");
        app.MapGet("/api/updates/check", async (IUpdateService updates, CancellationToken ct) =>
                TypedResults.Ok(await updates.CheckAsync(ct)))
            .WithSummary("Compare this installation with the published release without downloading it.")
            .Produces(400);
    }
}
