/*
 * Immutable records that hold the counts from a shipping import and the inputs of review,
 * tracking-flag and repair-order requests.
 */
using System.Data.Common;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace RenvaLin;

public sealed record ShippingImportResult(int Added, int Skipped, int Overwritten, int Appended, int ExcludedZeroFreight);
public sealed record ShippingReviewRequest(bool Reviewed, string Note);
/// <summary>
/// Each flag defaults to null, so a request can leave any of them unset.
/// </summary>
public sealed record ShippingTrackingRequest(bool? Printed = null, bool? Billed = null, bool? Filed = null);
public sealed record ShippingRepairOrdersRequest(string Numbers);
