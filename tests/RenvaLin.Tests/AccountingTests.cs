/*
 * Tests the accounting rules end to end through the HTTP API. They cover settings normalisation,
 * account validation, and split groups expanding into rows at approval. They also check that
 * approvals are revoked when a used account changes, and that parts lists move, suggest and learn
 * part numbers. Each test builds its own accounts and imported week, then inspects the JSON
 * replies or the full state.
 */
using System.Text.Json;

namespace RenvaLin.Tests;

public sealed class AccountingTests : AppTests
{
    /// <summary>
    /// Builds a settings payload whose four stamp account slots hold 210 in the first and blanks in
    /// the rest.
    /// </summary>
    static object Settings(string storeNumber, params string[] recipients) => new
    {
        storeNumber, dealershipName = "", stampAccounts = new[] { "210", "", "", "" }, codingErrorRecipients = recipients
    };

    [Fact]
    public async Task SettingsKeepStampCodesAndOnePlainAddressPerRecipient()
    {
        // The four recipients are a padded address, the same address in upper case, a blank and a
        // second address. The test expects two lower-case entries in first-seen order.
        var saved = await client.Post("/api/settings", Settings("12", " gl@example.com ", "GL@example.com", "", "office@example.com")).Json200();
        Assert.Equal(["gl@example.com", "office@example.com"], saved.GetProperty("codingErrorRecipients").EnumerateArray().Select(item => item.GetString()));
        Assert.Equal("210", saved.GetProperty("stampAccounts")[0].GetString());
        // A comma-joined pair in one entry is refused rather than split into two recipients.
        Assert.StartsWith("Enter each recipient as one plain email address", await client.Post("/api/settings", Settings("12", "a@example.com, b@example.com")).Error());
        Assert.StartsWith("Store number must be blank or 1 to 999.", await client.Post("/api/settings", Settings("0")).Error());
    }

    /// <summary>
    /// Each case breaks one rule: a space inside the code, an active account with no code, and a
    /// split group whose only share is 90%.
    /// </summary>
    [Theory]
    [InlineData("21 0", true, 100, "Account code must be blank or 1 to 60 characters")]
    [InlineData("", true, 100, "Enter and verify the account code and department of Group before activating it.")]
    [InlineData("299", true, 90, "Split group Group shares must total exactly 100%.")]
    public async Task AccountsAreRefusedWithTheirRule(string code, bool active, decimal percent, string message)
    {
        var stock = await client.Account("Parts stock", "210");
        // The department is blank exactly when the code is, so the second case has neither, which
        // matches the activation message.
        var account = new { id = "", label = "Group", code, department = code == "" ? "" : "Parts", active, source = "manual", splitShares = new[] { new { accountId = stock, percent } } };
        Assert.StartsWith(message, await client.Post("/api/accounts", account).Error());
    }

    [Fact]
    public async Task SplitGroupsExpandOnApprovalToRowsThatTotalTheNet()
    {
        var first = await client.Account("Counter", "210");
        var second = await client.Account("Shop", "215");
        var third = await client.Account("Wholesale", "220");
        var group = await client.Account("Three ways", "299", true, new { accountId = first, percent = 33.33m }, new { accountId = second, percent = 33.33m }, new { accountId = third, percent = 33.34m });
        var batch = await client.ImportWeek(Workspace.Oil);

        // Approving 150 on the group gives 49.995 for each 33.33% share and 50.01 for the 33.34%
        // share before rounding. The test still expects 50.00 three times, so the rows must sum to
        // the 150 approved.
        var invoice = await client.Approve(batch.Id(), batch.Invoice(), (group, 150m));
        Assert.Equal([(first, 50.00m), (second, 50.00m), (third, 50.00m)], invoice.GetProperty("allocations").EnumerateArray()
            .Select(row => (row.GetProperty("accountId").GetString()!, row.GetProperty("amount").GetDecimal())));
    }

