/*
 * Enforces the workspace's accounting rules and builds the outputs that depend on them. Accounting
 * validates accounts, split groups, parts-list rules, allocations and email inputs, throwing
 * ArgumentException through Require with a user-facing message. It also changes the shared
 * AppState when parts lists learn or move part numbers and when approvals are restamped or
 * revoked. Suggestions come first from the newest verified history with the same Signature, then
 * from active parts lists, and both paths round so that the last row absorbs the remainder.
 * EmailDraft builds a draft MIME message as bytes, FeedbackInbox appends submissions to a markdown
 * file with screenshot files beside it, and GlAccountCorrections records and rechecks account
 * corrections against an invoice's captured coding snapshot.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace RenvaLin;

/// <summary>
/// The workspace's rule book: user-error checks, account, rule and allocation validation, account splits,
/// saved parts lists, approval fingerprints, coding suggestions and recipient/template normalising.
/// </summary>
public static class Accounting
{
    /// <summary>
    /// The allowed department names. ValidSnapshot checks corrected rows against an identical
    /// inline list, so the two must change together. Blank departments are handled by the callers,
    /// not by this list.
    /// </summary>
    static readonly string[] Departments = ["Parts", "Service", "New Cars", "Used Cars", "Other"];
    /// <summary>
    /// Anchored, so the whole part number must be 1 to 40 ASCII letters, digits or hyphens: "AB-12"
    /// matches, while "AB 12" or a 41-character value does not.
    /// </summary>
    static readonly Regex PartNumber = new("^[A-Za-z0-9-]{1,40}$");

    /// <summary>
    /// DoesNotReturnIf(false) tells the compiler the condition holds after the call, so null checks
    /// made inside a Require condition carry into later lines. Every rule failure in this code
    /// surfaces as an ArgumentException whose message is meant for the user.
    /// </summary>
    public static void Require([DoesNotReturnIf(false)] bool condition, string message)
    {
        if (!condition) throw new ArgumentException(message);
    }

    // Approvals depend only on the account chart: it is what a stamped packet prints besides the invoice itself.
    public static string Fingerprint(AppState state) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(state.Accounts, Store.Json))));

    /// <summary>
    /// Withdraws approval from every invoice in every batch, clearing the stamp and the fingerprint
    /// through Revoke.
    /// </summary>
    public static void Invalidate(AppState state)
    {
        foreach (var invoice in state.Batches.SelectMany(batch => batch.Invoices)) Revoke(invoice);
    }

    /// <summary>
    /// beforeFingerprint must be taken before the account edit, and the after value is computed
    /// here from the updated chart. Only invoices approved under the before fingerprint are
    /// touched, so invoices stamped under an older chart are left alone.
    /// </summary>
    public static void UpdateAccountApprovals(AppState state, string beforeFingerprint, Account? previous, Account updated)
    {
        var afterFingerprint = Fingerprint(state);
        // A new account (previous is null) counts as unchanged, so every matching approval is
        // simply restamped. Any difference in code, label, department, active flag, manual split
        // flag or split shares marks a change.
        var changed = previous is not null && (previous.Code != updated.Code || previous.Label != updated.Label ||
            previous.Department != updated.Department || previous.Active != updated.Active ||
            previous.ManualSplitAmounts != updated.ManualSplitAmounts || !previous.SplitShares.SequenceEqual(updated.SplitShares));
        // An invoice that allocates to the edited account loses its approval. Every other matching
        // invoice keeps its approval under the new fingerprint, so one chart edit does not revoke
        // unrelated invoices.
        foreach (var invoice in state.Batches.SelectMany(batch => batch.Invoices)
                     .Where(invoice => invoice.Approved && invoice.ApprovalFingerprint == beforeFingerprint))
            if (changed && invoice.Allocations.Any(allocation => allocation.AccountId == updated.Id)) Revoke(invoice);
            else invoice.ApprovalFingerprint = afterFingerprint;
    }

    /// <summary>
    /// Rejects null and empty codes, codes longer than 60 characters, and any whitespace or control
    /// character anywhere, so "4000-10" passes while "4000 10" fails.
    /// </summary>
    public static bool IsValidAccountCode(string? code) =>
        code is { Length: >= 1 and <= 60 } && !code.Any(c => char.IsWhiteSpace(c) || char.IsControl(c));

    /// <summary>
    /// Checks run in order and the first failure throws, so the message names the earliest broken
    /// rule. A blank code or department is allowed only while the account is inactive.
    /// </summary>
    public static void ValidateAccount(Account account, AppState state)
    {
        Require(account is not null && !string.IsNullOrWhiteSpace(account.Id) && account.Id.Length <= 64, "Invalid account ID.");
        Require(!string.IsNullOrWhiteSpace(account.Label) && account.Label.Length <= 100, "Account label is required and must be at most 100 characters.");
        Require(account.Code is not null && (account.Code == "" || IsValidAccountCode(account.Code)),
            "Account code must be blank or 1 to 60 characters without whitespace or control characters.");
        Require(account.Department is not null && (account.Department == "" || Departments.Contains(account.Department)),
            "Department must be blank or one of Parts, Service, New Cars, Used Cars or Other.");
        Require(account.Source is not null && account.SplitShares is not null, "Invalid account entry.");
        Require(!account.Active || account.Code != "" && account.Department != "",
            $"Enter and verify the account code and department of {account.Label} before activating it.");
        // Only split groups carry shares, so a plain account stops here.
        if (account.SplitShares.Count == 0) return;
        // A split group's shares may not point at the group itself or at another split group,
        // which keeps ExpandAccountSplits to a single level of expansion.
        ValidateShares(account.SplitShares, state, account.Active, $"Split group {account.Label}",
            share => share.AccountId != account.Id && state.Accounts.Any(a => a.Id == share.AccountId && a.SplitShares.Count == 0));
    }

    /// <summary>
    /// The version must be at least 1, and AddRulePart raises it by one each time it rewrites a
    /// list.
    /// </summary>
    public static void ValidateRule(CodingRule rule, AppState state)
    {
        Require(rule is not null && !string.IsNullOrWhiteSpace(rule.Id) && rule.Version >= 1, "Invalid coding rule.");
        Require(!string.IsNullOrWhiteSpace(rule.Name) && rule.Name.Length <= 100, "Rule name is required and must be at most 100 characters.");
        Require(rule.MatchKind is not null && rule.MatchValue is not null && rule.Sign is not null, "Rule match and sign must be provided.");
        // A parts list must still hold at least one token after PartTokens splitting. Because of
        // this, AddRulePart fails when it moves out the last part of another list.
        Require(rule.MatchKind != "part" || PartTokens(rule.MatchValue).Any(),
            $"Parts list {rule.Name} needs at least one part number.");
        // Dates are checked as exact yyyy-MM-dd, so ordinal string comparison orders them the same
        // way as calendar comparison. Suggest uses the same comparison against the invoice date.
        // Either end may be blank for an open range.
        Require(rule.EffectiveFrom is not null && rule.EffectiveTo is not null &&
                (rule.EffectiveFrom == "" || DateOnly.TryParseExact(rule.EffectiveFrom, "yyyy-MM-dd", out _)) &&
                (rule.EffectiveTo == "" || DateOnly.TryParseExact(rule.EffectiveTo, "yyyy-MM-dd", out _)) &&
                (rule.EffectiveFrom == "" || rule.EffectiveTo == "" || string.CompareOrdinal(rule.EffectiveFrom, rule.EffectiveTo) <= 0),
            "Rule effective dates must be blank or YYYY-MM-DD, with the start on or before the end.");
        Require(rule.Shares is { Count: > 0 }, $"Rule {rule.Name} needs at least one account share.");
        // Unlike a split group's shares, a rule's shares may name any existing account, split
        // groups included.
        ValidateShares(rule.Shares, state, rule.Active, $"Rule {rule.Name}", share => state.Accounts.Any(a => a.Id == share.AccountId));
    }

    /// <summary>
    /// Used for both accounts and rules. Shares must be positive, name distinct accounts that pass
    /// the caller's allowed test, total exactly 100, and point only at active accounts when the
    /// owner is active. An empty list fails the total, so a share list that passes is never empty.
    /// </summary>
    static void ValidateShares(List<RuleShare> shares, AppState state, bool active, string owner, Func<RuleShare, bool> allowed)
    {
        Require(shares.All(share => share is not null && share.Percent > 0 && allowed(share)) &&
                shares.Select(share => share.AccountId).Distinct().Count() == shares.Count,
            $"{owner} must name existing accounts once each with positive percentages; split groups cannot contain split groups.");
        // The decimal sum must be exactly 100 with no tolerance, so 33.33 + 33.33 + 33.33 = 99.99
        // is rejected and one share must be 33.34.
        Require(shares.Sum(share => share.Percent) == 100m, $"{owner} shares must total exactly 100%.");
        // The first check has already confirmed, through allowed, that each share's account exists
        // before Single looks it up.
        Require(!active || shares.All(share => state.Accounts.Single(a => a.Id == share.AccountId).Active),
            $"{owner} is active, so every account it shares into must be active.");
    }

    /// <summary>
    /// Splits on runs of whitespace, commas and semicolons and drops empty pieces, so "A-1, B2;;C3
    /// " gives A-1, B2 and C3. A null value yields nothing.
    /// </summary>
    public static IEnumerable<string> PartTokens(string matchValue) =>
        Regex.Split(matchValue ?? "", @"[\s,;]+").Where(token => token != "");

    /// <summary>
    /// Adds a part to the named parts list. When moveFromOtherLists is true it first removes the
    /// part from any other active parts list; when false it throws if another active list already
    /// holds it. Matching ignores case throughout.
    /// </summary>
    public static CodingRule AddRulePart(string ruleId, string partNumber, AppState state, bool moveFromOtherLists)
    {
        var index = state.Rules.FindIndex(rule => rule.Id == ruleId);
        Require(index >= 0, "Parts list not found.");
        var rule = state.Rules[index];
        Require(rule.MatchKind == "part", "Parts can only be added to a saved parts list.");
        var part = partNumber?.Trim() ?? "";
        Require(PartNumber.IsMatch(part), "Enter one part number of 1 to 40 letters, digits or hyphens.");
        // Walks by index so each rewritten record can be put back in place in state.Rules. Records
        // are replaced through with-expressions rather than edited in place.
        for (var other = 0; other < state.Rules.Count; other++)
        {
            var otherRule = state.Rules[other];
            if (otherRule.Id == ruleId || !otherRule.Active || otherRule.MatchKind != "part" ||
                !PartTokens(otherRule.MatchValue).Contains(part, StringComparer.OrdinalIgnoreCase)) continue;
            Require(moveFromOtherLists, $"Part {part} is already in the active parts list {otherRule.Name}. Move it from that list instead.");
            // The other list is rewritten with its remaining parts joined by ", " and its version
            // raised. It is then revalidated, which throws if removing the part left it empty.
            state.Rules[other] = otherRule with
            {
                MatchValue = string.Join(", ", PartTokens(otherRule.MatchValue).Where(token => !token.Equals(part, StringComparison.OrdinalIgnoreCase))),
                Version = otherRule.Version + 1
            };
            ValidateRule(state.Rules[other], state);
        }
        // Adding a part the list already has returns the rule unchanged, without a version bump.
        if (PartTokens(rule.MatchValue).Contains(part, StringComparer.OrdinalIgnoreCase)) return rule;
        state.Rules[index] = rule with { MatchValue = string.Join(", ", PartTokens(rule.MatchValue).Append(part)), Version = rule.Version + 1 };
        ValidateRule(state.Rules[index], state);
        return state.Rules[index];
    }

    // Learns an approved invoice's unlisted parts into the one active parts list whose shares match its coding.
    public static void LearnParts(Invoice invoice, AppState state)
    {
        // RALVEVAN invoices carry no allocations, and a zero net would divide by zero below, so
        // both return early, as do invoices without lines.
        if (invoice.IsRalvevan || invoice.Lines.Count == 0 || invoice.Net == 0) return;
        // Computes each account's percentage of the net, rounded to two places and sorted by
        // account ID. A net of 200 with A at 150 and B at 50 gives A 75.00 and B 25.00.
        var coding = invoice.Allocations.GroupBy(allocation => allocation.AccountId)
            .Select(group => new RuleShare(group.Key, decimal.Round(group.Sum(allocation => allocation.Amount) * 100m / invoice.Net, 2)))
            .OrderBy(share => share.AccountId, StringComparer.Ordinal).ToList();
        var lists = state.Rules.Where(rule => rule.Active && rule.MatchKind == "part").ToList();
        // A list is a target only when its sorted shares equal that coding exactly, in both
        // account and percentage.
        var targets = lists.Where(rule => rule.Shares.OrderBy(share => share.AccountId, StringComparer.Ordinal).SequenceEqual(coding)).ToList();
        // With no matching list, or with several, learning is skipped, so a part is never filed
        // under an ambiguous list.
        if (targets.Count != 1) return;
        // A line's part is learned only if, after trimming, it passes the part-number pattern and
        // appears in no active parts list, and each part is learned once, ignoring case. Passing
        // false means AddRulePart never moves parts out of other lists here. Candidates are chosen
        // against the lists as they stood before any addition.
        foreach (var part in invoice.Lines.Select(line => line.PartNumber.Trim()).Where(part => PartNumber.IsMatch(part)).Distinct(StringComparer.OrdinalIgnoreCase)
                     .Where(part => !lists.Any(rule => PartTokens(rule.MatchValue).Contains(part, StringComparer.OrdinalIgnoreCase))).ToList())
            AddRulePart(targets[0].Id, part, state, false);
    }

    /// <summary>
    /// Rows whose account is a split group become one row per share, each keeping the row's note,
    /// while all other rows pass through unchanged. Row order is kept, and each group's rows follow
    /// its share order.
    /// </summary>
    public static List<Allocation> ExpandAccountSplits(List<Allocation> allocations, AppState state) =>
        allocations.SelectMany(row => state.Accounts.FirstOrDefault(account => account.Id == row?.AccountId) is { SplitShares.Count: > 0 } group
            ? Split(row.Amount, group.SplitShares, row.Note)
            : [row]).ToList();

    // Splits an amount by percentages; the last share takes the rounding remainder so the rows total the amount exactly.
    static List<Allocation> Split(decimal amount, List<RuleShare> shares, string note)
    {
        // Each share is rounded half away from zero to cents, and then the last row takes the
        // difference. For example, 0.05 split 50/50 rounds to 0.03 and 0.03, and the last row
        // becomes 0.03 + 0.05 - 0.06 = 0.02. rows[^1] needs at least one share.
        var rows = shares.Select(share => new Allocation(share.AccountId,
            decimal.Round(amount * share.Percent / 100m, 2, MidpointRounding.AwayFromZero), note)).ToList();
        rows[^1] = rows[^1] with { Amount = rows[^1].Amount + amount - rows.Sum(row => row.Amount) };
        return rows;
    }

    /// <summary>
    /// Structural checks shared by invoice coding and corrections: 1 to 20 rows, notes of at most
    /// 120 characters, whole cents, and a sum equal to the signed net. A credit with a net of
    /// -50.00 therefore needs rows totalling -50.00.
    /// </summary>
    public static void ValidateAllocations(List<Allocation> allocations, decimal net, AppState state)
    {
        Require(allocations is { Count: > 0 and <= 20 } && allocations.All(row => row is not null && row.Note is { Length: <= 120 }),
            "Provide 1 to 20 allocation rows with notes of at most 120 characters.");
        // Split groups pass here without code or department checks, and callers that need real
        // accounts reject them separately.
        Require(allocations.All(row => state.Accounts.Any(account => account.Id == row.AccountId &&
                (account.SplitShares.Count > 0 || IsValidAccountCode(account.Code) && Departments.Contains(account.Department)))),
            "Allocate only to saved accounts with a verified code and department.");
        Require(allocations.All(row => decimal.Round(row.Amount, 2) == row.Amount), "Allocation amounts must be whole cents.");
        Require(allocations.Sum(row => row.Amount) == net, $"Allocations must total the signed invoice net of {net:0.00}.");
    }

    /// <summary>
    /// RALVEVAN invoices are message-only: they carry no allocations and need a printed instruction
    /// of up to 4,000 characters. Other invoices must use active, non-split accounts and may have a
    /// blank instruction of up to 100 characters.
    /// </summary>
    public static void ValidateInvoiceCoding(List<Allocation> allocations, decimal net, bool isRalvevan, string reviewNote, AppState state)
    {
        if (isRalvevan)
        {
            Require(allocations is { Count: 0 }, "RALVEVAN message-only invoices cannot have account allocations.");
            Require(!string.IsNullOrWhiteSpace(reviewNote) && reviewNote.Length <= 4000,
                "RALVEVAN invoices need a printed instruction of at most 4,000 characters.");
            return;
        }
        ValidateAllocations(allocations, net, state);
        Require(allocations.All(row => state.Accounts.Any(account => account.Id == row.AccountId && account.Active && account.SplitShares.Count == 0)),
            "Allocate only to active accounts, not saved split groups.");
        Require(reviewNote is { Length: <= 100 }, "Printed instruction must be at most 100 characters including line breaks.");
    }

    /// <summary>
    /// Returns cleaned copies rather than the input: part numbers are trimmed, and invoice numbers
    /// are trimmed and de-duplicated with case-sensitive comparison.
    /// </summary>
    public static List<RalvevanInvoiceReference> ValidateRalvevanInvoiceReferences(Invoice invoice, List<RalvevanInvoiceReference> references)
    {
        Require(references is not null && references.All(row => row is not null && !string.IsNullOrWhiteSpace(row.PartNumber) &&
                row.InvoiceNumbers is { Count: <= 100 } &&
                row.InvoiceNumbers.All(number => !string.IsNullOrWhiteSpace(number) && number.Trim().Length <= 60)),
            "Each RALVEVAN reference needs a part number and at most 100 invoice numbers of at most 60 characters.");
        var result = references.Select(row => new RalvevanInvoiceReference(row.PartNumber.Trim(),
            row.InvoiceNumbers.Select(number => number.Trim()).Distinct().ToList())).ToList();
        // Part numbers are matched to trimmed invoice lines ignoring case, and two references that
        // differ only in case count as duplicates.
        Require(result.All(row => invoice.Lines.Any(line => line.PartNumber.Trim().Equals(row.PartNumber, StringComparison.OrdinalIgnoreCase))) &&
                result.Select(row => row.PartNumber).Distinct(StringComparer.OrdinalIgnoreCase).Count() == result.Count,
            "RALVEVAN references must name this invoice's part numbers once each.");
        return result;
    }

    /// <summary>
    /// Builds a key for an invoice's type and parts that ignores order and case. Type " credit "
    /// with parts "b2", "A1" and "a1" gives "CREDIT|A1,B2". Blank part numbers are dropped.
    /// </summary>
    public static string Signature(Invoice invoice) =>
        invoice.Type.Trim().ToUpperInvariant() + "|" + string.Join(",", invoice.Lines.Select(line => line.PartNumber.Trim().ToUpperInvariant())
            .Where(part => part != "").Distinct().Order(StringComparer.Ordinal));

    /// <summary>
    /// History takes priority over parts lists: when a verified example with the same signature
    /// exists, its coding is returned and no parts list is consulted.
    /// </summary>
    public static Suggestion Suggest(Invoice invoice, AppState state, bool? fetCodedSeparate, InvoiceSummary? summary)
    {
        // Defaults to the summary version whenever the invoice has summary pages.
        var version = invoice.SummaryPages.Count > 0 ? "summary" : "detail";
        var signature = Signature(invoice);
        // Examples with a zero net are excluded because their amounts are divided by that net, and
        // examples that name a missing account are excluded as well. Of the rest, the most
        // recently created one is used.
        var example = state.History.Where(history => history.Verified && history.Signature == signature && history.Net != 0 &&
                history.Allocations.All(row => state.Accounts.Any(account => account.Id == row.AccountId)))
            .OrderByDescending(history => history.Created).FirstOrDefault();
        if (example is not null)
        {
            // Each row is scaled by the ratio of the two nets, and the last row absorbs rounding
            // as in Split. An example with net 100 coded A 60 and B 40, applied to an invoice of
            // 250, gives 150 and 100.
            var scaled = example.Allocations.Select(row => row with
            {
                Amount = decimal.Round(row.Amount * invoice.Net / example.Net, 2, MidpointRounding.AwayFromZero)
            }).ToList();
            scaled[^1] = scaled[^1] with { Amount = scaled[^1].Amount + invoice.Net - scaled.Sum(row => row.Amount) };
            // The example's chosen version is reused only if this invoice has pages of that
            // version; otherwise the default above applies.
            var pages = example.SelectedVersion == "summary" ? invoice.SummaryPages : invoice.DetailPages;
            return new(scaled, pages.Count > 0 ? example.SelectedVersion : version,
                [$"Verified historical invoice {example.InvoiceNumber} has the same type and parts; its coding is scaled to this net."], []);
        }
        var date = invoice.Date;
        // Effective dates are compared ordinally with the invoice date string, and a blank end is
        // open. This orders correctly when the invoice date uses the same yyyy-MM-dd form as the
        // rules.
        var rules = state.Rules.Where(rule => rule.Active && rule.MatchKind == "part" &&
            (rule.EffectiveFrom == "" || string.CompareOrdinal(rule.EffectiveFrom, date) <= 0) &&
            (rule.EffectiveTo == "" || string.CompareOrdinal(rule.EffectiveTo, date) >= 0)).ToList();
        var allocations = new List<Allocation>();
        var reasons = new List<string>();
        foreach (var line in invoice.Lines)
        {
            // The first list in state.Rules order that holds the line's part decides that line, so
            // a part present in two lists follows the earlier one.
            var rule = rules.FirstOrDefault(rule => PartTokens(rule.MatchValue).Contains(line.PartNumber.Trim(), StringComparer.OrdinalIgnoreCase));
            if (rule is null) continue;
            allocations.AddRange(Split(line.Amount, rule.Shares, ""));
            reasons.Add($"Part {line.PartNumber} is in the parts list {rule.Name}.");
        }
        // Split rows for the same account are merged into one row with a blank note, in order of
        // first appearance.
        allocations = allocations.GroupBy(row => row.AccountId).Select(group => new Allocation(group.Key, group.Sum(row => row.Amount), "")).ToList();
        // Net not covered by any parts list is raised as a question rather than allocated. A net
        // of 100 with one matched line of 80 leaves 20.00.
        var uncovered = invoice.Net - allocations.Sum(row => row.Amount);
        List<string> questions = allocations.Count == 0
            ? ["No verified historical invoice or active parts list matches this invoice. Choose its accounts."]
            : uncovered != 0 ? [$"{uncovered:0.00} of the net is not covered by a parts list. Choose its account."] : [];
        return new(allocations, version, reasons, questions);
    }

    /// <summary>
    /// Bundles the batch with the full account chart, the rules, the verified history and the
    /// current chart fingerprint into one object for serialisation.
    /// </summary>
    public static object Audit(Batch batch, AppState state) => new
    {
        batch,
        accounts = state.Accounts,
        rules = state.Rules,
        historicalExamples = state.History.Where(h => h.Verified),
        workspaceFingerprint = Fingerprint(state)
    };

    /// <summary>
    /// Returns trimmed, non-blank addresses in input order, dropping later case-insensitive
    /// duplicates and keeping the first spelling. The character bans and the exact round-trip
    /// through MailAddress together reject display names, address lists and quoted forms.
    /// </summary>
    public static List<string> NormalizeCodingErrorRecipients(IEnumerable<string?>? recipients)
    {
        var result = new List<string>();
        foreach (var recipient in (recipients ?? []).Select(value => value?.Trim() ?? "").Where(value => value != ""))
        {
            Require(recipient.Length <= 254 && !recipient.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c is ',' or ';' or '<' or '>' or '"') &&
                    MailAddress.TryCreate(recipient, out var address) && address.Address == recipient,
                $"Enter each recipient as one plain email address; \"{recipient}\" is not.");
            if (!result.Contains(recipient, StringComparer.OrdinalIgnoreCase)) result.Add(recipient);
        }
        return result;
    }

    /// <summary>
    /// Drops templates whose name and text are both blank and gives each blank ID a fresh GUID. It
    /// trims the ID, name and kind but not the text, and a null list yields an empty result.
    /// </summary>
    public static List<EmailResponseTemplate> NormalizePacketEmailTemplates(IEnumerable<EmailResponseTemplate>? templates)
    {
        var result = new List<EmailResponseTemplate>();
        foreach (var template in templates ?? [])
        {
            Require(template is { Id: not null, Name: not null, Kind: not null, Text: not null }, "Invalid email template.");
            if (template.Name.Trim() == "" && template.Text.Trim() == "") continue;
            var item = template with
            {
                Id = template.Id.Trim() == "" ? Guid.NewGuid().ToString("N") : template.Id.Trim(),
                Name = template.Name.Trim(),
                Kind = template.Kind.Trim()
            };
            Require(item.Name is { Length: > 0 and <= 100 }, "Each email template needs a name of at most 100 characters.");
            // Subjects are single lines of at most 200 characters, while bodies may contain line
            // breaks up to 10,000 characters. Kind is compared after trimming and is
            // case-sensitive.
            Require(item.Kind == "subject" && item.Text.Length <= 200 && !item.Text.Any(char.IsControl) ||
                    item.Kind == "body" && item.Text.Length <= 10_000,
                "Email templates are subjects of at most 200 characters without control characters, or bodies of at most 10,000 characters.");
            // Uniqueness is checked only against the templates kept so far, using ordinal
            // comparison.
            Require(result.All(existing => existing.Id != item.Id), "Email template IDs must be unique.");
            result.Add(item);
        }
        return result;
    }

    /// <summary>
    /// Clears all three approval fields together, so a revoked invoice keeps no stale timestamp or
    /// fingerprint.
    /// </summary>
    static void Revoke(Invoice invoice)
    {
        invoice.Approved = false;
        invoice.ApprovedAt = null;
        invoice.ApprovalFingerprint = "";
    }
}


internal static class EmailDraft
{
    /// <summary>
    /// Produces the bytes of a draft email with one plain-text body and one attachment labelled as
    /// PDF. Inputs are checked first with the same limits used for recipients and templates.
    /// </summary>
    public static byte[] Create(
        string recipient, string subject, string body,
        byte[] attachment, string attachmentName)
    {
        // Reuses recipient normalising, so a blank recipient yields an empty list and fails the
        // count check.
        var recipients = Accounting.NormalizeCodingErrorRecipients([recipient]);
        Accounting.Require(recipients.Count == 1, "Enter one recipient email address.");
        subject = subject?.Trim() ?? "";
        body = body?.Trim() ?? "";
        Accounting.Require(
            subject is { Length: > 0 and <= 200 } && !subject.Any(char.IsControl),
            "Email subject is required, must be at most 200 characters, and cannot contain control characters.");
        Accounting.Require(
            body is { Length: > 0 and <= 10_000 },
            "Email body is required and must be at most 10,000 characters.");
        Accounting.Require(attachment is not null && attachment.Length > 0, "The email attachment is empty.");
        // Quotes, backslashes, slashes and line breaks are excluded because the name is written
        // inside quoted header parameters.
        Accounting.Require(
            !string.IsNullOrWhiteSpace(attachmentName) &&
            attachmentName.Length <= 100 &&
            !attachmentName.Any(character => char.IsControl(character) ||
                character is '"' or '\\' or '/' or '\n' or '\r'),
            "The email attachment name is invalid.");

        // The boundary contains hyphens, which base64 output never contains, so the boundary
        // cannot occur inside the encoded parts.
        var boundary = "gm-email-" + Guid.NewGuid().ToString("N");
        // The subject is split into encoded words of 10 runes each, which keeps surrogate pairs
        // together. Ten runes are at most 40 UTF-8 bytes, or 56 base64 characters, and each word
        // goes on its own folded header line.
        var encodedSubject = string.Join("\r\n ", subject.EnumerateRunes()
            .Chunk(10)
            .Select(chunk => "=?utf-8?B?" +
                Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Concat(chunk))) +
                "?="));
        // Normalise to CRLF regardless of what the browser submitted (it may use CR or LF
        // alone).
        body = body.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n");
        // Every header and part line ends in CRLF, and a blank line separates each part's headers
        // from its base64 content.
        var message = new StringBuilder()
            .Append("To: ").Append(recipients[0]).Append("\r\n")
            .Append("Subject: ").Append(encodedSubject).Append("\r\n")
            .Append("Date: ").Append(DateTimeOffset.UtcNow.ToString("r")).Append("\r\n")
            // Most clients open X-Unsent messages as editable drafts instead of resending.
            .Append("X-Unsent: 1\r\n")
            .Append("MIME-Version: 1.0\r\n")
            .Append("Content-Type: multipart/mixed;\r\n boundary=\"").Append(boundary).Append("\"\r\n\r\n")
            .Append("--").Append(boundary).Append("\r\n")
            .Append("Content-Type: text/plain; charset=utf-8\r\n")
            .Append("Content-Transfer-Encoding: base64\r\n\r\n")
            .Append(Convert.ToBase64String(
                Encoding.UTF8.GetBytes(body),
                Base64FormattingOptions.InsertLineBreaks))
            .Append("\r\n")
            .Append("--").Append(boundary).Append("\r\n")
            .Append("Content-Type: application/pdf; name=\"").Append(attachmentName).Append("\"\r\n")
            .Append("Content-Disposition: attachment; filename=\"").Append(attachmentName).Append("\"\r\n")
            .Append("Content-Transfer-Encoding: base64\r\n\r\n")
            .Append(Convert.ToBase64String(attachment!, Base64FormattingOptions.InsertLineBreaks))
            .Append("\r\n")
            .Append("--").Append(boundary).Append("--\r\n");
        return Encoding.UTF8.GetBytes(message.ToString());
    }
}

public sealed class FeedbackInbox
{
    /// <summary>
    /// Screenshot limits: at most 3 files, each between 1 byte and 5 MiB, and 15 MiB combined.
    /// </summary>
    public const int MaximumAttachments = 3;
    public const int MaximumAttachmentBytes = 5 * 1024 * 1024;
    public const int MaximumMessageLength = 10_000;
    public const long MaximumTotalAttachmentBytes = 15L * 1024 * 1024;
    private readonly string markdownPath;
    private readonly string attachmentDirectory;
    /// <summary>
    /// Serialises Add calls on the same instance while screenshots are written and the markdown is
    /// appended.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Appending without a byte-order mark keeps BOM bytes out of the middle of the markdown file.
    /// </summary>
    private static readonly UTF8Encoding Utf8WithoutBom = new(false);

    public FeedbackInbox(string markdownPath)
    {
        // Resolved to an absolute path so the attachment folder is derived from a fixed location.
        // A path ending in "feedback.md" gives a "feedback_attachments" folder beside the file.
        this.markdownPath = Path.GetFullPath(markdownPath);
        var directory = Path.GetDirectoryName(this.markdownPath) ??
            throw new ArgumentException("Feedback file must have a parent directory.", nameof(markdownPath));
        attachmentDirectory = Path.Combine(
            directory,
            Path.GetFileNameWithoutExtension(this.markdownPath) + "_attachments");
    }

    public void Add(string category, string message, IReadOnlyList<byte[]> attachments)
    {
        // Every check, and the ImageExtension calls made outside the lock, finish before anything
        // is written, so an invalid submission or an unrecognised image leaves no files behind.
        Accounting.Require(category is "Feature" or "Fix", "Choose Feature or Fix.");
        message = message?.Trim() ?? "";
        Accounting.Require(
            message is { Length: > 0 and <= MaximumMessageLength },
            $"Message is required and must be at most {MaximumMessageLength} characters.");
        Accounting.Require(
            attachments.Count <= MaximumAttachments,
            $"Attach no more than {MaximumAttachments} screenshots.");
        Accounting.Require(
            attachments.All(image => image.Length is > 0 and <= MaximumAttachmentBytes),
            "Each screenshot must be at most 5 MB.");
        Accounting.Require(
            attachments.Sum(image => (long)image.Length) <= MaximumTotalAttachmentBytes,
            "Screenshots must total no more than 15 MB.");

        var imageExtensions = attachments
            .Select(ImageExtension)
            .ToList();
        var storedFiles = new List<string>();
        lock (gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(markdownPath)!);
            for (var index = 0; index < attachments.Count; index++)
            {
                // File names combine a UTC millisecond timestamp with a GUID, so two screenshots
                // written in the same millisecond still get distinct names.
                var fileName =
                    $"{DateTimeOffset.UtcNow:yyyyMMdd-HHmmssfff}-" +
                    $"{Guid.NewGuid():N}{imageExtensions[index]}";
                Directory.CreateDirectory(attachmentDirectory);
                var filePath = Path.Combine(attachmentDirectory, fileName);
                File.WriteAllBytes(filePath, attachments[index]);
                storedFiles.Add(fileName);
            }

            var builder = new StringBuilder();
            // A missing file gets the heading first, while an existing non-empty file gets two
            // blank lines so the new section stands apart from the previous one.
            if (!File.Exists(markdownPath))
            {
                builder.AppendLine("# Features and Fixes Inbox");
                builder.AppendLine();
                builder.AppendLine("Submissions are collected here for the coding agent to review with the user. Email delivery is not enabled.");
                builder.AppendLine();
            }
            else if (new FileInfo(markdownPath).Length > 0)
            {
                builder.AppendLine();
                builder.AppendLine();
            }

            builder
                .Append("## ")
                .Append(category)
                .Append(" · ")
                .AppendLine(DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm 'UTC'"));
            builder.AppendLine();
            builder.AppendLine("**Status:** New");
            builder.AppendLine();
            builder.AppendLine("**Request:**");
            builder.AppendLine();
            // The fence is longer than any run of its character inside the message, so the message
            // cannot close its own block.
            var fence = CodeFence(message);
            builder.Append(fence).AppendLine("text");
            builder.AppendLine(message);
            builder.AppendLine(fence);

            if (storedFiles.Count > 0)
            {
                builder.AppendLine();
                builder.AppendLine("**Screenshots:**");
                // Links use the folder name relative to the markdown file, which sits beside that
                // folder.
                foreach (var file in storedFiles)
                    builder
                        .Append("![Screenshot](")
                        .Append(Path.GetFileName(attachmentDirectory))
                        .Append('/')
                        .Append(file)
                        .AppendLine(")");
            }

            // The whole section is appended in one call, after all its screenshots have been
            // written.
            File.AppendAllText(markdownPath, builder.ToString(), Utf8WithoutBom);
        }
    }

    /// <summary>
    /// Detects the image type from the leading bytes only and throws for anything else. The first
    /// check also needs at least 24 bytes and the text "IHDR" at offset 12, and the last needs
    /// "RIFF" at offset 0 and "WEBP" at offset 8.
    /// </summary>
    private static string ImageExtension(byte[] bytes)
    {
        if (bytes.Length >= 24 &&
            bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) &&
            Encoding.ASCII.GetString(bytes, 12, 4) == "IHDR")
            return ".png";
        if (bytes.Length >= 3 && bytes[0] == 255 && bytes[1] == 216 && bytes[2] == 255)
            return ".jpg";
        if (bytes.Length >= 12 &&
            Encoding.ASCII.GetString(bytes, 0, 4) == "RIFF" &&
            Encoding.ASCII.GetString(bytes, 8, 4) == "WEBP")
            return ".webp";
        throw new ArgumentException("Screenshots must be PNG, JPEG, or WebP images.");
    }

    /// <summary>
    /// Picks whichever of backtick or tilde has the shorter longest run and makes the fence one
    /// longer than that run, with a minimum of 3. A message containing "```" and no tildes gets
    /// "~~~".
    /// </summary>
    private static string CodeFence(string text)
    {
        var backticks = LongestRun(text, '`');
        var tildes = LongestRun(text, '~');
        var character = backticks <= tildes ? '`' : '~';
        return new string(character, Math.Max(3, Math.Min(backticks, tildes) + 1));
    }

    /// <summary>
    /// Returns the length of the longest consecutive run of character, so "a``b```" gives 3.
    /// </summary>
    private static int LongestRun(string text, char character)
    {
        var longest = 0;
        var current = 0;
        foreach (var next in text)
        {
            current = next == character ? current + 1 : 0;
            longest = Math.Max(longest, current);
        }
        return longest;
    }
}

public sealed record GlAccountCorrectionsResponse(IReadOnlyList<GlAccountCorrection> AccountCorrections);

/// <summary>
/// Runs Record inside store.Update using the provider's UTC time and returns only the invoice's
/// correction list. Cancellation is checked once, before any change is made.
/// </summary>
public sealed class GlAccountCorrectionService(Store store, TimeProvider time) : IGlAccountCorrectionService
{
    public GlAccountCorrectionsResponse Record(
        string batchId, string number, RecordGlAccountCorrectionRequest request,
        CancellationToken ct)
        => store.Update(state =>
        {
            ct.ThrowIfCancellationRequested();
            return new GlAccountCorrectionsResponse(GlAccountCorrections.Record(
                state, batchId, number, request, time.GetUtcNow()).AccountCorrections);
        });
}

public static class GlAccountCorrections
{
    /// <summary>
    /// Appends one correction to the invoice's review record and creates and registers that record
    /// on the first correction. The request's expected revision must equal the number of
    /// corrections already recorded.
    /// </summary>
    public static GlReviewRecord Record(
        AppState state, string batchId, string number,
        RecordGlAccountCorrectionRequest request, DateTimeOffset recordedAt)
    {
        var invoice = (state.Batches.SingleOrDefault(batch => batch.Id == batchId) ??
                throw new ArgumentException("Batch not found."))
            .Invoices.SingleOrDefault(invoice => invoice.Number == number) ??
            throw new ArgumentException("Invoice not found.");
        // If the invoice has no stored snapshot, its current coding is captured now as a draft and
        // supplies both the baseline and the net.
        var snapshot = invoice.GlCodingSnapshot ??
            GlCoding.Capture(invoice, state.Accounts, recordedAt, "draft");
        var existingReview = state.GlReviews.SingleOrDefault(review =>
            review.BatchId == batchId && review.InvoiceNumber == number);
        // RALVEVAN invoices accept a correction only when at least one correction already exists.
        Accounting.Require(
            !snapshot.IsRalvevan || existingReview?.AccountCorrections.Count > 0,
            "RALVEVAN message-only invoices do not have ordinary account allocations to correct.");
        // An editor opened at revision 2 is rejected once another save has made it 3, so a
        // correction is never added on top of ones the user has not seen.
        Accounting.Require(
            request.ExpectedRevision == (existingReview?.AccountCorrections.Count ?? 0),
            "Accounting corrections changed since this editor opened. Refresh and review the current coding before saving.");
        var note = request.Note?.Trim() ?? "";
        Accounting.Require(note is { Length: > 0 and <= 1000 },
            "Describe the accounting correction in 1 to 1,000 characters.");
        Accounting.Require(request.Allocations is { Count: > 0 and <= 20 } rows &&
            rows.All(row => row is not null && row.Note is not null),
            "Provide 1 to 20 signed account allocation rows with valid notes.");
        var allocations = request.Allocations!;
        // Allocations are validated against the snapshot net rather than the live invoice net, so
        // every correction totals the coding it corrects.
        Accounting.ValidateAllocations(allocations, snapshot.Net, state);
        Accounting.Require(allocations.All(row => state.Accounts.Any(account =>
                account.Id == row.AccountId && account.SplitShares.Count == 0)),
            "Choose actual destination accounts, not saved split groups, for the accounting correction.");
        // Capture the destination account's current details in the snapshot, so a later
        // edit of the account's code or department never rewrites history: a correction
        // must always show what the accounting data looked like when it was recorded.
        var newAllocations = allocations.Select(row =>
        {
            var account = state.Accounts.Single(account => account.Id == row.AccountId);
            // Each destination account is fully revalidated, so a saved account with a blank code,
            // blank department or other invalid field fails here.
            Accounting.ValidateAccount(account, state);
            return new GlAllocationSnapshot(
                account.Id, account.Code, account.Label, account.Department,
                row.Amount, row.Note);
        }).ToList();

        // A new record is added to state.GlReviews only on the first correction, and later
        // corrections extend the same record.
        existingReview ??= new GlReviewRecord { BatchId = batchId, InvoiceNumber = number };
        if (!state.GlReviews.Contains(existingReview))
            state.GlReviews.Add(existingReview);
        // Every correction repeats the first correction's original allocations, so the baseline
        // stays fixed even if the snapshot is captured again later. Validate checks exactly this.
        var originalAllocations = existingReview.AccountCorrections.FirstOrDefault()
            ?.OriginalAllocations ?? snapshot.Allocations;
        existingReview.AccountCorrections.Add(new GlAccountCorrection(
            originalAllocations.ToList(), newAllocations, snapshot.Net, note, recordedAt));
        return existingReview;
    }

    /// <summary>
    /// Rechecks a backed-up review's correction history against the invoice's snapshot net, or
    /// against its live net when there is no snapshot. An empty history passes.
    /// </summary>
    public static void Validate(GlReviewRecord review, Invoice invoice)
    {
        Accounting.Require(review.AccountCorrections is not null,
            "Backup contains invalid accounting correction history.");
        var net = invoice.GlCodingSnapshot?.Net ?? invoice.Net;
        List<GlAllocationSnapshot>? originalAllocations = null;
        foreach (var correction in review.AccountCorrections)
        {
            Accounting.Require(
                correction is not null && correction.Net == net &&
                correction.Note is { Length: > 0 and <= 1000 } &&
                !string.IsNullOrWhiteSpace(correction.Note) &&
                correction.RecordedAt != default &&
                correction.OriginalAllocations is { Count: <= 20 } &&
                correction.Allocations is { Count: > 0 and <= 20 },
                "Backup contains an invalid accounting correction.");
            // Original rows need only non-null fields, while corrected rows must also meet the
            // live code and department rules and must total the net exactly.
            Accounting.Require(
                correction.OriginalAllocations.All(row => ValidSnapshot(row, false)) &&
                correction.Allocations.All(row => ValidSnapshot(row, true)) &&
                correction.Allocations.Sum(row => row.Amount) == correction.Net,
                "Backup accounting correction allocations are invalid or do not total the signed invoice net.");
            // The first correction's original rows become the reference that every later
            // correction must match element by element.
            originalAllocations ??= correction.OriginalAllocations;
            Accounting.Require(
                originalAllocations.SequenceEqual(correction.OriginalAllocations),
                "Backup accounting correction history contains inconsistent original coding.");
        }
    }

    /// <summary>
    /// corrected turns on the stricter destination checks, so original rows may have a blank code,
    /// label or department.
    /// </summary>
    internal static bool ValidSnapshot(GlAllocationSnapshot row, bool corrected)
        => row is not null &&
            !string.IsNullOrWhiteSpace(row.AccountId) &&
            row.Code is not null && row.Label is not null && row.Department is not null &&
            row.Note is { Length: <= 120 } && decimal.Round(row.Amount, 2) == row.Amount &&
            // Current corrections are signed amounts, so negative rows (a credit clawback)
            // are valid on either side. Only the destination row is checked against the
            // live department and account-code rules.
            (!corrected ||
                Accounting.IsValidAccountCode(row.Code) && !string.IsNullOrWhiteSpace(row.Label) &&
                new[] { "Parts", "Service", "New Cars", "Used Cars", "Other" }
                    .Contains(row.Department));
}
