/*
 * Builds diagnostic report documents, removes local paths from their error details, names their
 * output files and writes them as JSON. CreateDocument stamps a new document with the fixed schema
 * version, kind, a random id and a UTC timestamp. MaskKnownLocalPaths then rewrites the text
 * fields of its Error section in place. CreateAutomaticOutputPath or CreateManualInitialFileName
 * derive a file name from the id and timestamp, and Write serializes the document. Naming and
 * writing both run ValidateDocumentIdentity first, so a document must keep the schema version,
 * kind, trigger, id and timestamp it was created with.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using TdmsLite.Models;

namespace TdmsLite.Service;

/// <summary>
/// <summary>解析診斷報告。使用 json 持久化或交換資料。</summary>
/// </summary>
internal sealed class TdmsDiagnosticReportJsonExporter
{
    /// <summary>處理 automatique 錯誤觸發。</summary>
    internal const string AutomaticErrorTrigger = "automaticError";
    /// <summary>處理 使用者 requested 觸發。</summary>
    internal const string UserRequestedTrigger = "userRequested";
    /// <summary>
    /// Write and both file-name methods reject a document whose schemaVersion differs from this
    /// value under ordinal comparison, so a document built by hand must carry exactly this string.
    /// </summary>
    private const string SchemaVersion = "1.2";
    // kind 標記 diagnostic 報告 資料的用途與收錄範圍，避免與其他 JSON 欄位混淆。
    private const string Kind = "tdmsDiagnosticReport";

    /// <summary>
    /// <summary>建立診斷報告文件。</summary>
    /// <param name="reportTrigger">報告 自動產生或使用者觸發來源。</param>
    /// </summary>
    internal static TdmsDiagnosticReportDocument CreateDocument(string reportTrigger)
    {
        // The trigger is checked before anything is built, so an unknown or null trigger throws
        // ArgumentException and no document is returned.
        ValidateReportTrigger(reportTrigger);

        // ReportId is a new GUID in "N" form: 32 uppercase hex characters, which always meets the
        // eight-character minimum CreateFileName needs. GeneratedAtUtc uses the round-trip "O"
        // format that CreateFileName parses back with ParseExact. This class sets the privacy
        // block to fixed values here and never changes it afterwards.
        return new TdmsDiagnosticReportDocument
        {
            SchemaVersion = SchemaVersion,
            Kind = Kind,
            ReportId = Guid.NewGuid().ToString("N").ToUpperInvariant(),
            GeneratedAtUtc = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            ReportTrigger = reportTrigger,
            Privacy = new TdmsDiagnosticPrivacyInfo
            {
                RawSampleValuesIncluded = false,
                SourceFullPathIncluded = false,
                LocalPathsMasked = true,
                FullFileHashCalculated = false
            }
        };
    }

    /// <summary>
    /// <summary>建立自動報告輸出路徑。</summary>
    /// <param name="document">document 使用者 action 或測試用文件物件，與 process/text/json 呼叫。</param>
    /// </summary>
    internal static string CreateAutomaticOutputPath(TdmsDiagnosticReportDocument document)
    {
        // true selects the "Auto" mode tag, and the name is placed under the application's
        // diagnostics directory.
        var fileName = CreateFileName(document, true);
        return Path.Combine(TdmsApplicationDataPaths.DiagnosticsDirectoryPath, fileName);
    }

    /// <summary>
    /// <summary>建立手動 初始 檔名。</summary>
    /// <param name="document">document 使用者 action 或測試用文件物件，與 process/text/json 呼叫。</param>
    /// </summary>
    internal static string CreateManualInitialFileName(TdmsDiagnosticReportDocument document)
    {
        // false selects the "Manual" tag and adds no directory, so only a bare file name is
        // returned.
        return CreateFileName(document, false);
    }

    /// <summary>
    /// <summary>遮罩診斷 本機 路徑。</summary>
    /// <param name="document">document 使用者 action 或測試用文件物件，與 process/text/json 呼叫。</param>
    /// <param name="sourceFilePath">來源 檔案 路徑；process。</param>
    /// </summary>
    internal static void MaskKnownLocalPaths(TdmsDiagnosticReportDocument document, string sourceFilePath)
    {
        if (document == null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        // A document without an Error section holds none of the fields masked below, so it is left
        // unchanged.
        if (document.Error == null)
        {
            return;
        }

        // The runtime folder lies inside the application base directory, so it must be masked
        // first. Otherwise its prefix would already have become <APP_DIR>, and <PYTHON_RUNTIME>
        // could never match.
        var pythonRuntimePath = Path.Combine(AppContext.BaseDirectory, "PythonRuntime");
        var userProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        document.Error.TechnicalMessage = MaskKnownLocalPaths(
            document.Error.TechnicalMessage,
            sourceFilePath,
            pythonRuntimePath,
            AppContext.BaseDirectory,
            localAppDataPath,
            userProfilePath);
        document.Error.CSharpStackTrace = MaskKnownLocalPaths(
            document.Error.CSharpStackTrace,
            sourceFilePath,
            pythonRuntimePath,
            AppContext.BaseDirectory,
            localAppDataPath,
            userProfilePath);
        document.Error.CSharpStackTrace = MaskCSharpSourceFilePaths(document.Error.CSharpStackTrace);
        document.Error.StandardError = MaskKnownLocalPaths(
            document.Error.StandardError,
            sourceFilePath,
            pythonRuntimePath,
            AppContext.BaseDirectory,
            localAppDataPath,
            userProfilePath);

        // Each inner exception gets the same two steps as the outer trace: known paths first, then
        // the source file paths in its stack frames.
        foreach (var innerException in document.Error.InnerExceptions)
        {
            innerException.Message = MaskKnownLocalPaths(
                innerException.Message,
                sourceFilePath,
                pythonRuntimePath,
                AppContext.BaseDirectory,
                localAppDataPath,
                userProfilePath);
            innerException.StackTrace = MaskKnownLocalPaths(
                innerException.StackTrace,
                sourceFilePath,
                pythonRuntimePath,
                AppContext.BaseDirectory,
                localAppDataPath,
                userProfilePath);
            innerException.StackTrace = MaskCSharpSourceFilePaths(innerException.StackTrace);
        }

        // Expected and actual values are typed as object; only string values are masked, and
        // numbers or other types are kept as they are.
        foreach (var validationDifference in document.Error.ValidationDifferences)
        {
            if (validationDifference.ExpectedValue is string expectedValue)
            {
                validationDifference.ExpectedValue = MaskKnownLocalPaths(
                    expectedValue,
                    sourceFilePath,
                    pythonRuntimePath,
                    AppContext.BaseDirectory,
                    localAppDataPath,
                    userProfilePath);
            }

            if (validationDifference.ActualValue is string actualValue)
            {
                validationDifference.ActualValue = MaskKnownLocalPaths(
                    actualValue,
                    sourceFilePath,
                    pythonRuntimePath,
                    AppContext.BaseDirectory,
                    localAppDataPath,
                    userProfilePath);
            }
        }
    }

    /// <summary>
    /// <summary>
    /// JSON JSON 檔。
    /// <para>JSON 檔。</para>
    /// </summary>
    /// <param name="outputPath">輸出 檔案 路徑；JSON。</param>
    /// <param name="document">document 使用者 action 或測試用文件物件，與 process/text/json 呼叫。</param>
    /// </summary>
    internal void Write(string outputPath, TdmsDiagnosticReportDocument document)
    {
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            throw new ArgumentException("Output path is required.", nameof(outputPath));
        }

        if (document == null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        // Identity checks run before any directory is created, so an invalid document leaves
        // neither a new folder nor a file behind.
        ValidateDocumentIdentity(document);

        var directoryPath = Path.GetDirectoryName(outputPath);
        // For a bare file name the directory part is empty, so nothing is created and the file
        // lands in the current directory.
        if (!string.IsNullOrWhiteSpace(directoryPath) && !Directory.Exists(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        // camelCase turns names such as ReportId into reportId. The relaxed encoder leaves
        // non-ASCII text and characters like < and > unescaped, so markers such as <APP_DIR>
        // appear literally in the file.
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        var json = JsonSerializer.Serialize(document, options);
        // false suppresses the byte order mark; WriteAllText replaces any existing file at the
        // path.
        var encoding = new UTF8Encoding(false);
        File.WriteAllText(outputPath, json, encoding);
    }

    /// <summary>
    /// Produces names of the form TdmsSlice_Diagnostic_Auto_&lt;local yyyyMMdd_HHmmss&gt;_&lt;first
    /// eight id characters&gt;.json, with "Manual" in place of "Auto" for manual reports.
    /// </summary>
    private static string CreateFileName(TdmsDiagnosticReportDocument document, bool isAutomatic)
    {
        if (document == null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        ValidateDocumentIdentity(document);

        // Validation only checks that GeneratedAtUtc is non-blank, so a value not in "O" format
        // throws FormatException here.
        var generatedAt = DateTimeOffset.ParseExact(
            document.GeneratedAtUtc,
            "O",
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind);
        // The stored timestamp is UTC, but the file name shows the local clock time of the machine
        // that builds the name.
        var localTime = generatedAt.ToLocalTime();
        var mode = isAutomatic ? "Auto" : "Manual";
        // ValidateDocumentIdentity has already ensured at least eight characters, so this range
        // stays in bounds.
        var shortId = document.ReportId[..8];
        return $"TdmsSlice_Diagnostic_{mode}_{localTime:yyyyMMdd_HHmmss}_{shortId}.json";
    }

    /// <summary>
    /// Every failure here throws InvalidOperationException, except the trigger check, which throws
    /// ArgumentException from ValidateReportTrigger.
    /// </summary>
    private static void ValidateDocumentIdentity(TdmsDiagnosticReportDocument document)
    {
        if (!string.Equals(document.SchemaVersion, SchemaVersion, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Diagnostic report schemaVersion is invalid.");
        }

        if (!string.Equals(document.Kind, Kind, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Diagnostic report kind is invalid.");
        }

        ValidateReportTrigger(document.ReportTrigger);

        // Eight characters are the minimum because CreateFileName takes the first eight as the
        // short id.
        if (string.IsNullOrWhiteSpace(document.ReportId) || document.ReportId.Length < 8)
        {
            throw new InvalidOperationException("Diagnostic reportId is invalid.");
        }

        if (string.IsNullOrWhiteSpace(document.GeneratedAtUtc))
        {
            throw new InvalidOperationException("Diagnostic generatedAtUtc is required.");
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive against the two trigger constants, so null or
    /// "AutomaticError" both throw.
    /// </summary>
    private static void ValidateReportTrigger(string reportTrigger)
    {
        if (reportTrigger != AutomaticErrorTrigger && reportTrigger != UserRequestedTrigger)
        {
            throw new ArgumentException("Unknown diagnostic report trigger.", nameof(reportTrigger));
        }
    }

    /// <summary>
    /// Null or empty text is returned unchanged. The known paths are replaced one after another,
    /// and each replacement sees the markers left by the earlier ones. The runtime folder comes
    /// before the application directory that contains it, so moving a broader path ahead of a
    /// narrower one leaves the narrower marker unused.
    /// </summary>
    private static string MaskKnownLocalPaths(
        string text,
        string sourceFilePath,
        string pythonRuntimePath,
        string appDirectoryPath,
        string localAppDataPath,
        string userProfilePath)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        var result = text;
        result = ReplaceKnownPath(result, sourceFilePath, "<SOURCE_FILE>");
        result = ReplaceKnownPath(result, pythonRuntimePath, "<PYTHON_RUNTIME>");
        result = ReplaceKnownPath(result, appDirectoryPath, "<APP_DIR>");
        result = ReplaceKnownPath(result, localAppDataPath, "<LOCAL_APP_DATA>");
        result = ReplaceKnownPath(result, userProfilePath, "<USER_PROFILE>");
        return result;
    }

    /// <summary>
    /// Rewrites each "in &lt;path&gt;:line N" stack frame so that only the file name remains.
    /// Splitting on '\n' leaves any '\r' at the end of a line, where it stays in the tail after
    /// ":line", so line endings survive the join.
    /// </summary>
    private static string MaskCSharpSourceFilePaths(string stackTrace)
    {
        if (string.IsNullOrEmpty(stackTrace))
        {
            return stackTrace;
        }

        var lines = stackTrace.Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index];
            // Only the first " in " on a line is used. A line without it, or without a later
            // ":line ", is kept as is.
            var inMarker = line.IndexOf(" in ", StringComparison.Ordinal);
            if (inMarker < 0)
            {
                continue;
            }

            var pathStart = inMarker + " in ".Length;
            var lineMarker = line.IndexOf(":line ", pathStart, StringComparison.Ordinal);
            if (lineMarker < 0)
            {
                continue;
            }

            var sourcePath = line[pathStart..lineMarker];
            string sourceFileName;
            try
            {
                // A malformed path can make GetFileName throw on some runtimes; such a frame is
                // left unchanged instead of failing the whole mask.
                sourceFileName = Path.GetFileName(sourcePath);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
            {
                continue;
            }

            // A path ending in a separator yields an empty name, and that frame is also left
            // unchanged.
            if (string.IsNullOrWhiteSpace(sourceFileName))
            {
                continue;
            }

            lines[index] = line[..pathStart] + "<SOURCE_CODE>\\" + sourceFileName + line[lineMarker..];
        }

        return string.Join("\n", lines);
    }

    private static string ReplaceKnownPath(string text, string knownPath, string replacement)
    {
        // GetFolderPath returns an empty string when a special folder is unavailable, and such
        // entries are skipped here.
        if (string.IsNullOrWhiteSpace(knownPath))
        {
            return text;
        }

        // The path is normalized to its full form before it is searched for in the text.
        var fullPath = Path.GetFullPath(knownPath);

        // Matching ignores case, so "c:\app" and "C:\App" are both masked.
        var result = text.Replace(fullPath, replacement, StringComparison.OrdinalIgnoreCase);
        // Traces may show paths with forward slashes, so C:\App\PythonRuntime is also searched as
        // C:/App/PythonRuntime. When the path has no backslash the two forms are identical, and
        // the second pass is skipped.
        var slashNormalizedPath = fullPath.Replace('\\', '/');
        if (!string.Equals(fullPath, slashNormalizedPath, StringComparison.Ordinal))
        {
            result = result.Replace(slashNormalizedPath, replacement, StringComparison.OrdinalIgnoreCase);
        }

        return result;
    }
}
