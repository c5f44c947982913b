/*
 * Tells whether a source file still matches what was loaded, by checking existence, byte length
 * and UTC last-write time. A blank path, a missing file or a size change returns false before the
 * timestamps are compared.
 */
using System;
using System.IO;

namespace TdmsLite.Service
{
    internal static class TdmsSourceFileIdentityValidator
    {
        public static bool IsUnchanged(
            string filePath,
            long loadedFileSizeBytes,
            DateTimeOffset loadedLastWriteTimeUtc)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return false;
            }

            FileInfo fileInfo = new FileInfo(filePath);

            if (!fileInfo.Exists)
            {
                return false;
            }

            if (fileInfo.Length != loadedFileSizeBytes)
            {
                return false;
            }

            DateTimeOffset currentLastWriteTimeUtc = new DateTimeOffset(
                fileInfo.LastWriteTimeUtc,
                TimeSpan.Zero);

            double differenceMilliseconds = Math.Abs(
                (currentLastWriteTimeUtc - loadedLastWriteTimeUtc).TotalMilliseconds);

            // The tolerance is 0.001 ms, i.e. one microsecond or ten 100-ns ticks, and a larger
            // difference in either direction counts as changed.
            return differenceMilliseconds <= 0.001;
        }
    }
}
