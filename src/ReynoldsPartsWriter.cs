/*
 * Writes the selected parts of one e-commerce order to a fixed-name text file in a configured
 * folder, for another system to import. Send does all its work inside the callback it passes to
 * store.Read and returns that callback's result. The order of steps is: find the order, check the
 * selection, check each part number and quantity, build the text, then write it to a temporary
 * file and move it over the destination. Every rule failure is reported as an ArgumentException,
 * whether it comes from Accounting.Require or from a file-system error.
 */
using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;

namespace RenvaLin;

public sealed record ReynoldsPartSelection(string LineId, string SourceFingerprint);

public sealed record SendReynoldsPartsRequest(List<ReynoldsPartSelection> Lines);

public sealed record SendReynoldsPartsResponse(int LinesWritten);

public interface IReynoldsPartsWriter
{
    SendReynoldsPartsResponse Send(
        string orderNumber,
        SendReynoldsPartsRequest request,
        CancellationToken cancellationToken);
}

/// <summary>
/// The four-argument constructor lets callers choose the output folder; the three-argument one uses
/// the fixed default folder.
/// </summary>
public sealed class ReynoldsPartsWriter(
    Store store,
    TimeProvider time,
    ILogger<ReynoldsPartsWriter> logger,
    string directory) : IReynoldsPartsWriter
{
    public ReynoldsPartsWriter(
        Store store,
        TimeProvider time,
        ILogger<ReynoldsPartsWriter> logger)
        : this(store, time, logger, "C:\\DCS2DSP")
    {
    }

    public SendReynoldsPartsResponse Send(
        string orderNumber,
        SendReynoldsPartsRequest request,
        CancellationToken cancellationToken)
    {
        return store.Read(state =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var order = state.ECommOrders.FirstOrDefault(item =>
                item.Number.Equals(orderNumber, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("E-Comm order not found.");
            var selections = request.Lines ??
                throw new ArgumentException("Select the parts to send to R&R.");
            // The selection must be non-empty, have no null entries or blank ids, and have no
            // repeated LineId under ordinal comparison; otherwise the ToDictionary below would
            // throw on a duplicate key.
            Accounting.Require(
                selections.Count > 0 &&
                    selections.All(item => item is not null &&
                        !string.IsNullOrWhiteSpace(item.LineId)) &&
                    selections.Select(item => item.LineId).Distinct(StringComparer.Ordinal).Count() ==
                        selections.Count,
                "Select one or more distinct source lines from this order.");
            var selectedByLine = selections.ToDictionary(
                item => item.LineId,
                StringComparer.Ordinal);
            var lines = order.Lines
                .Where(line => selectedByLine.ContainsKey(line.Id))
                .ToList();
            // If a selected id is not on the order, fewer lines match and the counts differ. A
            // matching id whose fingerprint differs from the one sent means the line changed since
            // the caller loaded it. Either case rejects the whole send and writes nothing.
            Accounting.Require(
                lines.Count == selections.Count &&
                    lines.All(line => line.SourceFingerprint ==
                        selectedByLine[line.Id].SourceFingerprint),
                "Selected lines changed or no longer belong to this order. Refresh and review the selection.");
            foreach (var line in lines)
            {
                var part = line.PartNumber?.Trim() ?? "";
                // Only printable ASCII from space to tilde is allowed, minus the double quote and
                // the comma, so a part number cannot break the comma-separated line it is written
                // into.
                Accounting.Require(
                    part.Length > 0 && part.All(ch => ch is >= ' ' and <= '~' and not '"' and not ','),
                    "Every selected line needs a part number without commas, quotes, or non-ASCII characters.");
                // Truncate equal to the value means a whole number, so 2.0 passes and 2.5 fails;
                // null or zero fails the "> 0" pattern.
                Accounting.Require(
                    line.Quantity is > 0m && decimal.Truncate(line.Quantity.Value) == line.Quantity,
                    $"Part {part} needs a positive whole-number quantity before sending to R&R.");
            }
            var now = time.GetLocalNow();
            var content = new StringBuilder();
            // The header stamps the local date and time with the invariant culture, so 9:05:07 on
            // a given day gives "090507".
            content.Append("PP.IDENT: PQ, \"Snap-on Parts Writer 1.0\", PW1.0, ")
                .Append(now.ToString("yyyyMMdd", CultureInfo.InvariantCulture)).Append(", ")
                .Append(now.ToString("HHmmss", CultureInfo.InvariantCulture))
                .Append(", XX,  ,  , __, , , , \r\n");
            foreach (var line in lines)
                content.Append("PP.LINEITEM: ").Append(line.PartNumber!.Trim()).Append(", ")
                    .Append(line.Quantity!.Value.ToString("00", CultureInfo.InvariantCulture))
                    .Append(", P,\"\"\r\n");
            cancellationToken.ThrowIfCancellationRequested();
            var destination = Path.Combine(directory, "AMDSGMPP.txt");
            // A unique name beside the destination means two sends never share a temporary file,
            // and the destination is replaced by a single move rather than written in place.
            var temporary = Path.Combine(directory, ".AMDSGMPP-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(temporary, content.ToString(), Encoding.ASCII);
                // Cancelling after the write but before the move leaves the existing destination
                // as it was, and finally removes the temporary file.
                cancellationToken.ThrowIfCancellationRequested();
                File.Move(temporary, destination, overwrite: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                logger.LogError(
                    exception,
                    "Could not write R&R parts file");
                throw new ArgumentException(
                    "Could not write C:\\DCS2DSP\\AMDSGMPP.txt. Check that the folder exists and is writable; no R&R import was confirmed.",
                    exception);
            }
            finally
            {
                // After a successful move the temporary path no longer exists, so this only
                // deletes a file that was left behind by a failure or a cancellation.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
            return new SendReynoldsPartsResponse(lines.Count);
        });
    }
}
