/*
 * Builds an automatic error report for a failed metadata load, then writes it and checks the file
 * name pattern, the JSON shape and that the source path is masked. The steps run in order: base
 * document, metadata state, last operation, error details and failure stage, then masking just
 * before writing. That order means the error texts carrying the path are already in the document
 * when masking runs.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

using TdmsLite.Service;

using Xunit;

namespace TdmsLite.Tests;

public sealed class TdmsDiagnosticReportTests : IDisposable
{
    private readonly TestTdmsFiles _files = new();

    public void Dispose() => _files.Dispose();

    [Fact]
    public void AutomaticReport_ForFailedLoad_IsCamelCaseJsonWithMaskedSourcePath()
    {
        // A real file with non-TDMS content gives the failure a concrete source path to mask.
        var sourcePath = _files.PathOf("broken.tdms");
        File.WriteAllText(sourcePath, "not tdms");
        // The source path appears in both the message and the standard-error text, so the test can
        // check that both are masked.
        var failure = new PythonHelperException(
            "NOT_TDMS_FILE", "Cannot read " + sourcePath, 1, "Traceback: " + sourcePath);

        var document = TdmsDiagnosticReportFactory.CreateBaseDocument(
            TdmsDiagnosticReportJsonExporter.AutomaticErrorTrigger, sourcePath, null);
        // With null inputs, the metadataSummarySucceeded flag is asserted below to be false.
        TdmsDiagnosticMetadataBuilder.PopulateMetadataAndSelection(document, null!, null!, null!);
        document.LastOperation = TdmsDiagnosticLastOperationBuilder.CreateMetadataSummaryFailed();
        document.Error = TdmsDiagnosticErrorBuilder.Create(failure, null!);
        document.FailureStage = "backend-processing";
        TdmsDiagnosticReportJsonExporter.MaskKnownLocalPaths(document, sourcePath);
        // Only the generated file name is kept, and it is placed in the test folder, so the test
        // writes nowhere else.
        var outputPath = Path.Combine(_files.FolderPath, Path.GetFileName(TdmsDiagnosticReportJsonExporter.CreateAutomaticOutputPath(document)));
        new TdmsDiagnosticReportJsonExporter().Write(outputPath, document);

        Assert.Matches(new Regex(@"^TdmsSlice_Diagnostic_Auto_\d{8}_\d{6}_[0-9A-F]{8}\.json$"), Path.GetFileName(outputPath));
        var text = File.ReadAllText(outputPath);
        // The raw path must be absent from the whole written text, not only from the fields
        // checked below.
        Assert.DoesNotContain(sourcePath, text);
        using var json = JsonDocument.Parse(text);
        var root = json.RootElement;
        Assert.Equal("tdmsDiagnosticReport", root.GetProperty("kind").GetString());
        Assert.Equal("automaticError", root.GetProperty("reportTrigger").GetString());
        Assert.False(root.GetProperty("metadataState").GetProperty("metadataSummarySucceeded").GetBoolean());
        var error = root.GetProperty("error");
        Assert.Equal("Cannot read <SOURCE_FILE>", error.GetProperty("technicalMessage").GetString());
        Assert.Equal("Traceback: <SOURCE_FILE>", error.GetProperty("standardError").GetString());
    }
}