    [Fact]
    public async Task ChangingAnAccountAnInvoiceUsesRevokesItsApprovalWhileDeletingAnUnusedOneKeepsIt()
    {
        var stock = await client.Account("Parts stock", "210");
        var shop = await client.Account("Shop supplies", "215");
        // Two invoices are imported. The first is approved to stock and the second to shop, so
        // each approval depends on a different account.
        var batch = await client.ImportWeek(Workspace.Oil, Workspace.Brakes);
        await client.Approve(batch.Id(), batch.Invoice(), (stock, 150m));
        await client.Approve(batch.Id(), batch.Invoice(1), (shop, 80m));

        var unused = await client.Account("Unused", "230");
        // Deleting an account that no invoice uses answers 204 and leaves both approvals in place.
        Assert.Equal(System.Net.HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/accounts/{unused}")).StatusCode);
        Assert.Equal([true, true], Approvals(await client.State()));

        // Renaming the stock account revokes only the first invoice's approval, and export then
        // refuses the batch because of that invoice.
        await client.Post("/api/accounts", new { id = stock, label = "Parts inventory", code = "210", department = "Parts", active = true, source = "manual" }).Json200();
        Assert.Equal([false, true], Approvals(await client.State()));
        Assert.Equal("Invoice 19000001 needs a valid approval.", await client.Post($"/api/batches/{batch.Id()}/export").Error());
    }

    static IEnumerable<bool> Approvals(JsonElement state) =>
        state.GetProperty("batches")[0].GetProperty("invoices").EnumerateArray().Select(invoice => invoice.GetProperty("approved").GetBoolean());

    [Fact]
    public async Task PartsMoveBetweenListsOnlyWhenAsked()
    {
        var stock = await client.Account("Parts stock", "210");
        var filters = await client.Post("/api/rules", Workspace.Rule("Filters", "19300001, 19300002", stock)).Json200();
        var oil = await client.Post("/api/rules", Workspace.Rule("Oil", "19300009", stock)).Json200();

        // A part already in another active list is refused unless the request opts in to moving
        // it.
        Assert.StartsWith("Part 19300001 is already in the active parts list Filters.", await client.Post($"/api/rules/{oil.Id()}/parts", new { partNumber = "19300001" }).Error());
        Assert.Equal("Enter one part number of 1 to 40 letters, digits or hyphens.", await client.Post($"/api/rules/{oil.Id()}/parts", new { partNumber = "1930 0001" }).Error());
        // The padded part number is trimmed, appended after the list's existing part and removed
        // from the other list, and that list's version rises to 2.
        var moved = await client.Post($"/api/rules/{oil.Id()}/parts", new { partNumber = " 19300001 ", moveFromOtherLists = true }).Json200();
        Assert.Equal("19300009, 19300001", moved.GetProperty("matchValue").GetString());
        var rules = (await client.State()).GetProperty("rules").EnumerateArray().ToDictionary(rule => rule.Id());
        Assert.Equal("19300002", rules[filters.Id()].GetProperty("matchValue").GetString());
        Assert.Equal(2, rules[filters.Id()].GetProperty("version").GetInt32());
    }

    [Fact]
    public async Task PartsListsSuggestWhatTheyCoverAskAboutTheRestAndLearnApprovedParts()
    {
        var stock = await client.Account("Parts stock", "210");
        var shop = await client.Account("Shop supplies", "215");
        // Only the first suggested row and the first question are checked. The filters list is
        // expected to cover 100 of the 150 net.
        var filters = await client.Post("/api/rules", Workspace.Rule("Filters", "19300001", stock)).Json200();
        await client.Post("/api/rules", Workspace.Rule("Supplies", "55555555", shop)).Json200();
        var batch = await client.ImportWeek(Workspace.Oil);
        var url = $"/api/batches/{batch.Id()}/invoices/{Workspace.Oil.Number}/suggest";

        var suggestion = await client.GetAsync(url).Json200();
        Assert.Equal(stock, suggestion.GetProperty("allocations")[0].GetProperty("accountId").GetString());
        Assert.Equal(100m, suggestion.GetProperty("allocations")[0].GetProperty("amount").GetDecimal());
        // The 50 left uncovered (150 net minus 100 covered) becomes a question instead of a
        // guessed account.
        Assert.Equal("50.00 of the net is not covered by a parts list. Choose its account.", suggestion.GetProperty("questions")[0].GetString());

        // Approving the invoice lets the filters list learn the invoice's other part. After that,
        // suggesting again raises no question.
        await client.Approve(batch.Id(), batch.Invoice(), (stock, 150m));
        var learned = (await client.State()).GetProperty("rules").EnumerateArray().Single(rule => rule.Id() == filters.Id());
        Assert.Equal("19300001, 19300002", learned.GetProperty("matchValue").GetString());
        Assert.Empty((await client.GetAsync(url).Json200()).GetProperty("questions").EnumerateArray());
    }
}
