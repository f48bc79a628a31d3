/*
 * Renders one scan result as a single HTML page with its stylesheet and filtering script embedded,
 * so the file opens with no network access. WriteAsync asks Build for the whole document as one
 * string, encodes it as UTF-8 and writes it to the caller's stream in a single call. Build walks
 * the result in a fixed order: header chips, severity cards, coverage metrics, an optional policy
 * panel, the findings table, then optional components and diagnostics. Result text passes through
 * E before it enters the markup. The embedded script depends on the ids q, sev, count and
 * findings, and on the data-severity and data-text attributes that Build writes on each row.
 */
using System.Globalization;
using System.Net;
using System.Text;
using TelvoRix.Core.Model;

namespace TelvoRix.Reporting;

/// <summary>
/// Writes a single, self-contained HTML report (inline CSS and JavaScript), suitable for storing as a
/// CI artifact and for offline review.
/// </summary>
public sealed class HtmlReportWriter : IReportWriter
{
    /// <summary>Theme tokens and styles of the report.</summary>
    private const string Css = ":root{--bg:#07090D;--surface:#11141B;--surface2:#161A23;--border:#2A3040;"
        + "--fg:#E6E9F0;--fg2:#A3ABBD;--muted:#6B7388;--accent:#5B8CFF;--accent2:#4CC9A6;"
        + "--critical:#FF5C7A;--high:#FF8A4C;--medium:#FFC857;--low:#5B8CFF;--info:#8A93A6}\n"
        + "*{box-sizing:border-box}\n"
        + "body{margin:0;background:var(--bg);color:var(--fg);font:14px/1.55 \"Segoe UI\",Inter,system-ui,-apple-system,sans-serif}\n"
        + "h1,h2{font-weight:600;letter-spacing:-.01em;margin:0}\nh1{font-size:20px}h2{font-size:16px}\n"
        + "code,pre{font-family:\"Cascadia Mono\",Consolas,\"SF Mono\",monospace}\n"
        + ".top{display:flex;flex-wrap:wrap;gap:24px;justify-content:space-between;align-items:center;"
        + "padding:24px 32px;border-bottom:1px solid var(--border);background:linear-gradient(180deg,#11141B,#0B0E14)}\n"
        + ".brand{display:flex;gap:16px;align-items:center}\n"
        + ".mark{display:grid;place-items:center;width:44px;height:44px;border-radius:12px;"
        + "background:linear-gradient(135deg,var(--accent),var(--accent2));color:#0B0D12;font-weight:800;font-size:22px}\n"
        + ".chips{display:flex;flex-wrap:wrap;gap:8px}\n"
        + ".chip{border:1px solid var(--border);background:var(--surface2);border-radius:999px;padding:4px 12px;font-size:12px}\n"
        + "main{padding:24px 32px 48px;max-width:1400px;margin:0 auto}\n"
        + ".cards{display:grid;grid-template-columns:repeat(auto-fit,minmax(140px,1fr));gap:12px;margin-bottom:20px}\n"
        + ".card{background:var(--surface);border:1px solid var(--border);border-radius:12px;padding:16px;"
        + "display:flex;flex-direction:column;gap:4px;border-top:3px solid var(--border)}\n"
        + ".card .count{font-size:28px;font-weight:700;line-height:1}\n"
        + ".card .label{color:var(--fg2);font-size:12px;text-transform:uppercase;letter-spacing:.08em}\n"
        + ".sev-critical{border-top-color:var(--critical)}.sev-high{border-top-color:var(--high)}"
        + ".sev-medium{border-top-color:var(--medium)}.sev-low{border-top-color:var(--low)}.sev-info{border-top-color:var(--info)}\n"
        + ".panel{background:var(--surface);border:1px solid var(--border);border-radius:14px;padding:20px;margin-bottom:20px}\n"
        + ".panel.policy.ok{border-color:rgba(76,201,166,.45)}.panel.policy.fail{border-color:rgba(255,92,122,.5)}\n"
        + ".panel-head{display:flex;flex-wrap:wrap;gap:16px;justify-content:space-between;align-items:center;margin-bottom:12px}\n"
        + ".grid{display:grid;grid-template-columns:repeat(auto-fit,minmax(150px,1fr));gap:16px;margin-top:12px}\n"
        + ".metric{display:flex;flex-direction:column;gap:2px}\n.metric .value{font-size:18px;font-weight:600}\n"
        + ".filters{display:flex;gap:8px;flex-wrap:wrap}\n"
        + "input[type=search],select{background:var(--surface2);border:1px solid var(--border);color:var(--fg);"
        + "border-radius:8px;padding:8px 12px;font:inherit;min-width:220px}\n"
        + "input[type=search]:focus,select:focus{outline:2px solid var(--accent);outline-offset:1px}\n"
        + "table{width:100%;border-collapse:collapse;margin-top:8px}\n"
        + "th{text-align:left;font-size:11px;text-transform:uppercase;letter-spacing:.08em;color:var(--muted);"
        + "border-bottom:1px solid var(--border);padding:8px}\n"
        + "td{border-bottom:1px solid rgba(42,48,64,.6);padding:12px 8px;vertical-align:top}\ntr:hover td{background:rgba(91,140,255,.05)}\n"
        + ".badge{display:inline-block;border-radius:6px;padding:2px 8px;font-size:11px;font-weight:600;"
        + "text-transform:uppercase;letter-spacing:.05em;color:#0B0D12}\n"
        + ".badge.sev-critical{background:var(--critical)}.badge.sev-high{background:var(--high)}"
        + ".badge.sev-medium{background:var(--medium)}.badge.sev-low{background:var(--low)}.badge.sev-info{background:var(--info)}\n"
        + ".muted{color:var(--muted)}.small{font-size:12px}\n.path{font-family:\"Cascadia Mono\",Consolas,monospace;font-size:12px;word-break:break-all}\n"
        + "pre{background:#0B0E14;border:1px solid var(--border);border-radius:8px;padding:10px;overflow:auto;font-size:12px;margin:8px 0}\n"
        + ".fix{color:var(--accent2);font-size:13px}\n.empty{padding:32px;text-align:center;color:var(--fg2)}\n"
        + ".diagnostics{list-style:none;padding:0;margin:12px 0 0}\n"
        + ".diagnostics li{padding:6px 0;border-bottom:1px solid rgba(42,48,64,.5);font-size:13px}\n"
        + "footer{padding:24px 32px;text-align:center;font-size:12px;border-top:1px solid var(--border)}\n"
        + "@media print{body{background:#fff;color:#111}.top,footer{background:#fff}.panel,.card{border-color:#ddd}}";

