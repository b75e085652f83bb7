using System.Collections.Generic;

namespace RenvaLin;

/// <summary>
/// As a record, Account compares by value, but SplitShares is compared by list reference, so two
/// accounts whose shares match are still unequal.
/// </summary>
public sealed record Account(
    string Id,
    string Label,
    string Code,
    string Department,
    bool Active,
    string Source)
{
    /// <summary>
    /// Starts as an empty list rather than null when no initializer sets it.
    /// </summary>
    public List<RuleShare> SplitShares { get; init; } = [];

    public bool ManualSplitAmounts { get; init; }
}

public sealed record RuleShare(string AccountId, decimal Percent);

public sealed record CodingRule(
    string Id,
    string Name,
    string MatchKind,
    string MatchValue,
    string Sign,
    List<RuleShare> Shares,
    bool Active,
    string EffectiveFrom,
    string EffectiveTo,
    int Version);

/// <summary>
/// Callers that omit the flag get false.
/// </summary>
public sealed record AddRulePartRequest(string PartNumber, bool MoveFromOtherLists = false);

public sealed record Allocation(string AccountId, decimal Amount, string Note);
