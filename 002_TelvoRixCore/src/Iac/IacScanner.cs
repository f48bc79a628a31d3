/*
 * Scans infrastructure-as-code and deployment files for risky settings and literal secrets, and
 * turns what it finds into Finding records. ScanAsync keeps the context files that pass
 * IsCandidate and reads them in parallel, with at most Request.Jobs workers. ScanFile sends each
 * text to exactly one format scanner, chosen by file name, path and language; the format scanners
 * are for Dockerfile, Compose, GitHub Actions, CI pipeline, Terraform, app config, and Kubernetes
 * as the fallback. The scanners match regexes over the raw text or look values up through YamlMap,
 * and most of them build findings through Create. Workers share two concurrent bags and one
 * completed counter, and that counter drives progress reports.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using TelvoRix.Core.Abstractions;
using TelvoRix.Core.Engine;
using TelvoRix.Core.Model;
using TelvoRix.Core.Secrets;

namespace TelvoRix.Core.Iac;

/// <summary>
/// Infrastructure-as-code and deployment-configuration security scanner.
/// </summary>
public sealed class IacScanner : IScanner
{
    private readonly ILogger _logger;

    public IacScanner(ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<IacScanner>();
    }

    /// <summary>
    /// The same "iac" literal is passed as the stage name in every progress report that ScanAsync
    /// sends.
    /// </summary>
    public string Id => "iac";

    public string DisplayName => "Infrastructure as code";

    /// <summary>
    /// The scanner takes part only when the request's ScanIac flag is set.
    /// </summary>
    public bool IsEnabled(ScanRequest request) => request.ScanIac;

    public async Task<ScannerResult> ScanAsync(ScanContext context, CancellationToken cancellationToken)
    {
        // Concurrent bags are used because the lambda below runs on several workers at once, so
        // the order of findings in the result is not fixed.
        var findings = new ConcurrentBag<Finding>();
        var diagnostics = new ConcurrentBag<ScanDiagnostic>();
        // The candidates are materialised once so that Count gives a stable total for progress
        // reports and the filter does not run again.
        var candidates = context.Files.Where(IsCandidate).ToList();
        var completed = 0;

        // ParallelOptions accepts -1 as "no limit" and rejects a Jobs value of 0. Cancellation
        // stops new files from being started.
        await Parallel.ForEachAsync(
            candidates,
            new ParallelOptions { MaxDegreeOfParallelism = context.Request.Jobs, CancellationToken = cancellationToken },
            (file, token) =>
            {
                // OperationCanceledException is not in the catch filter below, so it ends the
                // whole ForEachAsync. The finally block still counts the file first.
                token.ThrowIfCancellationRequested();
                try
                {
                    // A null result means the file was not read as text (for example, it exceeded
                    // MaxFileSizeBytes), and it is skipped silently; it is still counted below.
                    var text = TextContent.TryRead(context.FileSystem, file.AbsolutePath, file.RelativePath, context.Request.MaxFileSizeBytes);
                    if (text is null)
                    {
                        return ValueTask.CompletedTask;
                    }

                    foreach (var finding in ScanFile(file, text))
                    {
                        findings.Add(finding);
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    // Only I/O, access and InvalidOperation exceptions are turned into per-file
                    // warnings under 6S-IAC-ERR. Any other exception faults the whole scan.
                    diagnostics.Add(ScanDiagnostic.Warning(
                        "6S-IAC-ERR",
                        $"IaC scan failed: {exception.Message}",
                        file.RelativePath));
                }
                finally
                {
                    // Interlocked gives each worker a unique running total, so exactly one worker
                    // sees done equal to candidates.Count.
                    var done = Interlocked.Increment(ref completed);
                    // Progress is reported every 25 files and on the last one; skipped files are
                    // counted too, so the final report is always sent.
                    if (done % 25 == 0 || done == candidates.Count)
                    {
                        // The path reported belongs to whichever file finished at that count, and
                        // under parallelism that need not be the 25th file in list order. With 60
                        // candidates, reports go out at 25, 50 and 60.
                        context.Progress?.Report(new ScanProgress("iac", done, candidates.Count, file.RelativePath));
                    }
                }

                return ValueTask.CompletedTask;
            }).ConfigureAwait(false);

        // The count includes files that were skipped as unreadable as well as files that raised a
        // warning.
        _logger.LogDebug("IaC scan covered {Count} candidate file(s).", candidates.Count);
        return new ScannerResult(findings.ToArray(), diagnostics.ToArray());
    }

    /// <summary>
    /// Decides from the lower-cased name, relative path and language alone, without reading
    /// content. For example, "Dockerfile.prod", "docker-compose.override.yml" and
    /// ".github\workflows\ci.yml" all qualify.
    /// </summary>
    private static bool IsCandidate(SourceFile file)
    {
        var name = Path.GetFileName(file.AbsolutePath).ToLowerInvariant();
        // Backslashes are normalised so that Windows-style relative paths still match the
        // ".github/workflows/" prefix.
        var relative = file.RelativePath.Replace('\\', '/').ToLowerInvariant();
        var knownLanguage = file.Language is "dockerfile" or "terraform" or "bicep" or "dotenv";
        return knownLanguage
               || name.StartsWith("dockerfile", StringComparison.Ordinal)
               || name.StartsWith("docker-compose", StringComparison.Ordinal)
               || name.StartsWith("compose.", StringComparison.Ordinal)
               || name is "appsettings.json" or "web.config" or "azure-pipelines.yml" or ".gitlab-ci.yml"
               || relative.StartsWith(".github/workflows/", StringComparison.Ordinal)
               || (file.Language == "yaml" && LooksLikeKubernetes(file, relative));
    }

    /// <summary>
    /// Receives the already lower-cased, slash-normalised relative path. The file name here keeps
    /// its case, so the three chart and kustomize names are matched case-sensitively.
    /// </summary>
    private static bool LooksLikeKubernetes(SourceFile file, string path)
    {
        var name = Path.GetFileName(file.AbsolutePath);
        if (name is "values.yaml" or "Chart.yaml" or "kustomization.yaml")
        {
            return true;
        }

        // Each directory or file segment is compared case-insensitively with
        // KubernetesPathSegments. For example, "deploy/app/svc.cfg" passes because of "deploy".
        if (path.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Any(segment => KubernetesPathSegments.Contains(segment, StringComparer.OrdinalIgnoreCase)))
        {
            return true;
        }

        // Because this last test accepts any .yaml or .yml name, a yaml-language file is rejected
        // only when its name has neither extension and it matches no listed name or segment.
        return name.EndsWith(".yaml", StringComparison.OrdinalIgnoreCase)
               || name.EndsWith(".yml", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The branches are tested in order and the first one that matches wins. A "docker-compose.yml"
    /// under a k8s directory goes to ScanCompose, and ".github/workflows/build.yml" goes to
    /// ScanGitHubActions.
    /// </summary>
    private IEnumerable<Finding> ScanFile(SourceFile file, TextContent text)
    {
        var name = Path.GetFileName(file.AbsolutePath).ToLowerInvariant();
        var relative = file.RelativePath.Replace('\\', '/').ToLowerInvariant();

        if (file.Language == "dockerfile" || name.StartsWith("dockerfile", StringComparison.Ordinal))
        {
            return ScanDockerfile(file, text);
        }

        if (name.StartsWith("docker-compose", StringComparison.Ordinal)
            || name.StartsWith("compose.", StringComparison.Ordinal))
        {
            return ScanCompose(file, text);
        }

        if (relative.StartsWith(".github/workflows/", StringComparison.Ordinal))
        {
            return ScanGitHubActions(file, text);
        }

        if (name is "azure-pipelines.yml" or ".gitlab-ci.yml")
        {
            return ScanPipeline(file, text);
        }

        if (file.Language == "terraform")
        {
            return ScanTerraform(file, text);
        }

        // A file counts as app config if it is named appsettings.json, web.config or .env, or if
        // its language is detected as dotenv.
        if (name is "appsettings.json" or "web.config" or ".env" || file.Language == "dotenv")
        {
            return ScanAppConfig(file, text);
        }

        // Any candidate that matches no earlier branch, such as a plain yaml manifest, ends up
        // here. ScanKubernetes returns nothing unless the text contains "kind:".
        return ScanKubernetes(file, text);
    }

    // ------------------------------------------------------------------
    // Dockerfile
    // ------------------------------------------------------------------

    private static readonly Regex FromLine = SafeRegex.Create(
        @"^\s*FROM\s+(?<image>[^\s]+)(?:\s+AS\s+\S+)?",
        RegexOptions.Multiline | RegexOptions.IgnoreCase);

    /// <summary>
    /// Captures the first token after USER, so "USER 1000:1000" yields "1000:1000" and "USER app"
    /// yields "app".
    /// </summary>
    private static readonly Regex UserLine = SafeRegex.Create(
        @"^\s*USER\s+(?<user>\S+)",
        RegexOptions.Multiline | RegexOptions.IgnoreCase);

    /// <summary>
    /// Matches only lines where the http or https URL directly follows ADD.
    /// </summary>
    private static readonly Regex AddRemote = SafeRegex.Create(
        @"^\s*ADD\s+https?://\S+",
        RegexOptions.Multiline | RegexOptions.IgnoreCase);

    private static readonly Regex CurlPipe = SafeRegex.Create(
        @"(?:curl|wget)\s+[^|\n]+\|\s*(?:sudo\s+)?(?:ba)?sh",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// The key must contain one of the listed words, in any case, and is separated from its value
    /// by "=" or a space. For example, "ENV DB_PASSWORD=hunter2" captures the key DB_PASSWORD and
    /// the value "hunter2".
    /// </summary>
    private static readonly Regex EnvSecret = SafeRegex.Create(
        @"^\s*(?:ENV|ARG)\s+(?<key>[A-Za-z0-9_\-]*(?:PASSWORD|SECRET|TOKEN|KEY|CREDENTIAL)[A-Za-z0-9_\-]*)\s*[= ]\s*(?<value>\S+)",
        RegexOptions.IgnoreCase | RegexOptions.Multiline);

    /// <summary>
    /// Every check runs over the whole text, not per build stage, so findings are grouped by rule
    /// rather than sorted by line. In a multi-stage file, the USER lines of all stages count
    /// together.
    /// </summary>
    private static IEnumerable<Finding> ScanDockerfile(SourceFile file, TextContent text)
    {
        var findings = new List<Finding>();
        var hasUserLine = false;
        var runsAsRoot = false;

        foreach (Match match in UserLine.Matches(text.Text))
        {
            // The flag is set by any USER line, including "USER root". runsAsRoot then catches
            // explicit root ("root", "0" or "0:<group>"); the last USER line decides.
            hasUserLine = true;
            var user = match.Groups["user"].Value;
            runsAsRoot = user == "root" || user == "0" || user.StartsWith("0:", StringComparison.Ordinal);
        }

        if (!hasUserLine || runsAsRoot)
        {
            findings.Add(Create(
                "6S-IAC-001",
                "Container runs as root",
                Severity.High,
                file,
                text,
                "Dockerfile",
                "The image never switches to a non-root user (USER). Containers running as root can escalate host access.",
                "Add a non-root USER and chown only what the process needs.",
                "CWE-250",
                line: 1));
        }

        foreach (Match match in FromLine.Matches(text.Text))
        {
            var image = match.Groups["image"].Value;
            // Images built from build arguments, such as "${BASE}:${TAG}", are skipped because
            // their tag cannot be judged from the text.
            if (image.Contains('$'))
            {
                continue;
            }

            // For example, "ubuntu" and "node:latest" are flagged, while "node:20-alpine" and
            // "app@sha256:…" pass, because the digest form contains a colon.
            if (HasMutableTag(image))
            {
                var line = text.GetLinePosition(match.Index).Line;
                findings.Add(Create(
                    "6S-IAC-002",
                    "Base image uses a mutable tag",
                    Severity.Medium,
                    file,
                    text,
                    "Dockerfile",
                    $"Image '{image}' is not pinned to an immutable tag or digest.",
                    "Pin the base image to a specific version or digest and update it deliberately.",
                    "CWE-1104",
                    line));
            }
        }

        foreach (Match match in AddRemote.Matches(text.Text))
        {
            var line = text.GetLinePosition(match.Index).Line;
            findings.Add(Create(
                "6S-IAC-003",
                "ADD fetches a remote URL",
                Severity.Medium,
                file,
                text,
                "Dockerfile",
                "ADD with a remote URL downloads unverified content at build time.",
                "Download with curl/wget, verify a checksum, then COPY the artifact.",
                "CWE-494",
                line));
        }

        foreach (Match match in EnvSecret.Matches(text.Text))
        {
            var value = match.Groups["value"].Value;
            // Values that SecretValidators treats as placeholders are not reported.
            if (SecretValidators.IsPlaceholder(value))
            {
                continue;
            }

            var line = text.GetLinePosition(match.Index).Line;
            // This finding is built here instead of through Create so that the matched value is
            // redacted in the snippet. The fingerprint is still computed from the raw line text.
            // The line is not clamped here.
            findings.Add(new Finding
            {
                RuleId = "6S-IAC-004",
                Title = "Secret baked into image environment",
                Category = FindingCategory.Iac,
                Severity = Severity.Critical,
                Confidence = Confidence.Medium,
                Location = new Location(file.RelativePath, line, 1, line, 1),
                Message = "ENV/ARG values are persisted in image layers and visible to anyone with the image.",
                Snippet = Redactor.RedactLine(text.GetLine(line), value),
                Remediation = "Pass secrets at runtime (secret manager, orchestrator secrets), never in the Dockerfile.",
                Cwe = ["CWE-798"],
                Tags = ["docker", "secret"],
                Fingerprint = Fingerprint.Compute("6S-IAC-004", file.RelativePath, text.GetLine(line)),
            });
        }

        // Each match gives its own finding, even when several matches sit on the same line.
        foreach (Match match in CurlPipe.Matches(text.Text))
        {
            var line = text.GetLinePosition(match.Index).Line;
            findings.Add(Create(
                "6S-IAC-005",
                "Remote script piped into a shell",
                Severity.High,
                file,
                text,
                "Dockerfile",
                "Downloading and executing a remote script without verification enables supply-chain attacks.",
                "Pin a version, verify a checksum/signature, or vendor the script.",
                "CWE-494",
                line));
        }

        return findings;
    }

    // ------------------------------------------------------------------
    // Compose / Kubernetes
    // ------------------------------------------------------------------

    private static IEnumerable<Finding> ScanCompose(SourceFile file, TextContent text)
    {
        var findings = new List<Finding>();
        // If FromText returns null or the document has no "services" map, the method returns no
        // findings. The parse diagnostic is not used.
        var map = YamlMap.FromText(text.Text, out var diagnostic);
        var services = map?.GetMap("services");
        if (services is null)
        {
            return findings;
        }

        foreach (var service in services.Keys)
        {
            var definition = services.GetMap(service);
            if (definition is null)
            {
                continue;
            }

            // The line is the first case-insensitive occurrence of the service name anywhere in
            // the file, and every finding for this service shares it.
            var line = FindLine(text, service);
            // A comparison with true means that an absent or non-boolean value does not fire.
            if (definition.GetBool("privileged") == true)
            {
                findings.Add(Create("6S-IAC-006", "Privileged container", Severity.Critical, file, text, "docker-compose",
                    $"Service '{service}' runs privileged.", "Remove privileged and grant only the required capabilities.", "CWE-250", line));
            }

            if (string.Equals(definition.GetString("network_mode"), "host", StringComparison.OrdinalIgnoreCase))
            {
                findings.Add(Create("6S-IAC-007", "Host network mode", Severity.High, file, text, "docker-compose",
                    $"Service '{service}' shares the host network namespace.", "Use a dedicated bridge network with explicit port mappings.", "CWE-668", line));
            }

            var volumes = definition.GetStringList("volumes");
            // Each volumes entry is checked as a string. For example,
            // "/var/run/docker.sock:/var/run/docker.sock" raises 6S-IAC-008, and because it has no
            // ":ro" it also raises 6S-IAC-022.
            if (volumes.Any(volume => volume.Contains("/var/run/docker.sock", StringComparison.Ordinal)))
            {
                findings.Add(Create("6S-IAC-008", "Docker socket mounted", Severity.Critical, file, text, "docker-compose",
                    $"Service '{service}' mounts the Docker socket, granting host control.", "Remove the socket mount or use a restricted proxy.", "CWE-250", line));
            }

            // Only absolute host paths count, so named volumes such as "data:/var/lib" and
            // relative paths such as "./src:/app" are not flagged. "/src:/app:ro" passes.
            if (volumes.Any(volume => volume.TrimStart().StartsWith('/') && !volume.Contains(":ro", StringComparison.Ordinal)))
            {
                findings.Add(Create("6S-IAC-022", "Host path mounted read-write", Severity.Medium, file, text, "docker-compose",
                    $"Service '{service}' mounts a host path without the :ro flag.", "Mount read-only unless writes are strictly required.", "CWE-732", line));
            }
        }

        return findings;
    }

    private static IEnumerable<Finding> ScanKubernetes(SourceFile file, TextContent text)
    {
        var findings = new List<Finding>();
        // This cheap pre-check drops yaml that has no "kind:" before any document splitting or
        // parsing.
        if (!text.Text.Contains("kind:", StringComparison.Ordinal))
        {
            return findings;
        }

        // Documents are separated by "\n---". A separator on the very first line, with no newline
        // before it, stays inside the first piece.
        var documents = text.Text.Split("\n---", StringSplitOptions.RemoveEmptyEntries);
        var offset = 0;
        foreach (var document in documents)
        {
            // The search starts at the end of the previous piece, so two identical documents map
            // to their own positions in the file rather than both to the first one.
            var documentOffset = text.Text.IndexOf(document, offset, StringComparison.Ordinal);
            offset = documentOffset < 0 ? offset : documentOffset + document.Length;

            var map = YamlMap.FromText(document, out _);
            if (map is null)
            {
                continue;
            }

            var kind = map.GetString("kind");
            if (kind is null)
            {
                continue;
            }

            // Workload kinds keep their pod spec under spec.template.spec. When that path is
            // absent, spec itself is used, as for a bare Pod.
            var podSpec = map.GetMap("spec")?.GetMap("template")?.GetMap("spec")
                          ?? map.GetMap("spec");
            // Only the "containers" list is examined, and a missing list means no container
            // findings.
            var containers = podSpec?.GetMapList("containers") ?? Array.Empty<YamlMap>();
            // FindLine searches from this document's start, so with several documents of the same
            // kind each finding points at its own document. Container lines behave the same way.
            var line = FindLine(text, kind, documentOffset);

            foreach (var container in containers)
            {
                // A container without a name falls back to the kind text, both for the message and
                // for the line search.
                var containerName = container.GetString("name") ?? kind;
                var security = container.GetMap("securityContext");
                var containerLine = FindLine(text, containerName, documentOffset);

                if (security?.GetBool("privileged") == true)
                {
                    findings.Add(Create("6S-IAC-009", "Privileged Kubernetes container", Severity.Critical, file, text, "kubernetes",
                        $"Container '{containerName}' is privileged.", "Drop privileged mode and add only the required capabilities.", "CWE-250", containerLine));
                }

                // The test is written as "not false", so a missing securityContext, a missing key
                // or true all fire. Only an explicit false suppresses the finding.
                if (security?.GetBool("allowPrivilegeEscalation") != false)
                {
                    findings.Add(Create("6S-IAC-010", "Privilege escalation allowed", Severity.High, file, text, "kubernetes",
                        $"Container '{containerName}' does not set allowPrivilegeEscalation: false.", "Set allowPrivilegeEscalation: false and runAsNonRoot: true.", "CWE-250", containerLine));
                }

                // Requests alone do not satisfy this rule; a limits map must be present, and even
                // an empty one passes.
                if (container.GetMap("resources")?.GetMap("limits") is null)
                {
                    findings.Add(Create("6S-IAC-011", "Container without resource limits", Severity.Medium, file, text, "kubernetes",
                        $"Container '{containerName}' has no CPU/memory limits (noisy-neighbour and DoS risk).", "Set resources.limits for cpu and memory.", "CWE-400", containerLine));
                }

                var image = container.GetString("image");
                if (image is not null && HasMutableTag(image))
                {
                    findings.Add(Create("6S-IAC-012", "Container image uses a mutable tag", Severity.Medium, file, text, "kubernetes",
                        $"Container '{containerName}' uses image '{image}' without an immutable tag.", "Pin images by digest or specific version.", "CWE-1104", containerLine));
                }
            }

            var volumes = podSpec?.GetMapList("volumes") ?? Array.Empty<YamlMap>();
            // One finding is raised per document, however many hostPath volumes it has. It is
            // placed on the kind line.
            if (volumes.Any(volume => volume.Has("hostPath")))
            {
                findings.Add(Create("6S-IAC-013", "hostPath volume mounted", Severity.High, file, text, "kubernetes",
                    "A hostPath volume exposes the node filesystem to the pod.", "Use a managed volume or a read-only, narrowly scoped mount.", "CWE-668", line));
            }

            // The flag is read from the pod spec chosen above, not from the container level.
            if (podSpec?.GetBool("hostNetwork") == true)
            {
                findings.Add(Create("6S-IAC-014", "Pod uses host network", Severity.High, file, text, "kubernetes",
                    "hostNetwork: true shares the node network namespace.", "Remove hostNetwork and expose services through a Service.", "CWE-668", line));
            }
        }

        return findings;
    }

    // ------------------------------------------------------------------
    // Terraform / Bicep
    // ------------------------------------------------------------------

    private static readonly Regex TfPublicIngress = SafeRegex.Create(
        @"cidr_blocks\s*=\s*\[[^\]]*""0\.0\.0\.0/0""",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Matches both "public-read" and "public-read-write".
    /// </summary>
    private static readonly Regex TfPublicAcl = SafeRegex.Create(
        @"acl\s*=\s*""public-read(?:-write)?""",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// There is no word boundary before "encrypted", so "storage_encrypted = false" matches too.
    /// </summary>
    private static readonly Regex TfUnencrypted = SafeRegex.Create(
        @"encrypted\s*=\s*false",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// The leading \b rejects "to_port", and the trailing \b rejects "= 2222". Each port-22 line is
    /// reported whether or not a public CIDR is also present.
    /// </summary>
    private static readonly Regex TfOpenPort = SafeRegex.Create(
        @"\b(?:from_port|port)\s*=\s*22\b",
        RegexOptions.IgnoreCase);

    private static IEnumerable<Finding> ScanTerraform(SourceFile file, TextContent text)
    {
        var findings = new List<Finding>();

        foreach (Match match in TfPublicIngress.Matches(text.Text))
        {
            var line = text.GetLinePosition(match.Index).Line;
            findings.Add(Create("6S-IAC-015", "Ingress open to the internet", Severity.Critical, file, text, "terraform",
                "A security group rule allows 0.0.0.0/0.", "Restrict CIDR ranges to known networks.", "CWE-284", line));
        }

        foreach (Match match in TfPublicAcl.Matches(text.Text))
        {
            var line = text.GetLinePosition(match.Index).Line;
            findings.Add(Create("6S-IAC-016", "Public storage ACL", Severity.High, file, text, "terraform",
                "Storage ACL grants public read/write access.", "Use private ACLs plus explicit bucket policies.", "CWE-732", line));
        }

        foreach (Match match in TfUnencrypted.Matches(text.Text))
        {
            var line = text.GetLinePosition(match.Index).Line;
            findings.Add(Create("6S-IAC-017", "Encryption disabled", Severity.High, file, text, "terraform",
                "A resource explicitly disables encryption at rest.", "Enable encryption with a customer-managed key.", "CWE-311", line));
        }

        foreach (Match match in TfOpenPort.Matches(text.Text))
        {
            var line = text.GetLinePosition(match.Index).Line;
            findings.Add(Create("6S-IAC-018", "SSH port exposed", Severity.Medium, file, text, "terraform",
                "Port 22 is opened; combined with 0.0.0.0/0 this is high risk.", "Use a bastion/SSM session instead of exposing SSH.", "CWE-284", line));
        }

        return findings;
    }

    // ------------------------------------------------------------------
    // CI pipelines
    // ------------------------------------------------------------------

    private static readonly Regex UnpinnedAction = SafeRegex.Create(
        @"^\s*-?\s*uses:\s*[""']?(?<action>[^@\s""']+)@(?<ref>[^\s#""']+)",
        RegexOptions.Multiline);

    /// <summary>
    /// The whole file is scanned, so an interpolation counts wherever it appears, for example "${{
    /// github.event.pull_request.title }}".
    /// </summary>
    private static readonly Regex EventInterpolation = SafeRegex.Create(
        @"\$\{\{\s*github\.event\.(?:issue|pull_request|comment|head_commit|commits)\.[^}]+\}\}",
        RegexOptions.IgnoreCase);

    private static IEnumerable<Finding> ScanGitHubActions(SourceFile file, TextContent text)
    {
        var findings = new List<Finding>();
        var document = YamlMap.FromText(text.Text, out _);
        var on = document?.GetMap("on");
        // The && binds tighter than the ||, so this tests three trigger forms: a map containing
        // the key, a single scalar, or a list of event names.
        if (on is not null && on.Has("pull_request_target")
            || document?.GetString("on") == "pull_request_target"
            || document?.GetStringList("on").Contains("pull_request_target") == true)
        {
            // Only these two exact spacings of a head-ref checkout are recognised, and the text
            // may be anywhere in the file. Whether it is found decides both the title and the
            // severity.
            var dangerous = text.Text.Contains("ref: ${{ github.event.pull_request.head", StringComparison.OrdinalIgnoreCase)
                            || text.Text.Contains("ref: ${{github.event.pull_request.head", StringComparison.OrdinalIgnoreCase);
            findings.Add(Create("6S-IAC-019",
                dangerous ? "pull_request_target checks out untrusted code" : "pull_request_target trigger in use",
                dangerous ? Severity.Critical : Severity.Medium,
                file, text, "github-actions",
                dangerous
                    ? "pull_request_target runs with repository secrets and checks out attacker-controlled code."
                    : "pull_request_target runs in the base repository context with secrets available.",
                "Use pull_request for untrusted code, or avoid checking out PR head in pull_request_target.",
                "CWE-829", FindLine(text, "pull_request_target")));
        }

        foreach (Match match in UnpinnedAction.Matches(text.Text))
        {
            var action = match.Groups["action"].Value;
            var reference = match.Groups["ref"].Value;
            if (action.StartsWith("./", StringComparison.Ordinal) || action.StartsWith("docker://", StringComparison.Ordinal))
            {
                continue;
            }

            // Only 40 lowercase hex characters count as a pinned reference. "actions/checkout@v4",
            // branch names and uppercase SHAs are all flagged.
            if (!Regex.IsMatch(reference, "^[0-9a-f]{40}$", RegexOptions.CultureInvariant))
            {
                var line = text.GetLinePosition(match.Index).Line;
                findings.Add(Create("6S-IAC-020", "GitHub Action not pinned to a commit", Severity.Medium, file, text, "github-actions",
                    $"Action '{action}@{reference}' can change without review.", "Pin third-party actions to a full commit SHA.", "CWE-1357", line));
            }
        }

        foreach (Match match in EventInterpolation.Matches(text.Text))
        {
            var line = text.GetLinePosition(match.Index).Line;
            findings.Add(Create("6S-IAC-021", "Untrusted event data in script", Severity.High, file, text, "github-actions",
                "github.event fields are attacker-controlled and interpolated into a shell command.", "Pass the value through an environment variable and quote it.", "CWE-78", line));
        }

        // Only a top-level scalar "write-all" is detected; map-form or job-level permissions are
        // not read.
        var permissions = document?.GetString("permissions");
        if (permissions is not null && string.Equals(permissions, "write-all", StringComparison.OrdinalIgnoreCase))
        {
            findings.Add(Create("6S-IAC-023", "Workflow requests write-all permissions", Severity.High, file, text, "github-actions",
                "The workflow grants itself write access to every scope.", "Declare the minimal permissions per job.", "CWE-269",
                FindLine(text, "permissions")));
        }

        return findings;
    }

    /// <summary>
    /// Looks at "image:" lines in Azure Pipelines and GitLab CI files, plus one whole-file test for
    /// echoed secrets.
    /// </summary>
    private static IEnumerable<Finding> ScanPipeline(SourceFile file, TextContent text)
    {
        var findings = new List<Finding>();
        foreach (Match match in SafeRegex.Create("(?m)^\\s*image:\\s*[\"']?(?<image>[^\"'\\s]+)[\"']?").Matches(text.Text))
        {
            var image = match.Groups["image"].Value;
            // Only "$" references and ":latest" are flagged here. An untagged image such as "node"
            // passes, unlike with HasMutableTag. For example, "image: node:latest" fires and
            // "image: node:20" does not.
            if (image.Contains('$') || image.Contains(":latest", StringComparison.OrdinalIgnoreCase))
            {
                var line = text.GetLinePosition(match.Index).Line;
                findings.Add(Create("6S-IAC-024", "CI image uses a mutable tag", Severity.Low, file, text, "ci",
                    $"Pipeline image '{image}' is not pinned.", "Pin CI images to a digest or explicit version.", "CWE-1104", line));
            }
        }

        // The two substrings can be anywhere in the file. For example, "echo $HOME" together with
        // a "MY_SECRET" variable elsewhere raises a single finding at the first "echo $".
        if (text.Text.Contains("echo $", StringComparison.Ordinal)
            && text.Text.Contains("SECRET", StringComparison.OrdinalIgnoreCase))
        {
            findings.Add(Create("6S-IAC-025", "Secret echoed in CI logs", Severity.High, file, text, "ci",
                "A CI script echoes a secret value into build logs.", "Never print secrets; mask them with the CI secret facility.", "CWE-532",
                FindLine(text, "echo $")));
        }

        return findings;
    }

    // ------------------------------------------------------------------
    // Application configuration
    // ------------------------------------------------------------------

    private static IEnumerable<Finding> ScanAppConfig(SourceFile file, TextContent text)
    {
        // Secret checks apply to appsettings.json and dotenv files, and the debug and error-page
        // checks apply to web.config.
        var findings = new List<Finding>();
        var name = Path.GetFileName(file.AbsolutePath).ToLowerInvariant();

        if (name is "appsettings.json" or ".env" || file.Language == "dotenv")
        {
            // The key must contain one of the listed words and the value at least 6 characters,
            // e.g. "DbPassword": "hunter2x" matches in JSON, and DB_PASSWORD=hunter2x in a .env file.
            foreach (Match match in SafeRegex.Create(name == "appsettings.json"
                         ? "(?im)\"(?<key>[^\"]*(?:password|secret|token|apikey|api_key|connectionstring)[^\"]*)\"\\s*:\\s*\"(?<value>[^\"]{6,})\""
                         : "(?im)^[ \\t]*(?<key>[\\w.\\-]*(?:password|secret|token|apikey|api_key|connectionstring)[\\w.\\-]*)[ \\t]*=[ \\t]*[\"']?(?<value>[^\"'\\s]{6,})")
                         .Matches(text.Text))
            {
                var value = match.Groups["value"].Value;
                // Values that contain "${" are treated as references that are filled in elsewhere,
                // and they are skipped together with placeholders.
                if (SecretValidators.IsPlaceholder(value) || value.Contains("${", StringComparison.Ordinal))
                {
                    continue;
                }

                AddConfigSecret(findings, file, text, match, match.Groups["key"].Value, value);
            }

            // Heuristic: any string value that looks like a connection string / credential.
            foreach (Match match in SafeRegex.Create(
                         "(?im)\"(?<key>[A-Za-z0-9_.\\-]{1,80})\"\\s*:\\s*\"(?<value>[^\"\\r\\n]{6,})\"")
                         .Matches(text.Text))
            {
                var value = match.Groups["value"].Value;
                // Catches secrets under keys that have no secret word. For example,
                // "DefaultConnection": "Server=db;Password=abc123" passes on "password=". The
                // pattern is JSON-shaped, so it rarely matches in .env text.
                if (!LooksLikeCredentialValue(value) || SecretValidators.IsPlaceholder(value) || value.Contains("${", StringComparison.Ordinal))
                {
                    continue;
                }

                var line = text.GetLinePosition(match.Index).Line;
                // Skips lines that the first pass already reported, so a key matched by both
                // patterns is not reported twice.
                if (findings.Any(existing => existing.Location.StartLine == line))
                {
                    continue;
                }

                AddConfigSecret(findings, file, text, match, match.Groups["key"].Value, value);
            }
        }

        if (name == "web.config")
        {
            // Each web.config rule fires at most once per file, and the finding is placed at the
            // first "debug=" or "customErrors" in the text.
            if (Regex.IsMatch(text.Text, "<compilation[^>]*debug\\s*=\\s*\"true\"", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                findings.Add(Create("6S-CFG-002", "Debug compilation enabled", Severity.Medium, file, text, "aspnet",
                    "debug=\"true\" in web.config leaks stack traces in production.", "Set debug=\"false\" for deployed configurations.", "CWE-489",
                    FindLine(text, "debug=")));
            }

            if (Regex.IsMatch(text.Text, "<customErrors[^>]*mode\\s*=\\s*\"Off\"", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                findings.Add(Create("6S-CFG-003", "Detailed errors exposed", Severity.Medium, file, text, "aspnet",
                    "customErrors mode=\"Off\" exposes internal error details.", "Use mode=\"On\" or \"RemoteOnly\" in production.", "CWE-209",
                    FindLine(text, "customErrors")));
            }
        }

        return findings;
    }

    /// <summary>
    /// Builds a Configuration-category finding whose snippet has the secret value redacted. The
    /// line is used as given, without clamping.
    /// </summary>
    private static void AddConfigSecret(List<Finding> findings, SourceFile file, TextContent text, Match match, string key, string value)
    {
        var line = text.GetLinePosition(match.Index).Line;
        findings.Add(new Finding
        {
            RuleId = "6S-CFG-001",
            Title = "Secret stored in application configuration",
            Category = FindingCategory.Configuration,
            Severity = Severity.High,
            Confidence = Confidence.Medium,
            Location = new Location(file.RelativePath, line, 1, line, 1),
            Message = $"Configuration key '{key}' holds a literal secret.",
            Snippet = Redactor.RedactLine(text.GetLine(line), value),
            Remediation = "Use environment variables, user secrets or a managed secret store.",
            Cwe = ["CWE-798"],
            Tags = ["config", "secret"],
            Fingerprint = Fingerprint.Compute("6S-CFG-001", file.RelativePath, text.GetLine(line)),
        });
    }

    /// <summary>
    /// Only the last path segment is checked, so a registry port does not count as a tag.
    /// "registry:5000/app" is mutable, "nginx:1.25" is pinned, and "nginx:LATEST" is mutable.
    /// </summary>
    private static bool HasMutableTag(string image)
    {
        var tagPart = image.Split('/')[^1];
        return !tagPart.Contains(':', StringComparison.Ordinal)
            || tagPart.EndsWith(":latest", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each marker is a case-insensitive substring test on the value, such as the "Password=" part
    /// of a connection string.
    /// </summary>
    private static bool LooksLikeCredentialValue(string value)
    {
        return value.Contains("password=", StringComparison.OrdinalIgnoreCase)
               || value.Contains("pwd=", StringComparison.OrdinalIgnoreCase)
               || value.Contains("accountkey=", StringComparison.OrdinalIgnoreCase)
               || value.Contains("sharedaccesskey=", StringComparison.OrdinalIgnoreCase)
               || value.Contains("secret=", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shared builder for most rules. Every finding gets the Iac category, including the web.config
    /// rules, along with the tags "iac" plus the given tag, a single CWE and medium confidence.
    /// </summary>
    private static Finding Create(string ruleId, string title, Severity severity, SourceFile file, TextContent text, string tag,
        string message, string remediation, string cwe, int line)
    {
        // Clamping keeps the location inside the text. A line of 0 becomes 1, and a line past the
        // end becomes LineCount; for empty text the result is still 1.
        line = Math.Clamp(line, 1, Math.Max(1, text.LineCount));
        return new Finding
        {
            RuleId = ruleId,
            Title = title,
            Category = FindingCategory.Iac,
            Severity = severity,
            Confidence = Confidence.Medium,
            Location = new Location(file.RelativePath, line, 1, line, 1),
            Message = message,
            Snippet = text.GetSnippet(line),
            Remediation = remediation,
            Cwe = [cwe],
            Tags = ["iac", tag],
            Fingerprint = Fingerprint.Compute(ruleId, file.RelativePath, text.GetLine(line)),
        };
    }

    private static int FindLine(TextContent text, string token, int start = 0)
    {
        // Returns the first case-insensitive occurrence from start on, or line 1 when the token is
        // absent there, so the result is approximate for repeated tokens.
        var index = text.Text.IndexOf(token, start, StringComparison.OrdinalIgnoreCase);
        return index < 0 ? 1 : text.GetLinePosition(index).Line;
    }

    /// <summary>
    /// Matched case-insensitively against the path segments in LooksLikeKubernetes.
    /// </summary>
    private static readonly string[] KubernetesPathSegments =
    [
        "k8s", "kubernetes", "manifests", "deploy", "deployment", "helm", "charts", "templates", "base", "overlays",
    ];
}