    /// <summary>Filters the findings table by severity and by free text; degrades to a plain table without JS.</summary>
    private const string Script = "(function(){\n"
        + "  var q=document.getElementById('q'),sev=document.getElementById('sev'),"
        + "rows=[].slice.call(document.querySelectorAll('#findings tbody tr')),count=document.getElementById('count');\n"
        + "  function apply(){\n"
        + "    var term=(q&&q.value||'').toLowerCase(),level=sev&&sev.value||'',shown=0;\n"
        + "    rows.forEach(function(row){\n"
        + "      var ok=(!level||row.getAttribute('data-severity')===level)"
        + "&&(!term||(row.getAttribute('data-text')||'').indexOf(term)>=0);\n"
        + "      row.style.display=ok?'':'none';if(ok)shown++;\n"
        + "    });\n"
        + "    if(count)count.textContent=shown+' of '+rows.length+' finding(s) shown';\n"
        + "  }\n"
        + "  if(q)q.addEventListener('input',apply);if(sev)sev.addEventListener('change',apply);\n"
        + "  document.addEventListener('keydown',function(e){"
        + "if(e.key==='/'&&document.activeElement!==q){e.preventDefault();if(q)q.focus();}});\n"
        + "  apply();\n"
        + "})();";

    /// <inheritdoc />
    public string Format => "html";

