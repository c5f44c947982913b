/*
 * Creates a diagnostics document with application, backend, source-file and metadata-state
 * sections, starting from the exporter's document for the given trigger. Application data comes
 * from the entry assembly and the runtime. Backend data combines the helper clients' expected
 * schema versions, a SHA-256 of the helper script in the app's base directory, and the versions
 * reported in the metadata summary. Source-file details come from the summary when there is one,
 * and otherwise from the file system. Common file errors reduce the amount of data recorded
 * instead of throwing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using TdmsLite.Models;

namespace TdmsLite.Service;

/// <summary>
/// Creates diagnostic document basis data that is independent of optional operations.
/// </summary>
internal static class TdmsDiagnosticReportFactory
{
    internal static TdmsDiagnosticReportDocument CreateBaseDocument(
        string reportTrigger,
        string? sourceFilePath,
        PythonMetadataSummary? metadataSummary)
    {
        var document = TdmsDiagnosticReportJsonExporter.CreateDocument(reportTrigger);

        document.Application = CreateApplicationInfo();
        document.Backend = CreateBackendInfo(metadataSummary);
        document.SourceFile = CreateSourceFileInfo(sourceFilePath, metadataSummary);
        // MetadataSummarySucceeded only reflects whether a summary was passed in; both counts are
        // null when it was not.
        document.MetadataState = new TdmsDiagnosticMetadataState
        {
            MetadataSummarySucceeded = metadataSummary != null,
            LoadedGroupCount = metadataSummary?.GroupCount,
            LoadedChannelCount = metadataSummary?.ChannelCount
        };

        return document;
    }

    private static TdmsDiagnosticApplicationInfo CreateApplicationInfo()
    {
        // GetEntryAssembly can return null, for example when called from unmanaged code, so the
        // executing assembly is used instead.
        var entryAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        // Null when the assembly carries no informational version attribute.
        var informationalVersion = entryAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var version = entryAssembly.GetName().Version?.ToString();

        return new TdmsDiagnosticApplicationInfo
        {
            Version = version,
            Build = informationalVersion,
            OperatingSystem = RuntimeInformation.OSDescription,
            OperatingSystemArchitecture = RuntimeInformation.OSArchitecture.ToString(),
            ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
            DotNetRuntime = RuntimeInformation.FrameworkDescription
        };
    }

    private static TdmsDiagnosticBackendInfo CreateBackendInfo(PythonMetadataSummary? metadataSummary)
    {
        // Resolved against the application base directory, not the current working directory. If
        // the script is absent, HelperSha256 is null.
        var helperPath = Path.Combine(AppContext.BaseDirectory, "PythonHelper", "tdms_helper.py");

        // Schema versions are the ones the helper clients expect, and NumpyVersion is always null.
        return new TdmsDiagnosticBackendInfo
        {
            ProtocolVersion = PythonMetadataHelperClient.ProtocolVersion,
            MetadataSchemaVersion = PythonMetadataHelperClient.ExpectedMetadataSchemaVersion,
            QuickPreviewSchemaVersion = PythonQuickPreviewHelperClient.ExpectedPreviewSchemaVersion,
            CsvSchemaVersion = PythonWriteCsvHelperClient.ExpectedCsvSchemaVersion,
            ProgressSchemaVersion = PythonWriteCsvHelperClient.ExpectedProgressSchemaVersion,
            HelperSha256 = TryCalculateFileSha256(helperPath),
            HelperBuildId = metadataSummary?.HelperBuildId,
            PythonVersion = metadataSummary?.PythonVersion,
            NpTdmsVersion = metadataSummary?.NpTdmsVersion,
            NumpyVersion = null
        };
    }

    private static TdmsDiagnosticSourceFileInfo? CreateSourceFileInfo(
        string? sourceFilePath,
        PythonMetadataSummary? metadataSummary)
    {
        // The summary takes precedence over the path, even when the path also points to an
        // existing file.
        if (metadataSummary != null)
        {
            return new TdmsDiagnosticSourceFileInfo
            {
                FileName = metadataSummary.FileName,
                FileSizeBytes = metadataSummary.FileSizeBytes,
                LastWriteTimeUtc = metadataSummary.LastWriteTimeUtc.ToString("O", CultureInfo.InvariantCulture)
            };
        }

        // A null or whitespace path with no summary yields no SourceFile section at all.
        if (string.IsNullOrWhiteSpace(sourceFilePath))
        {
            return null;
        }

        // The name is taken before probing the file, so it is still available if FileInfo throws
        // or the file does not exist. For a path that ends in a separator it is null.
        var fileName = TryGetFileName(sourceFilePath);

        try
        {
            var fileInfo = new FileInfo(sourceFilePath);

            // A missing file is not an error; it falls through to the name-only result below.
            if (fileInfo.Exists)
            {
                return new TdmsDiagnosticSourceFileInfo
                {
                    FileName = fileInfo.Name,
                    FileSizeBytes = fileInfo.Length,
                    LastWriteTimeUtc = new DateTimeOffset(fileInfo.LastWriteTimeUtc)
                        .ToString("O", CultureInfo.InvariantCulture)
                };
            }
        }
        catch (Exception exception) when (
            exception is IOException
            || exception is UnauthorizedAccessException
            || exception is ArgumentException
            || exception is NotSupportedException)
        {
            // If the source file is unavailable, keep the diagnostics document useful with the file name only.
        }

        return new TdmsDiagnosticSourceFileInfo
        {
            FileName = fileName
        };
    }

    /// <summary>
    /// Streams the file through SHA-256 and returns 64 lowercase hex characters. A file removed
    /// between the existence check and the open raises FileNotFoundException, which is an
    /// IOException, so it also yields null.
    /// </summary>
    private static string? TryCalculateFileSha256(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            using var stream = File.OpenRead(filePath);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch (Exception exception) when (
            exception is IOException
            || exception is UnauthorizedAccessException
            || exception is ArgumentException
            || exception is NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null instead of an empty or whitespace name, and also when the path is rejected with
    /// ArgumentException or NotSupportedException.
    /// </summary>
    private static string? TryGetFileName(string filePath)
    {
        try
        {
            var fileName = Path.GetFileName(filePath);
            return string.IsNullOrWhiteSpace(fileName) ? null : fileName;
        }
        catch (Exception exception) when (exception is ArgumentException || exception is NotSupportedException)
        {
            return null;
        }
    }
}
