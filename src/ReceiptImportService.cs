/*
 * Turns an uploaded receipt file, either a CSV or a PDF scan read by OCR, into candidate receipt
 * rows and matches each row to one verified invoice line from ReceivingService.Lines. Preview
 * parses and matches the file and stamps it with a revision hash of the current state. Check and
 * Confirm take the reviewer's edited rows back and re-verify the source by its SHA-256 hash. They
 * require the revision to be unchanged and re-parse the source so that every original row is
 * accounted for. Confirm then appends receiving entries and the import inside Store.Update. Source
 * serves the stored original, and ValidateState re-applies the same rules to a whole saved state.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.VisualBasic.FileIO;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using UglyToad.PdfPig;
namespace RenvaLin;
public sealed class ReceiptImportService
{
 private Store Store;private PdfService Pdf;private TotalVisOcr Ocr;public ReceiptImportService(Store store,PdfService pdf,TotalVisOcr ocr){Store=store;Pdf=pdf;Ocr=ocr;}
 /// <summary>
 /// Yields 64 uppercase hex characters, which is the exact form the ^[0-9A-F]{64}$ checks below
 /// expect.
 /// </summary>
 private static string Hash(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes));
 /// <summary>
 /// Fingerprints everything matching depends on: the receiving lines, the service PDC, and each
 /// import's id, source hash and distinct BOLs. Check and Confirm compare this value with the one
 /// captured at preview, so any receipt or invoice change in between forces a fresh upload.
 /// </summary>
 private static string Revision(AppState state){var material=new{Lines=ReceivingService.Lines(state),ServicePdc=state.Settings.ServicePdc,Imports=state.ReceiptImports.Select(i=>new{i.Id,i.SourceHash,Bols=i.Rows.Select(r=>r.Bol).Distinct()})};return Hash(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(material,Store.Json)));}
 public ReceiptImportPreview Preview(byte[] bytes,string name,CancellationToken ct)
 {
  // The file kind is chosen by extension alone, compared case-insensitively, and any name not
  // ending in .csv or .pdf is rejected.
  ct.ThrowIfCancellationRequested();
  bool csv=name.EndsWith(".csv",StringComparison.OrdinalIgnoreCase);
  Accounting.Require(csv||name.EndsWith(".pdf",StringComparison.OrdinalIgnoreCase),"Choose a TotalVis PDF scan or UTF-8 CSV file.");
  List<ReceiptRow> rows;List<ReceiptPage> pages=[];string documentId="";string text="";List<string> warnings=[];
  if(csv)
  {
   // Only CSV input is capped here; ValidateSource and ValidateState apply the same 1 MB cap to
   // the stored CsvText.
   Accounting.Require(bytes.Length<=1048576,"CSV receipts must be at most 1 MB.");
   // The decoder is built with throwOnInvalidBytes set, so invalid UTF-8 throws instead of being
   // replaced. The decoded text is later re-encoded and hashed by ValidateSource.
   text=new UTF8Encoding(false,true).GetString(bytes);rows=ParseCsv(text);
  }
  else
  {
   // The stored document id must later equal this file's hash, and the stored file must rehash to
   // the same value, or ValidateSource rejects the request.
   var doc=Pdf.Upload(bytes,name);documentId=doc.Id;
   (pages,rows,warnings)=ParseScan(Ocr.Read(bytes,ct));
  }
  string hash=Hash(bytes);
  // Revision and matches are computed in one Store.Read, so both reflect the same state snapshot.
  return Store.Read(state=>new ReceiptImportPreview(hash,csv?"csv":"pdf",documentId,text,Revision(state),pages,rows,Match(state,rows),warnings));
 }
 private static List<ReceiptRow> ParseCsv(string text)
 {
  // A leading BOM is stripped and quoted fields are allowed. Whitespace is kept at this point and
  // trimmed per cell by Value.
  using var parser=new TextFieldParser(new StringReader(text.TrimStart('\uFEFF'))){TextFieldType=FieldType.Delimited,HasFieldsEnclosedInQuotes=true,TrimWhiteSpace=false};parser.SetDelimiters(",");
  string[] fields;try{fields=parser.ReadFields()??throw new ArgumentException("CSV header is missing.");}catch(MalformedLineException){throw new ArgumentException("CSV header is malformed.");}
  // All five headings must be present in any case, and no heading may repeat, including optional
  // ones such as BOL and Invoice Reference.
  Accounting.Require(new[]{"PDC","Shipment Number","Part Number","Received Quantity","Date"}.All(field=>fields.Contains(field,StringComparer.OrdinalIgnoreCase))&&fields.Distinct(StringComparer.OrdinalIgnoreCase).Count()==fields.Length,"CSV must have distinct PDC, Shipment Number, Part Number, Received Quantity, and Date columns.");
  // Finds the column by heading on every call. A missing column or a row shorter than the header
  // gives "" rather than throwing.
  string Value(string field,ref string[] cells)=>Array.FindIndex(fields,heading=>heading.Equals(field,StringComparison.OrdinalIgnoreCase)) is var i&&i>=0&&i<cells.Length?cells[i].Trim():"";
  var result=new List<ReceiptRow>();
  while(!parser.EndOfData)
  {
   string[]? cells;
   // A malformed line still uses up the next sequential id as a placeholder with a null quantity.
   // ValidateRows re-parses the CSV and compares ids, so each source line keeps a stable id such
   // as csv:3.
   try{cells=parser.ReadFields();}
   catch(MalformedLineException){result.Add(new($"csv:{result.Count+1}",0,"","","","",null,"","","review","Malformed CSV row; correct it against the original before importing."));continue;}
   // Blank lines are dropped without consuming an id.
   if(cells==null||cells.All(string.IsNullOrWhiteSpace))continue;
   // The check runs before adding, so exactly 2000 rows pass and the 2001st throws.
   Accounting.Require(result.Count<2000,"CSV contains more than 2000 receipt rows.");
   // Only a sign and a decimal point are allowed, so "-2.5" gives -2.5, while "1e3" or an empty
   // cell gives null and later reads as unreadable.
   decimal? quantity=decimal.TryParse(Value("Received Quantity",ref cells),System.Globalization.NumberStyles.AllowLeadingSign|System.Globalization.NumberStyles.AllowDecimalPoint,System.Globalization.CultureInfo.InvariantCulture,out var q)?q:null;
   result.Add(new($"csv:{result.Count+1}",0,Value("BOL",ref cells),Value("PDC",ref cells),Value("Shipment Number",ref cells),Value("Part Number",ref cells),quantity,Value("Date",ref cells),Value("Invoice Reference",ref cells),"review",cells.Length==fields.Length?"":"Column count differs from the CSV header; verify this row."));
  }
  // A file with only a header row is rejected.
  Accounting.Require(result.Count>0,"CSV contains no receipt rows.");return result;
 }
 private static (List<ReceiptPage> Pages,List<ReceiptRow> Rows,List<string> Warnings) ParseScan(List<ReceiptPageText> recognized)
 {
  var pages=new List<ReceiptPage>();var rows=new List<ReceiptRow>();var warnings=new List<string>();
  foreach(var p in recognized)
  {
   // Prefers a labelled BOL number of 6 to 12 digits. Failing that, it takes a token starting with
   // BOL and ending in seven digits, so "BOL1234567" yields "1234567".
   string bol=Regex.Match(p.Text,@"TotalVis\s+BOL\s+Number\s*:?\s*(\d{6,12})",RegexOptions.IgnoreCase).Groups[1].Value;
   if(bol=="")bol=Regex.Match(p.Text,@"\bBOL[A-Z0-9]*?(\d{7})\b",RegexOptions.IgnoreCase).Groups[1].Value;
   // The printed total is null when the phrase is absent. The pattern captures digits only, so
   // parsing cannot meet a sign or separator.
   var totalMatch=Regex.Match(p.Text,@"Total\s+Parts\s+Shipped\s*[-:]\s*(\d+)",RegexOptions.IgnoreCase);decimal? total=totalMatch.Success?decimal.Parse(totalMatch.Groups[1].Value,System.Globalization.CultureInfo.InvariantCulture):null;
   pages.Add(new(p.Page,bol,total,"review",p.Warning));
   if(p.Warning!="")warnings.Add($"Page {p.Page}: {p.Warning}");
   int row=0;
   foreach(string line in p.Text.Split('\n'))
   {
    // Matches whitespace-separated PDC, shipment, part and quantity of 5, 7–8, 8 and 1–3 digits,
    // so "12345 1234567 12345678 12" gives a row of quantity 12. Ids run pdf:page:0, pdf:page:1,
    // and so on, per page.
    var match=Regex.Match(line,@"\b(?<pdc>\d{5})\s+(?<shipment>\d{7,8})\s+(?<part>\d{8})\s+(?<qty>\d{1,3})\b");
    if(!match.Success)continue;
    rows.Add(new($"pdf:{p.Page}:{row++}",p.Page,bol,match.Groups["pdc"].Value,match.Groups["shipment"].Value,match.Groups["part"].Value,decimal.Parse(match.Groups["qty"].Value,System.Globalization.CultureInfo.InvariantCulture),"","","review","OCR suggestion: compare all digits and quantity with the original scan."));
   }
   if(row==0)
   {
    // Real TotalVis scans have a simple table layout after OCR: part numbers in
    // one column and received quantities in the next. Read from positioned
    // words rather than matching only generic five/seven/eight-digit tokens.
    foreach(var image in p.Words.GroupBy(w=>w.ImageIndex))
    {
     var words=image.ToList();
     // Eight-character words are treated as part-number candidates, and their sorted widths give a
     // typical column width for each image.
     var partColumn=words.Where(w=>w.Text.Length==8).Select(w=>w.Width).OrderBy(x=>x).ToList();
     if(partColumn.Count<2)continue;
     // Index Count/2 is the median, or the upper middle value. With widths [40, 42, 90] the median
     // is 42, and the 1.6 factor gives a 67.2 limit that drops the 90-wide word.
     int typicalWidth=partColumn[partColumn.Count/2];
     // Parts are read top to bottom and then left to right, which fixes the order of the generated
     // row ids.
     foreach(var part in words.Where(w=>w.Text.Length==8&&w.Width<=typicalWidth*1.6).OrderBy(w=>w.Y).ThenBy(w=>w.X))
     {
      // The count includes rows from earlier pages, so the limit applies to the whole scan.
      Accounting.Require(rows.Count<2000,"Scan contains more than 2000 receipt candidates.");
      // A quantity word has 1–3 characters and starts to the right of the part, within a twelfth
      // of the image width. Its vertical offset is at most the larger of the part height and a
      // hundredth of the image height, and it is no wider than a thirtieth of the image. The
      // vertically closest such word wins, and the leftmost breaks ties.
      var quantity=words.Where(w=>w.Text.Length is >=1 and <=3&&w.X>=part.X+part.Width&&w.X-part.X-part.Width<=part.ImageWidth/12&&Math.Abs(w.Y-part.Y)<=Math.Max(part.Height,part.ImageHeight/100)&&w.Width<=part.ImageWidth/30).OrderBy(w=>Math.Abs(w.Y-part.Y)).ThenBy(w=>w.X).FirstOrDefault();
      // NumberStyles.None accepts bare digits only, so "-3", "O5" and "0" all become null.
      decimal? parsedQuantity=quantity!=null&&decimal.TryParse(quantity.Text,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var q)&&q>0?q:null;
      // PDC and shipment are left blank for the reviewer to fill; Match reports such rows as
      // unreadable until then.
      rows.Add(new($"pdf:{p.Page}:{row++}",p.Page,bol,"","",part.Text,parsedQuantity,"","","review","OCR table suggestion: verify part, quantity, PDC and shipment against the original; add any missing rows."));
     }
    }
   }
   // Every page yields at least one candidate id. ValidateRows requires each OCR candidate to be
   // reviewed, so an empty page still needs an explicit decision.
   if(row==0)rows.Add(new($"pdf:{p.Page}:unreadable",p.Page,bol,"","","",null,"","","review","No reliable part rows were extracted. Add every part from this page, or exclude this candidate with a reason if the page has no parts."));
  }
  return(pages,rows,warnings);
 }
 /// <summary>
 /// Both values must be all digits and are compared after stripping leading zeros, so "00123"
 /// matches "123".
 /// </summary>
 private static bool SamePdc(string a,string b)=>a.All(char.IsDigit)&&b.All(char.IsDigit)&&a.TrimStart('0')==b.TrimStart('0');
 private static List<ReceiptRowMatch> Match(AppState state,List<ReceiptRow> rows)
 {
  var lines=ReceivingService.Lines(state);
  return rows.Select(row=>
  {
   if(row.Action=="skip")return new ReceiptRowMatch(row.Id,"skipped",row.Note,"","",-1);
   // OCR rows carry an empty Date, so they always land here as unreadable until the reviewer
   // enters a yyyy-MM-dd arrival date. Quantity may be negative but not zero.
   if(!Regex.IsMatch(row.Pdc??"","^\\d{1,8}$")||!Regex.IsMatch(row.ShipmentNumber??"","^[A-Za-z0-9-]{1,40}$")||!Regex.IsMatch(row.PartNumber??"","^[A-Za-z0-9-]{1,40}$")||row.Quantity is null||row.Quantity==0||row.Date==null||!DateOnly.TryParseExact(row.Date,"yyyy-MM-dd",out _))return new ReceiptRowMatch(row.Id,"unreadable","Correct PDC, shipment, part, signed quantity and arrival date.","","",-1);
   // The PDC filter applies only when a service PDC is configured.
   if(state.Settings.ServicePdc!=""&&!SamePdc(row.Pdc??"",state.Settings.ServicePdc??""))return new ReceiptRowMatch(row.Id,"unmatched","Receipt PDC differs from the configured service PDC.","","",-1);
   // Candidates are de-duplicated by (InvoiceKey, LineIndex), so repeated status entries for one
   // invoice line count once and do not look ambiguous.
   var candidates=lines.Where(status=>status.Review is {} review&&review.ShipmentNumber.Equals(row.ShipmentNumber,StringComparison.OrdinalIgnoreCase)&&review.PartNumber.Equals(row.PartNumber,StringComparison.OrdinalIgnoreCase)&&SamePdc(row.Pdc??"",review.FacilityCode)).GroupBy(status=>(status.InvoiceKey,status.LineIndex)).Select(group=>group.First()).ToList();
   if(candidates.Count==0)return new ReceiptRowMatch(row.Id,"unmatched","No verified invoice line matches shipment, shipped part and PDC. Review its original detailed invoice.","","",-1);
   if(candidates.Count>1)return new ReceiptRowMatch(row.Id,"ambiguous","Multiple distinct invoice lines match; resolve the invoice conflict before importing.","","",-1);
   var line=candidates[0];var lineReview=line.Review!;
   // Each row is tested alone against what has already been received. With billed 10 and received
   // 7, a row of 3 is proposed but a row of 4 is not. Confirm later re-checks rows that share a
   // line.
   if((Math.Sign(row.Quantity.Value)==Math.Sign(lineReview.BilledQuantity)&&Math.Abs(line.ReceivedQuantity+row.Quantity.Value)<=Math.Abs(lineReview.BilledQuantity)))return new ReceiptRowMatch(row.Id,"proposed","Unique verified invoice-line match; inspect both originals before confirming.",line.InvoiceNumber,line.BatchId,line.LineIndex);
   return new ReceiptRowMatch(row.Id,"unmatched","Receipt sign or quantity exceeds the remaining signed billed quantity.","","",-1);
  }).ToList();
 }
 /// <summary>
 /// Runs Confirm's validation inside a read-only Store.Read and returns fresh matches without
 /// changing state or carrying warnings.
 /// </summary>
 public ReceiptImportPreview Check(ReceiptImportRequest request,CancellationToken ct)=>Store.Read(state=>{
  ct.ThrowIfCancellationRequested();ValidateSource(request);
  Accounting.Require(request.Revision==Revision(state),"Inventory changed since preview. Upload the receipt again.");ValidateRows(request,state,ct);
  return new ReceiptImportPreview(request.SourceHash,request.SourceKind,request.SourceDocumentId,request.CsvText,request.Revision,request.Pages,request.Rows,Match(state,request.Rows),[]);});
 private void ValidateSource(ReceiptImportRequest request)
 {
  if(request==null)throw new ArgumentException("Invalid receipt source.");
  // SourceKind must be exactly "pdf" or "csv", and SourceHash must already be in Hash's uppercase
  // form.
  Accounting.Require(request.SourceKind is "pdf" or "csv"&&Regex.IsMatch(request.SourceHash??"", "^[0-9A-F]{64}$"),"Invalid receipt source.");
  // The PDF id must equal its hash, compared case-insensitively, and the stored file must rehash
  // to SourceHash. For CSV, the returned text must re-encode to the same hash, so any edit to
  // CsvText is rejected.
  if(request.SourceKind=="pdf")Accounting.Require(request.CsvText==""&&request.SourceDocumentId!=null&&request.SourceDocumentId.Equals(request.SourceHash, StringComparison.OrdinalIgnoreCase)&&File.Exists(Store.DocumentPath(request.SourceDocumentId))&&Hash(File.ReadAllBytes(Store.DocumentPath(request.SourceDocumentId)))==request.SourceHash,"Receipt PDF is missing or differs from its preview.");
  else Accounting.Require(request.SourceDocumentId==""&&request.CsvText!=null&&request.CsvText.Length<=1048576&&Hash(Encoding.UTF8.GetBytes(request.CsvText))==request.SourceHash,"Receipt CSV differs from its preview.");
 }
 private void ValidateRows(ReceiptImportRequest request,AppState state,CancellationToken ct)
 {
  // Row ids must be unique. There must be 1–2000 rows and at most 100 pages.
  Accounting.Require(request.Rows is{Count:>0 and<=2000}&&request.Rows.Select(r=>r.Id).Distinct().Count()==request.Rows.Count&&request.Pages is{Count:<=100},"Receipt rows or pages are missing or duplicated.");
  if(request.SourceKind=="csv")
  {
   var source=ParseCsv(request.CsvText);
   // Only ids are compared with the re-parsed CSV; row contents may be corrected, but no source
   // row may be dropped or added.
   Accounting.Require(request.Pages.Count==0&&request.Rows.Count==source.Count&&request.Rows.Select(r=>r.Id).Order().SequenceEqual(source.Select(r=>r.Id).Order()),"Every source CSV row must be reviewed exactly once.");
  }
  else
  {
   // OCR runs again on the stored PDF. Every OCR candidate id must appear exactly once, while
   // additional reviewer-added rows are allowed.
   var source=ParseScan(Ocr.Read(File.ReadAllBytes(Store.DocumentPath(request.SourceDocumentId)),ct));
   Accounting.Require(request.Pages.Select(page=>page.Page).Order().SequenceEqual(source.Pages.Select(page=>page.Page).Order())&&source.Rows.All(original=>request.Rows.Count(row=>row.Id==original.Id)==1),"Every source scan page and OCR candidate must be reviewed exactly once.");
   foreach(var original in source.Pages)
   {
    var reviewed=request.Pages.Single(page=>page.Page==original.Page);
    // An OCR value that was read may be changed only with a page note. A value OCR left blank may
    // be filled freely.
    Accounting.Require(original.Bol==""||reviewed.Bol==original.Bol||!string.IsNullOrWhiteSpace(reviewed.Note),$"Page {original.Page}: explain any correction to the OCR BOL or printed total.");
    Accounting.Require(original.ExpectedQuantity==null||reviewed.ExpectedQuantity==original.ExpectedQuantity||!string.IsNullOrWhiteSpace(reviewed.Note),$"Page {original.Page}: explain any correction to the OCR BOL or printed total.");
   }
  }
  foreach(var row in request.Rows)
  {
   // A null Note, Reference or Bol fails its length pattern. CSV rows must stay on page 0, and PDF
   // rows must point at a reviewed page.
   Accounting.Require(row.Id is{Length:>0 and<=100}&&row.Note is{Length:<=500}&&row.Reference is{Length:<=200}&&row.Bol is{Length:<=40}&&((request.SourceKind=="csv"?row.Page==0:request.Pages.Any(p=>p.Page==row.Page))&&row.Action is "apply"or"skip"or"review"),"Receipt row is invalid.");
   if(row.Action=="skip")Accounting.Require(!string.IsNullOrWhiteSpace(row.Note),"Explain why a source receipt row is excluded.");
   // An applied row needs a nonzero quantity within ±1,000,000, a digit-only PDC of 1–8 digits, a
   // non-null reference (which may be empty) and a yyyy-MM-dd date.
   if(row.Action=="apply")Accounting.Require(row.Quantity is>=-1000000 and<=1000000 and not 0&&Regex.IsMatch(row.Pdc??"","^\\d{1,8}$")&&row.Reference!=null&&row.Date!=null&&DateOnly.TryParseExact(row.Date,"yyyy-MM-dd",out _),"Each applied receipt needs a positive quantity, PDC, arrival date and source reference.");
  }
  if(request.SourceKind=="pdf")
  {
   Accounting.Require(request.Pages.Select(p=>p.Page).Distinct().Count()==request.Pages.Count&&request.Pages.All(p=>p.Page>0&&p.Disposition is "items"or"supporting"&&p.Bol is{Length:>0 and<=40}&&p.Note is{Length:<=500}&&(p.Disposition!="supporting"||!string.IsNullOrWhiteSpace(p.Note))),"Review every scan page: mark items or supporting, supply BOL, and explain supporting pages.");
   // An items page passes only if at least one row on it is applied or explicitly skipped.
   foreach(var page in request.Pages.Where(p=>p.Disposition=="items"))Accounting.Require(request.Rows.Any(r=>r.Page==page.Page&&r.Action is "apply"or"skip"),$"Page {page.Page} has no reviewed receipt rows.");
   // The items pages sharing a BOL must state exactly one distinct positive printed total. The
   // absolute applied quantities for that BOL must sum to it; for example, a total of 12
   // reconciles with rows of 5, 4 and 3.
   foreach(var group in request.Pages.Where(p=>p.Disposition=="items").GroupBy(p=>p.Bol))
   {var totals=group.Where(p=>p.ExpectedQuantity!=null).Select(p=>p.ExpectedQuantity!.Value).Distinct().ToList();Accounting.Require(totals.Count==1&&totals[0]>0&&request.Rows.Where(r=>r.Bol==group.Key&&r.Action=="apply").Sum(r=>Math.Abs(r.Quantity.GetValueOrDefault()))==totals[0],$"BOL {group.Key}: enter the printed total parts shipped and transcribe every received quantity before confirming.");}
   Accounting.Require(request.Rows.All(row=>row.Bol==request.Pages.Single(page=>page.Page==row.Page).Bol),"Receipt row BOL must match its source page.");
   Accounting.Require(request.Rows.All(row=>row.Action!="apply"||request.Pages.Single(page=>page.Page==row.Page).Disposition=="items"),"Only pages marked as containing received parts may apply receipt rows.");
  }
  // No row may remain in review; each is applied or skipped.
  Accounting.Require(request.Rows.All(row=>row.Action is "apply"or"skip"),"Correct or explicitly exclude every unreadable and unmatched receipt row.");
  Accounting.Require(request.Rows.Any(row=>row.Action=="apply"),"No receipt rows are selected for import.");
  // The same file hash may be confirmed only once.
  Accounting.Require(!state.ReceiptImports.Any(import=>import.SourceHash==request.SourceHash),"This receipt file was already confirmed; it cannot be applied twice.");
  var bols=request.Rows.Where(row=>row.Action=="apply"&&row.Bol!="").Select(row=>row.Bol).Distinct();
  // Compares with BOLs from earlier imports' applied rows, so one delivery cannot be applied
  // through a different file.
  Accounting.Require(!state.ReceiptImports.SelectMany(import=>import.Rows.Where(row=>row.Action=="apply")).Any(row=>bols.Contains(row.Bol)&&row.Bol!=""),"A BOL was already confirmed; do not apply the same delivery twice.");
 }
 public ReceiptImport Confirm(ReceiptImportRequest request,CancellationToken ct)=>Store.Update(state=>
 {
  ct.ThrowIfCancellationRequested();
  ValidateSource(request);
  Accounting.Require(request.Revision==Revision(state),"Inventory changed since preview. Upload the receipt again.");
  ValidateRows(request,state,ct);
  var matches=Match(state,request.Rows);
  // Every row must have a proposed or skipped match, so unreadable, unmatched and ambiguous rows
  // all block the import here.
  Accounting.Require(matches.All(match=>match.Status is "proposed"or"skipped"),"Every applied receipt row must have a unique verified invoice-line match. Check the preview and correct unresolved rows.");
  var lines=ReceivingService.Lines(state);
  // Proposed matches are grouped by invoice line, because each was checked alone in Match.
  foreach(var group in matches.Where(match=>match.Status=="proposed").GroupBy(m=>(lines.Single(line=>line.BatchId==m.BatchId&&line.InvoiceNumber==m.InvoiceNumber&&line.LineIndex==m.LineIndex).InvoiceKey,m.LineIndex)))
  {
   var line=lines.First(candidate=>candidate.InvoiceKey==group.Key.InvoiceKey&&candidate.LineIndex==group.Key.LineIndex);
   decimal added=group.Sum(match=>request.Rows.Single(row=>row.Id==match.Id).Quantity!.Value);
   // With billed 10 and received 6, rows of 3 and 3 each pass Match, but their total of 12 exceeds
   // 10 and is rejected here. The new total must also be zero or keep the billed sign.
   Accounting.Require(line.Review!=null&&Math.Abs(line.ReceivedQuantity+added)<=Math.Abs(line.Review.BilledQuantity)&&(line.ReceivedQuantity+added==0||Math.Sign(line.ReceivedQuantity+added)==Math.Sign(line.Review.BilledQuantity)),"Several receipt rows together exceed one billed invoice line.");
  }
  // The stored import keeps the full CsvText, which ValidateState needs to rehash and re-parse.
  var confirmed=new ReceiptImport(Guid.NewGuid().ToString("N"),request.SourceHash,request.SourceKind,request.SourceDocumentId,request.CsvText,request.Pages,request.Rows,DateTimeOffset.UtcNow);
  // The scan is registered as a document once. PdfPig supplies the page count, and the record
  // stores the hash in lowercase.
  if(request.SourceKind=="pdf"&&!state.Documents.Any(d=>d.Id==request.SourceDocumentId))
  {
   using var source=PdfDocument.Open(Store.DocumentPath(request.SourceDocumentId));
   state.Documents.Add(new(request.SourceDocumentId,"Receiving scan.pdf",request.SourceHash.ToLowerInvariant(),source.NumberOfPages,"receipt"));
  }
  foreach(var match in matches.Where(m=>m.Status=="proposed"))
  {
   var row=request.Rows.Single(r=>r.Id==match.Id);
   var line=lines.Single(l=>l.BatchId==match.BatchId&&l.InvoiceNumber==match.InvoiceNumber&&l.LineIndex==match.LineIndex);
   // Reference falls back to "BOL x page n" and then to "CSV row csv:n". The import and row ids
   // link the entry back to its row for ValidateState.
   state.ReceivingEntries.Add(new(Guid.NewGuid().ToString("N"),line.InvoiceKey,line.LineIndex,row.Quantity!.Value,row.Date!,row.Reference is{Length:>0}?row.Reference:row.Bol is{Length:>0}?$"BOL {row.Bol} page {row.Page}":"CSV row "+row.Id,"receipt",DateTimeOffset.UtcNow){ReceiptImportId=confirmed.Id,ReceiptRowId=row.Id});
  }
  // Only the returned copy drops CsvText; the saved import keeps it.
  state.ReceiptImports.Add(confirmed);return confirmed with{CsvText=""};});
 public Results<FileContentHttpResult,ContentHttpResult,ProblemHttpResult> Source(string id)=>Store.Read<Results<FileContentHttpResult,ContentHttpResult,ProblemHttpResult>>(state=>
 {
  // An unknown id gives a 404 problem result rather than throwing.
  if(state.ReceiptImports.FirstOrDefault(import=>import.Id==id) is not {} import)return TypedResults.Problem("Receipt not found.",statusCode:StatusCodes.Status404NotFound);
  if(import.SourceKind=="csv")return TypedResults.Text(import.CsvText,"text/csv");
  // The stored PDF is rehashed before it is returned, so a changed file fails instead of being
  // served.
  byte[] bytes=File.ReadAllBytes(Store.DocumentPath(import.SourceDocumentId));Accounting.Require(Hash(bytes)==import.SourceHash,"Saved receipt PDF failed its integrity check.");
  return TypedResults.File(bytes,"application/pdf","original-receipt.pdf");
 });
 public static void ValidateState(AppState state)
 {
  // These sets enforce uniqueness across all imports: ids, source hashes and applied BOLs.
  var ids=new HashSet<string>();var hashes=new HashSet<string>();var bols=new HashSet<string>();
  // No two entries may point at the same import and row pair, which also keeps the SingleOrDefault
  // lookup below from finding duplicates.
  Accounting.Require(state.ReceivingEntries.Where(entry=>entry.ReceiptImportId!="").Select(entry=>(entry.ReceiptImportId,entry.ReceiptRowId)).Distinct().Count()==state.ReceivingEntries.Where(entry=>entry.ReceiptImportId!="").Count(),"Backup contains duplicate receipt row entries.");
  foreach(var import in state.ReceiptImports)
  {
   Accounting.Require(Guid.TryParseExact(import.Id,"N",out _)&&ids.Add(import.Id)&&import.ImportedAt!=default(DateTimeOffset)&&Regex.IsMatch(import.SourceHash??"","^[0-9A-F]{64}$")&&hashes.Add(import.SourceHash??"")&&import.SourceKind is "pdf"or"csv"&&import.Rows is{Count:>0 and<=2000}&&import.Pages is{Count:<=100},"Backup contains an invalid or repeated receipt import.");
   if(import.SourceKind=="pdf")
   {
    var document=state.Documents.SingleOrDefault(d=>d.Id==import.SourceDocumentId);
    // Page numbers must run exactly from 1 to the document's page count, and the document must be
    // of kind receipt or source.
    Accounting.Require(document is{Kind:"receipt"or"source"}&&import.SourceDocumentId.Equals(import.SourceHash, StringComparison.OrdinalIgnoreCase)&&import.CsvText==""&&import.Pages.Count==document.PageCount&&import.Pages.Select(page=>page.Page).Order().SequenceEqual(Enumerable.Range(1,document.PageCount)),"Backup receipt PDF or source pages are invalid.");
    Accounting.Require(import.Pages.All(page=>page.Disposition is "items"or"supporting"&&page.Bol is{Length:>0 and<=40}&&page.Note is{Length:<=500}&&(page.Disposition!="supporting"||!string.IsNullOrWhiteSpace(page.Note)))&&import.Pages.Where(page=>page.Disposition=="items").All(page=>import.Rows.Any(row=>row.Page==page.Page&&row.Action is "apply"or"skip"))&&import.Rows.All(row=>row.Action!="apply"||import.Pages.Any(page=>page.Page==row.Page&&page.Disposition is "items")),"Backup receipt pages or applied rows are invalid.");
    foreach(var group in import.Pages.Where(page=>page.Disposition=="items").GroupBy(page=>page.Bol))
    {var totals=group.Where(page=>page.ExpectedQuantity!=null).Select(page=>page.ExpectedQuantity!.Value).Distinct().ToList();Accounting.Require(totals.Count==1&&totals[0]>0&&import.Rows.Where(row=>row.Bol==group.Key&&row.Action=="apply").Sum(row=>Math.Abs(row.Quantity.GetValueOrDefault()))==totals[0],"Backup receipt BOL total does not reconcile.");}
   }
   else Accounting.Require(import.SourceDocumentId==""&&import.Pages.Count==0&&import.CsvText!=null&&import.CsvText.Length<=1048576&&Hash(Encoding.UTF8.GetBytes(import.CsvText))==import.SourceHash&&import.Rows.Select(row=>row.Id).Order().SequenceEqual(ParseCsv(import.CsvText).Select(row=>row.Id).Order()),"Backup receipt CSV is missing or changed.");
   // These are the same row rules as ValidateRows, except that no row may remain in review and
   // each PDF row's BOL must match its page's BOL.
   Accounting.Require(import.Rows.Select(row=>row.Id).Distinct().Count()==import.Rows.Count&&import.Rows.All(row=>row.Action is "apply"or"skip"&&row.Id is{Length:>0 and<=100}&&row.Note is{Length:<=500}&&row.Reference is{Length:<=200}&&(row.Action!="apply"||(row.Quantity is>=-1000000 and<=1000000 and not 0&&DateOnly.TryParseExact(row.Date,"yyyy-MM-dd",out _)&&Regex.IsMatch(row.Pdc??"","^\\d{1,8}$")))&&(row.Action!="skip"||!string.IsNullOrWhiteSpace(row.Note))&&(import.SourceKind!="pdf"||import.Pages.Any(page=>page.Page==row.Page&&page.Bol==row.Bol))),"Backup contains invalid or unreviewed receipt rows.");
   foreach(string bol in import.Rows.Where(row=>row.Action=="apply"&&row.Bol!="").Select(row=>row.Bol).Distinct())Accounting.Require(bols.Add(bol),"Backup applies the same BOL more than once.");
   foreach(var row in import.Rows.Where(row=>row.Action=="apply"))
   {
    // Each applied row needs exactly one receipt entry with the same quantity and date. It also
    // needs a receiving review whose shipment, part and PDC agree with the row.
    var entry=state.ReceivingEntries.SingleOrDefault(e=>e.ReceiptImportId==import.Id&&e.ReceiptRowId==row.Id);
    Accounting.Require(entry!=null&&entry.Quantity==row.Quantity&&entry.Date==row.Date&&entry.Kind=="receipt"&&state.ReceivingReviews.Any(review=>review.InvoiceKey==entry.InvoiceKey&&review.LineIndex==entry.LineIndex&&review.ShipmentNumber==row.ShipmentNumber&&review.PartNumber==row.PartNumber&&SamePdc(review.FacilityCode,row.Pdc)),"Backup receipt row does not match its saved receiving entry and verified invoice evidence.");
   }
  }
  // An entry without links must have both ids empty. A linked entry must point at an applied row
  // of an existing import.
  Accounting.Require(state.ReceivingEntries.All(entry=>(entry.ReceiptImportId==""&&entry.ReceiptRowId=="")||ids.Contains(entry.ReceiptImportId)&&state.ReceiptImports.Single(import=>import.Id==entry.ReceiptImportId).Rows.Any(row=>row.Id==entry.ReceiptRowId&&row.Action=="apply")),"Backup contains an orphaned receipt entry.");
 }
}