    /// <inheritdoc />
    public string Extension => ".html";

    /// <inheritdoc />
    public bool IsMachineReadable => false;

    /// <inheritdoc />
    public string FileName(string baseName) => baseName + Extension;

    /// <inheritdoc />
    public Task WriteAsync(
        ScanResult result,
        ReportOptions options,
        Stream stream,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked once, before any work; after Build starts, the document is
        // produced and written in full.
        cancellationToken.ThrowIfCancellationRequested();
        // The whole report is held in memory before anything reaches the stream, so an exception
        // inside Build leaves the stream untouched.
        string html = Build(result, options);
        // UTF8Encoding(false) leaves out the byte order mark, so the file starts directly with the
        // doctype, matching the utf-8 charset declared in the head.
        byte[] bytes = new UTF8Encoding(false).GetBytes(html);
        // The write is synchronous and the returned task is already complete; this method neither
        // flushes nor disposes the stream, which stays with the caller.
        stream.Write(bytes, 0, bytes.Length);
        return Task.CompletedTask;
    }

    /// <summary>Builds the HTML document for one scan result.</summary>
    private static string Build(ScanResult result, ReportOptions options)
    {
        // Findings are put in the shared report order once and materialized, because the list is
        // counted for the chips, counted again for each severity card and then iterated for the
        // table.
        List<Finding> findings = ReportFormat.Ordered(result.Findings).ToList();
        // The 64 KiB starting capacity only limits early regrowth; bigger reports still grow the
        // builder as needed.
        StringBuilder body = new(capacity: 64 * 1024);

        body.Append("<!DOCTYPE html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n");
        body.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
        // The title is encoded here and again for the h1 below; a null options.Title becomes an
        // empty string through E.
        body.Append("<title>").Append(E(options.Title)).Append("</title>\n");
        // The stylesheet constant is copied in verbatim; only values taken from the result or
        // options go through E.
        body.Append("<style>\n").Append(Css).Append("</style>\n</head>\n<body>\n");

        body.Append("<header class=\"top\"><div class=\"brand\"><span class=\"mark\">6</span>");
        body.Append("<div><h1>").Append(E(options.Title)).Append("</h1>");
        body.Append("<p class=\"muted\">6Source ").Append(E(result.ToolVersion))
            .Append(" &middot; offline DevSecOps scanner</p></div></div>");
        body.Append("<div class=\"chips\">");
        // Name and version are joined with a space before Chip encodes the combined text.
        body.Append(Chip("Rule pack", result.RulePack.Name + " " + result.RulePack.Version));
        body.Append(Chip("Rules", result.RulePack.RuleCount.ToString(CultureInfo.InvariantCulture)));
        // The chip reflects only the Signed flag; an unsigned pack is labeled as the embedded one.
        body.Append(Chip("Signed", result.RulePack.Signed ? "yes" : "no (embedded)"));
        body.Append(Chip("Files", result.Statistics.FilesScanned.ToString(CultureInfo.InvariantCulture)));
        // This total counts the ordered list, while each card below counts a single severity.
        body.Append(Chip("Findings", findings.Count.ToString(CultureInfo.InvariantCulture)));
        body.Append("</div></header>\n");

        body.Append("<main>\n");
        body.Append("<section class=\"cards\" aria-label=\"Findings by severity\">");
        // Severities are listed explicitly so the cards run from most to least severe whatever the
        // enum order. Each card's class and label come from the same wire string: if ToWire
        // returns high, the card gets class sev-high, which the stylesheet colors, and label High.
        foreach (Severity severity in new[]
        {
            Severity.Critical, Severity.High, Severity.Medium, Severity.Low, Severity.Info,
        })
        {
            // Each card scans the whole list again, so the five cards cost five passes over the
            // findings.
            int count = findings.Count(finding => finding.Severity == severity);
            body.Append("<article class=\"card sev-").Append(severity.ToWire()).Append("\">");
            body.Append("<span class=\"count\">").Append(count.ToString(CultureInfo.InvariantCulture)).Append("</span>");
            body.Append("<span class=\"label\">").Append(Capitalize(severity.ToWire())).Append("</span>");
            body.Append("</article>");
        }
        body.Append("</section>\n");

        body.Append("<section class=\"panel\"><h2>Scan coverage</h2><div class=\"grid\">");
        body.Append(Metric("Files in scope", result.Statistics.FilesDiscovered.ToString(CultureInfo.InvariantCulture)));
        body.Append(Metric("Files skipped", result.Statistics.FilesSkipped.ToString(CultureInfo.InvariantCulture)));
        // A plus sign is appended when the excluded count is flagged approximate, so 120 is shown
        // as 120+.
        body.Append(Metric(
            "Files excluded",
            result.Statistics.FilesExcluded.ToString(CultureInfo.InvariantCulture)
            + (result.Statistics.FilesExcludedIsApproximate ? "+" : string.Empty)));
        body.Append(Metric("Folders excluded", result.Statistics.DirectoriesExcluded.ToString(CultureInfo.InvariantCulture)));
        // FormatBytes scales the raw byte count to a readable unit before Metric encodes it.
        body.Append(Metric("Bytes scanned", FormatBytes(result.Statistics.BytesScanned)));
        body.Append(Metric("Rules evaluated", result.Statistics.RulesEvaluated.ToString(CultureInfo.InvariantCulture)));
        body.Append(Metric("Cache hits", result.Statistics.CacheHits.ToString(CultureInfo.InvariantCulture)));
        body.Append(Metric("Components", result.Components.Count.ToString(CultureInfo.InvariantCulture)));
        body.Append("</div></section>\n");

        // The policy panel appears only when a policy path was recorded; without one, the Passed
        // flag is not shown anywhere.
        if (result.Policy.PolicyPath is not null)
        {
            // The ok or fail class selects the border color from the .panel.policy rules in the
            // stylesheet.
            body.Append("<section class=\"panel policy ").Append(result.Policy.Passed ? "ok" : "fail").Append("\">");
            body.Append("<h2>Policy: ").Append(result.Policy.Passed ? "passed" : "failed").Append("</h2>");
            body.Append("<p class=\"muted\">").Append(E(result.Policy.PolicyPath)).Append("</p>");
            // The failure list is written only when there are failures, so a passing policy shows
            // just its heading and path.
            if (result.Policy.Failures.Count > 0)
            {
                body.Append("<ul>");
                foreach (PolicyFailure failure in result.Policy.Failures)
                {
                    body.Append("<li><code>").Append(E(failure.Rule)).Append("</code> ")
                        .Append(E(failure.Message)).Append("</li>");
                }
                body.Append("</ul>");
            }
            body.Append("</section>\n");
        }

        body.Append("<section class=\"panel\"><div class=\"panel-head\"><h2>Findings</h2>");
        // Script looks up the ids q and sev; the slash shortcut named in the placeholder is
        // handled by the script's keydown listener, which focuses this box.
        body.Append("<div class=\"filters\"><input id=\"q\" type=\"search\" placeholder=\"Filter by rule, file or text (/)\" aria-label=\"Filter findings\">");
        // The empty option value means no severity filter, because the script treats an empty
        // level as matching every row.
        body.Append("<select id=\"sev\" aria-label=\"Filter by severity\"><option value=\"\">All severities</option>");
        foreach (Severity severity in new[]
        {
            Severity.Critical, Severity.High, Severity.Medium, Severity.Low, Severity.Info,
        })
        {
            // Option values must equal the data-severity values written on the rows, since the
            // script compares them with strict equality; both come from ToWire.
            body.Append("<option value=\"").Append(severity.ToWire()).Append("\">")
                .Append(Capitalize(severity.ToWire())).Append("</option>");
        }
        body.Append("</select></div></div>");
        // This paragraph starts empty and the script's first apply call fills it, so it stays
        // blank when JavaScript is off.
        body.Append("<p class=\"muted\" id=\"count\"></p>");

        // With no findings no table is written; the script then matches zero rows and reports 0 of
        // 0 finding(s) shown.
        if (findings.Count == 0)
        {
            body.Append("<p class=\"empty\">No findings. The scanned code is clean for this rule pack.</p>");
        }
        else
        {
            body.Append("<table id=\"findings\"><thead><tr>"
                + "<th>Severity</th><th>Rule</th><th>Location</th><th>Finding</th>"
                + "</tr></thead><tbody>");
            foreach (Finding finding in findings)
            {
                // data-text joins rule id, title, file, message and category with spaces and
                // lowercases them with invariant rules, because the script lowercases the typed
                // term and does a plain substring search. Typing Config therefore matches a path
                // containing config. Severity and confidence are left out of this text; severity
                // is filtered through the select instead.
                string searchable = string.Join(
                    ' ',
                    finding.RuleId,
                    finding.Title,
                    finding.Location.File,
                    finding.Message,
                    finding.Category.ToWire()).ToLowerInvariant();
                // The searchable text is HTML-encoded for the attribute; the browser decodes it
                // before getAttribute returns it, so the script compares against the original
                // characters.
                body.Append("<tr data-severity=\"").Append(finding.Severity.ToWire())
                    .Append("\" data-text=\"").Append(E(searchable)).Append("\">");

                // The badge uses the same sev- class prefix as the cards; its .badge rules fill
                // the background color instead of the top border.
                body.Append("<td><span class=\"badge sev-").Append(finding.Severity.ToWire()).Append("\">")
                    .Append(Capitalize(finding.Severity.ToWire())).Append("</span></td>");
                body.Append("<td><code>").Append(E(finding.RuleId)).Append("</code>")
                    .Append("<div class=\"muted small\">").Append(E(finding.Category.ToWire()))
                    .Append(" &middot; ").Append(E(finding.Confidence.ToWire())).Append(" confidence</div></td>");
                // Only the start line is rendered; the path class lets long paths break anywhere
                // so the column does not overflow.
                body.Append("<td><span class=\"path\">").Append(E(finding.Location.File)).Append("</span>")
                    .Append("<div class=\"muted small\">line ")
                    .Append(finding.Location.StartLine.ToString(CultureInfo.InvariantCulture)).Append("</div></td>");

                body.Append("<td><strong>").Append(E(finding.Title)).Append("</strong>");
                // Message, remediation and CWE blocks are each omitted when blank, so rows carry
                // no empty paragraphs.
                if (!string.IsNullOrWhiteSpace(finding.Message))
                {
                    body.Append("<p>").Append(E(finding.Message)).Append("</p>");
                }
                // A snippet appears only when IncludeSnippets is set and the snippet text is not
                // blank; inside pre the encoded text keeps its line breaks.
                if (options.IncludeSnippets && !string.IsNullOrWhiteSpace(finding.Snippet))
                {
                    body.Append("<pre>").Append(E(finding.Snippet)).Append("</pre>");
                }
                if (!string.IsNullOrWhiteSpace(finding.Remediation))
                {
                    body.Append("<p class=\"fix\"><strong>Fix:</strong> ").Append(E(finding.Remediation)).Append("</p>");
                }
                if (finding.Cwe.Count > 0)
                {
                    // CWE entries are joined with a comma and a space before encoding, so two
                    // entries become one line such as A, B.
                    body.Append("<p class=\"muted small\">").Append(E(string.Join(", ", finding.Cwe))).Append("</p>");
                }
                body.Append("</td></tr>");
            }
            body.Append("</tbody></table>");
        }
        body.Append("</section>\n");

        // When components were analyzed, list them so the report carries the software inventory.
        if (result.Components.Count > 0)
        {
            body.Append("<section class=\"panel\"><h2>Components</h2>"
                + "<table><thead><tr><th>Package</th><th>Version</th><th>Ecosystem</th><th>License</th></tr></thead><tbody>");
            // Components are sorted by ecosystem with ordinal comparison and then by name ignoring
            // case, so the order does not depend on the current culture.
            foreach (DependencyComponent component in result.Components
                .OrderBy(component => component.Ecosystem, StringComparer.Ordinal)
                .ThenBy(component => component.Name, StringComparer.OrdinalIgnoreCase))
            {
                body.Append("<tr><td>").Append(E(component.Name)).Append("</td><td>").Append(E(component.Version))
                    .Append("</td><td>").Append(E(component.Ecosystem)).Append("</td><td>")
                    .Append(E(component.License ?? "unknown")).Append("</td></tr>");
            }
            body.Append("</tbody></table></section>\n");
        }

        // Diagnostics get a panel only when at least one was recorded.
        if (result.Diagnostics.Count > 0)
        {
            body.Append("<section class=\"panel\"><h2>Diagnostics</h2><ul class=\"diagnostics\">");
            foreach (ScanDiagnostic diagnostic in result.Diagnostics)
            {
                body.Append("<li><code>").Append(E(diagnostic.Code)).Append("</code> ")
                    .Append(E(diagnostic.Message));
                // The file is appended in parentheses only when present; diagnostics without a
                // file show just code and message.
                if (diagnostic.File is not null)
                {
                    body.Append(" <span class=\"muted\">(").Append(E(diagnostic.File)).Append(')').Append("</span>");
                }
                body.Append("</li>");
            }
            body.Append("</ul></section>\n");
        }

        // The footer states that the page makes no external requests, which holds for this output
        // because the stylesheet and script are both inline.
        body.Append("</main>\n<footer class=\"muted\">Generated by 6Source &middot; reports.example"
            + " &middot; offline report, no external requests.</footer>\n");
        // The script is placed last in body so the elements it looks up by id already exist when
        // it runs; it calls apply once immediately to fill the count.
        body.Append("<script>\n").Append(Script).Append("</script>\n</body>\n</html>\n");
        return body.ToString();
    }

