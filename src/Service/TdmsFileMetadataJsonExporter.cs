/*
 * Turns a parsed TDMS file description into a JSON metadata document and writes it next to the
 * source file. CreateMetadataOutputPath derives the target name from the TDMS path. Write builds
 * the document through CreateDocument, which walks the file properties, then each group and its
 * channels, turning every property into a type name plus a JSON-friendly value. WriteJson then
 * serializes the document, and Write returns the resulting path and size. The exporter keeps no
 * state between calls.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using TdmsLite.Models;

namespace TdmsLite.Service;

/// <summary>
/// <summary>匯出類別。保留 related TDMS 資料、設定或報表內容。</summary>
/// </summary>
internal sealed class TdmsFileMetadataJsonExporter
{
    /// <summary>
    /// <summary>建立檔案 中繼資料 輸出路徑。</summary>
    /// <param name="tdmsFilePath">TDMS 檔案 路徑；process/text/json 與測試資料。</param>
    /// </summary>
    internal static string CreateMetadataOutputPath(string tdmsFilePath)
    {
        if (string.IsNullOrWhiteSpace(tdmsFilePath))
        {
            throw new ArgumentException("TDMS file path is required.", nameof(tdmsFilePath));
        }

        var directoryPath = Path.GetDirectoryName(tdmsFilePath);
        // Example: "C:\data\run1.tdms" gives "run1.metadata.json" in "C:\data"; only the last
        // extension is replaced.
        var fileName = Path.GetFileNameWithoutExtension(tdmsFilePath) + ".metadata.json";
        // A path without a directory part yields a bare name, which resolves against the current
        // directory.
        return string.IsNullOrWhiteSpace(directoryPath)
            ? fileName
            : Path.Combine(directoryPath, fileName);
    }

    /// <summary>
    /// <summary>
    /// JSON JSON 檔。
    /// <para>
    /// 解析檔案 中繼資料 結果。使用 json 持久化或交換資料。
    /// JSON LOW-LEVEL 檔。
    /// BINDING 流程：建立 文件 -> Ensure/重用 輸出 directory -> 序列化 UniCODE JSON -> write UTF-8 without BOM 確保 METADATA 匯出 完成。
    /// </para>
    /// </summary>
    /// <param name="outputPath">輸出 檔案 路徑；JSON。</param>
    /// <param name="tdmsFileInfo">resulting TDMS 檔案 state 或輸出 match 物件；hold master/properties/groups 與 channels 資訊。</param>
    /// </summary>
    internal TdmsFileMetadataJsonWriteResult Write(string outputPath, TdmsFileInfo tdmsFileInfo)
    {
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            throw new ArgumentException("Output path is required.", nameof(outputPath));
        }

        if (tdmsFileInfo == null)
        {
            throw new ArgumentNullException(nameof(tdmsFileInfo));
        }

        // Beyond these argument checks nothing is validated, so any input turns into a document.
        var document = CreateDocument(tdmsFileInfo);
        WriteJson(outputPath, document);

        // The size is read from disk after writing and is 0 if the file is not found.
        var fileInfo = new FileInfo(outputPath);
        return new TdmsFileMetadataJsonWriteResult
        {
            OutputPath = outputPath,
            FileSizeBytes = fileInfo.Exists ? fileInfo.Length : 0
        };
    }

    private static TdmsFileMetadataJsonDocument CreateDocument(TdmsFileInfo tdmsFileInfo)
    {
        // Only the source file's name is recorded, not its directory. Its size is read from disk
        // at export time and is 0 when the file is missing.
        var sourceFileInfo = new FileInfo(tdmsFileInfo.FilePath);
        var sourceFile = new TdmsFileMetadataSourceFileJson
        {
            FileName = Path.GetFileName(tdmsFileInfo.FilePath),
            FileSizeBytes = sourceFileInfo.Exists ? sourceFileInfo.Length : 0,
            Properties = ConvertProperties(tdmsFileInfo.Properties)
        };

        var groups = ConvertGroups(tdmsFileInfo.Groups);

        // Schema "1.0" and kind "tdmsFileMetadata" are fixed. ExportedAt is local time with its
        // UTC offset in round-trip format.
        return new TdmsFileMetadataJsonDocument
        {
            SchemaVersion = "1.0",
            Kind = "tdmsFileMetadata",
            ExportedAt = DateTimeOffset.Now.ToString("O", CultureInfo.InvariantCulture),
            SourceFile = sourceFile,
            Groups = groups
        };
    }

    /// <summary>
    /// Groups, and the channels inside each one, keep the order of the input lists.
    /// </summary>
    private static List<TdmsFileMetadataGroupJson> ConvertGroups(List<TdmsGroupInfo> groups)
    {
        var result = new List<TdmsFileMetadataGroupJson>();
        foreach (var group in groups)
        {
            var metadataGroup = new TdmsFileMetadataGroupJson
            {
                Name = group.Name,
                Properties = ConvertProperties(group.Properties),
                Channels = ConvertChannels(group.Channels)
            };
            result.Add(metadataGroup);
        }

        return result;
    }

    /// <summary>
    /// Name, DataType and SampleCount are copied unchanged; each channel gets its own converted
    /// property map.
    /// </summary>
    private static List<TdmsFileMetadataChannelJson> ConvertChannels(List<TdmsChannelInfo> channels)
    {
        var result = new List<TdmsFileMetadataChannelJson>();
        foreach (var channel in channels)
        {
            var metadataChannel = new TdmsFileMetadataChannelJson
            {
                Name = channel.Name,
                DataType = channel.DataType,
                SampleCount = channel.SampleCount,
                Properties = ConvertProperties(channel.Properties)
            };
            result.Add(metadataChannel);
        }

        return result;
    }

    /// <summary>
    /// Each property becomes an entry holding its type name and its converted value. The camelCase
    /// policy applies to member names only, not dictionary keys, so TDMS property names appear in
    /// the JSON exactly as read.
    /// </summary>
    private static Dictionary<string, TdmsFileMetadataPropertyJson> ConvertProperties(Dictionary<string, object> properties)
    {
        var result = new Dictionary<string, TdmsFileMetadataPropertyJson>();
        foreach (var property in properties)
        {
            // The type name comes from the original value before conversion, so a double NaN is
            // still labeled "Double" while its value becomes text.
            var propertyTypeName = GetPropertyTypeName(property.Value);
            var propertyValue = ConvertPropertyValue(property.Value);
            result[property.Key] = new TdmsFileMetadataPropertyJson
            {
                Type = propertyTypeName,
                Value = propertyValue
            };
        }

        return result;
    }

    /// <summary>
    /// Names come from the runtime CLR type, for example Int32, Double or String. Null gives
    /// "Null", and timestamp values get "TdmsTimestamp".
    /// </summary>
    private static string GetPropertyTypeName(object value)
    {
        if (value == null)
        {
            return "Null";
        }

        if (value is TdmsTimestampPropertyValue)
        {
            return "TdmsTimestamp";
        }

        return value.GetType().Name;
    }

    /// <summary>
    /// Null stays null. Strings, booleans, integers and decimals are returned unchanged. The
    /// serializer writes object-typed members by their runtime type, so these come out as JSON
    /// strings, booleans and numbers.
    /// </summary>
    private static object ConvertPropertyValue(object value)
    {
        if (value == null)
        {
            return null;
        }

        switch (value)
        {
            case string text:
                return text;
            case bool boolValue:
                return boolValue;
            case byte byteValue:
                return byteValue;
            case sbyte sbyteValue:
                return sbyteValue;
            case short shortValue:
                return shortValue;
            case ushort ushortValue:
                return ushortValue;
            case int intValue:
                return intValue;
            case uint uintValue:
                return uintValue;
            case long longValue:
                return longValue;
            case ulong ulongValue:
                return ulongValue;
            case float floatValue:
                // Floats and doubles go through a check because JSON has no literal for NaN or
                // infinity, and the serializer throws on such values under default options.
                return ConvertFloatingPointValue(floatValue);
            case double doubleValue:
                return ConvertFloatingPointValue(doubleValue);
            case decimal decimalValue:
                return decimalValue;
            // Timestamps become a nested object holding seconds as stored, secondFractions as
            // invariant-culture text rather than a number, and the ISO UTC form.
            case TdmsTimestampPropertyValue timestampValue:
                return new Dictionary<string, object>
                {
                    ["seconds"] = timestampValue.Seconds,
                    ["secondFractions"] = timestampValue.SecondFractions.ToString(CultureInfo.InvariantCulture),
                    ["isoUtc"] = timestampValue.IsoUtc
                };
            // DateTime and DateTimeOffset use the round-trip "O" format with invariant culture, so
            // the text does not depend on the machine's locale.
            case DateTime dateTimeValue:
                return dateTimeValue.ToString("O", CultureInfo.InvariantCulture);
            case DateTimeOffset dateTimeOffsetValue:
                return dateTimeOffsetValue.ToString("O", CultureInfo.InvariantCulture);
            // Any other type falls back to ToString, so its JSON value is a string.
            default:
                return value.ToString();
        }
    }

    /// <summary>
    /// NaN and the infinities become strings such as "NaN" or "-Infinity"; finite values are
    /// returned unchanged and serialize as numbers.
    /// </summary>
    private static object ConvertFloatingPointValue(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        return value;
    }

    /// <summary>
    /// Applies the same rule as the float overload, so a double NaN is written as the string "NaN".
    /// </summary>
    private static object ConvertFloatingPointValue(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        return value;
    }

    /// <summary>
    /// A missing output directory is created first. The JSON is indented with camelCase names, and
    /// relaxed escaping keeps non-ASCII property names readable. The file is written as UTF-8
    /// without a byte order mark, replacing any existing file.
    /// </summary>
    private static void WriteJson(string outputPath, TdmsFileMetadataJsonDocument document)
    {
        var directoryPath = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrWhiteSpace(directoryPath) && !Directory.Exists(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        var json = JsonSerializer.Serialize(document, options);
        var encoding = new UTF8Encoding(false);
        File.WriteAllText(outputPath, json, encoding);
    }
}

/// <summary>
/// <summary>
/// 寫入 檔案 中繼資料。
/// <para>JSON INTERNAL 解析用 COMPATIBILITY TYPE。使用 json 持久化或交換資料。</para>
/// </summary>
/// </summary>
internal sealed class TdmsFileMetadataJsonWriteResult
{
    /// <summary>
    /// <summary>取得或設定輸出檔案路徑。</summary>
    /// </summary>
    public string OutputPath { get; set; } = "";
    /// <summary>
    /// <summary>取得或設定檔案大小位元組。</summary>
    /// </summary>
    public long FileSizeBytes { get; set; }
}

/// <summary>
/// <summary>
/// 寫入 檔案 中繼資料 文件。
/// <para>JSON 解析用 COMPATIBILITY TYPE。</para>
/// </summary>
/// </summary>
internal sealed class TdmsFileMetadataJsonDocument
{
    /// <summary>
    /// <summary>取得或設定結構描述 版本資訊。</summary>
    /// </summary>
    public string SchemaVersion { get; set; } = "";
    /// <summary>
    /// <summary>取得或設定 kind值。</summary>
    /// </summary>
    public string Kind { get; set; } = "";
    /// <summary>
    /// <summary>取得或設定 exported 時間點。</summary>
    /// </summary>
    public string ExportedAt { get; set; } = "";
    /// <summary>
    /// <summary>取得或設定來源檔案。</summary>
    /// </summary>
    public TdmsFileMetadataSourceFileJson SourceFile { get; set; } = new();
    /// <summary>
    /// <summary>取得或設定 groups。</summary>
    /// </summary>
    public List<TdmsFileMetadataGroupJson> Groups { get; set; } = new();
}

/// <summary>
/// <summary>
/// 建立解析器。
/// <para>JSON INTERNAL 解析用 COMPATIBILITY TYPE。使用 json 持久化或交換資料。</para>
/// </summary>
/// </summary>
internal sealed class TdmsFileMetadataSourceFileJson
{
    /// <summary>
    /// <summary>取得或設定檔案名稱。</summary>
    /// </summary>
    public string FileName { get; set; } = "";
    /// <summary>
    /// <summary>取得或設定檔案大小位元組。</summary>
    /// </summary>
    public long FileSizeBytes { get; set; }
    /// <summary>
    /// <summary>取得或設定屬性。</summary>
    /// </summary>
    public Dictionary<string, TdmsFileMetadataPropertyJson> Properties { get; set; } = new();
}

/// <summary>
/// <summary>
/// 執行群組。
/// <para>JSON 解析用 COMPATIBILITY TYPE。</para>
/// </summary>
/// </summary>
internal sealed class TdmsFileMetadataGroupJson
{
    /// <summary>
    /// <summary>取得或設定名稱。</summary>
    /// </summary>
    public string Name { get; set; } = "";
    /// <summary>
    /// <summary>取得或設定屬性。</summary>
    /// </summary>
    public Dictionary<string, TdmsFileMetadataPropertyJson> Properties { get; set; } = new();
    /// <summary>
    /// <summary>取得或設定頻道。</summary>
    /// </summary>
    public List<TdmsFileMetadataChannelJson> Channels { get; set; } = new();
}

/// <summary>
/// <summary>
/// 匯出通道。建立或管理 檔案 中繼資料 使用者介面。
/// <para>JSON 解析用 COMPATIBILITY TYPE。</para>
/// </summary>
/// </summary>
internal sealed class TdmsFileMetadataChannelJson
{
    /// <summary>
    /// <summary>取得或設定名稱。</summary>
    /// </summary>
    public string Name { get; set; } = "";
    /// <summary>
    /// <summary>取得或設定資料 型別。</summary>
    /// </summary>
    public string DataType { get; set; } = "";
    /// <summary>
    /// <summary>取得或設定樣本數量。</summary>
    /// </summary>
    public long SampleCount { get; set; }
    /// <summary>
    /// <summary>取得或設定屬性。</summary>
    /// </summary>
    public Dictionary<string, TdmsFileMetadataPropertyJson> Properties { get; set; } = new();
}

/// <summary>
/// <summary>
/// 解析 檔案 屬性 JSON。
/// <para>JSON 解析用 COMPATIBILITY TYPE。</para>
/// </summary>
/// </summary>
internal sealed class TdmsFileMetadataPropertyJson
{
    /// <summary>
    /// <summary>取得或設定型別名稱。</summary>
    /// </summary>
    public string Type { get; set; } = "";
    /// <summary>
    /// <summary>取得或設定值。</summary>
    /// </summary>
    public object Value { get; set; }
}
