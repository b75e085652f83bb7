/*
 * Immutable records for a month's coverage reply (weeks, an optional monthly statement, a separate
 * invoice list) and a submission request with its one-integer reply.
 */
using System.Collections.Generic;

namespace RenvaLin
{
    public sealed record InvoiceCoverageResponse(string Month, string Today, List<CoverageWeekResponse> Weeks, MonthlyStatementRecord? MonthlyStatement, List<CoverageInvoiceResponse> UndatedInvoices);
    public sealed record CoverageSubmissionInvoice(string? BatchId, string? InvoiceNumber);
    /// <summary>
    /// Both fields are nullable, so a request may leave out the date or the invoice list.
    /// </summary>
    public sealed record UpdateCoverageSubmissionsRequest(string? SubmittedDate, List<CoverageSubmissionInvoice>? Invoices);
    public sealed record CoverageSubmissionResponse(int Updated);

    public sealed record CoverageStatementEvidence(DocumentRef Document, ParsedWeeklyStatement Parsed, string Source);
}