    /// <summary>Escapes text for inclusion in HTML element content and quoted attribute values.</summary>
    private static string E(string? value) => WebUtility.HtmlEncode(value ?? string.Empty);

    /// <summary>Renders a summary chip.</summary>
    private static string Chip(string label, string value)
        => "<span class=\"chip\"><span class=\"muted\">" + E(label) + "</span> " + E(value) + "</span>";

    /// <summary>Renders a coverage metric cell.</summary>
    private static string Metric(string label, string value)
        => "<div class=\"metric\"><span class=\"muted small\">" + E(label)
            + "</span><span class=\"value\">" + E(value) + "</span></div>";

    /// <summary>Capitalizes the first letter of a wire value.</summary>
    private static string Capitalize(string value) => string.IsNullOrEmpty(value)
        ? value : char.ToUpperInvariant(value[0]) + value[1..];

    /// <summary>Formats a byte count for the coverage summary.</summary>
    private static string FormatBytes(long bytes)
    {
        // Units stop at GB, so larger totals stay in GB; 2 TiB prints as 2048 GB.
        string[] suffixes = ["B", "KB", "MB", "GB"];
        double size = bytes;
        int tier = 0;
        // The loop divides by 1024 until the value drops below 1024 or the last unit is reached:
        // 1536 bytes gives 1.5 KB, and 1048576 bytes gives 1 MB.
        while (size >= 1024 && tier < suffixes.Length - 1)
        {
            size /= 1024;
            tier++;
        }
        // The format 0.## keeps at most two decimals and drops trailing zeros, and the invariant
        // culture always uses a dot as the separator; a negative count never enters the loop and
        // prints in B.
        return size.ToString("0.##", CultureInfo.InvariantCulture) + " " + suffixes[tier];
    }
}
