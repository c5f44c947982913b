/*
 * Path and on-disk size of a written metadata JSON file.
 */
namespace TdmsLite.Service
{
    internal sealed class TdmsRawDataSliceMetadataJsonWriteResult
    {
        public string OutputPath { get; set; } = "";

        public long FileSizeBytes { get; set; }
    }
}
