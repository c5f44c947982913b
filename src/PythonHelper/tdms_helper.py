"""TDMS helper run by TdmsLite: one JSON request line on stdin, JSON Lines on stdout.

Commands: metadata-summary, quick-preview and write-csv. Every output line is one JSON object
with protocolVersion, the request's requestId and command, event ("result", "error" or
"progress"), ok, and data or error {code, technicalMessage}. The exit code is 0 after a result
and 1 after an error; tracebacks go to stderr only.
"""
import datetime
import json
import math
import os
import platform
import sys
import time
import traceback

import numpy as np
import nptdms

PROTOCOL_VERSION = "0.1"
HELPER_BUILD_ID = "tdms_helper-1.0.0"
METADATA_SCHEMA_VERSION = "1.0"
PREVIEW_SCHEMA_VERSION = "1.4"
CSV_SCHEMA_VERSION = "1.5"
PROGRESS_SCHEMA_VERSION = "1.0"
SELECTION_METHOD = "evenly-spaced-inclusive"
PREVIEW_READ_BLOCK = 1_000_000
CSV_CHUNK_SIZE = 100_000
TICKS_PER_SECOND = 10_000_000
TDMS_EPOCH = np.datetime64("1904-01-01T00:00:00", "us")

PREVIEW_DATA_TYPES = {
    "DoubleFloat", "SingleFloat", "DoubleFloatWithUnit", "SingleFloatWithUnit", "Int8", "Int16",
    "Int32", "Int64", "Uint8", "Uint16", "Uint32", "Uint64", "Boolean", "DaqMxRawData",
}
CSV_DATA_TYPES = PREVIEW_DATA_TYPES | {"String", "TimeStamp", "ComplexSingleFloat", "ComplexDoubleFloat"}


class HelperError(Exception):
    def __init__(self, code, message):
        super().__init__(message)
        self.code = code
        self.message = message


def emit(request, event, ok, data=None, error=None):
    message = {
        "protocolVersion": PROTOCOL_VERSION,
        "requestId": request.get("requestId"),
        "command": request.get("command"),
        "event": event,
        "ok": ok,
    }
    if data is not None:
        message["data"] = data
    if error is not None:
        message["error"] = error
    sys.stdout.write(json.dumps(message, ensure_ascii=False, allow_nan=False) + "\n")
    sys.stdout.flush()


# ---------------------------------------------------------------- shared pieces

def file_identity(path):
    if not isinstance(path, str) or not path.strip():
        raise HelperError("INVALID_PARAMETER", "filePath is missing or empty.")
    if not os.path.isfile(path):
        raise HelperError("FILE_NOT_FOUND", "The TDMS file was not found: {0}".format(path))
    status = os.stat(path)
    nanoseconds = status.st_mtime_ns
    moment = datetime.datetime(1970, 1, 1) + datetime.timedelta(seconds=nanoseconds // 1_000_000_000)
    return {
        "fileName": os.path.basename(path),
        "fileSizeBytes": status.st_size,
        "lastWriteTimeUtc": "{0}.{1:07d}+00:00".format(
            moment.strftime("%Y-%m-%dT%H:%M:%S"), (nanoseconds % 1_000_000_000) // 100),
        "pythonVersion": platform.python_version(),
        "npTdmsVersion": nptdms.__version__,
    }


def open_tdms(path):
    with open(path, "rb") as file:
        tag = file.read(4)
    if tag != b"TDSm":
        raise HelperError("NOT_TDMS_FILE", "The file is not a TDMS file: it does not start with the 'TDSm' tag.")
    try:
        return nptdms.TdmsFile.open(path, raw_timestamps=True)
    except Exception as exception:
        raise HelperError("TDMS_READ_FAILED", "The TDMS file could not be read: {0}".format(exception)) from exception


def find_channel(tdms_file, group_name, channel_name):
    for group in tdms_file.groups():
        if group.name == group_name:
            for channel in group.channels():
                if channel.name == channel_name:
                    return channel
            raise HelperError("CHANNEL_NOT_FOUND", "Channel '{0}' was not found in group '{1}'.".format(channel_name, group_name))
    raise HelperError("GROUP_NOT_FOUND", "Group '{0}' was not found.".format(group_name))


def data_type_name(channel):
    return type(channel.data_type).__name__ if channel.data_type is not None else "Void"


def read_channel(channel, offset, length):
    try:
        return channel.read_data(offset, length)
    except Exception as exception:
        raise HelperError("TDMS_READ_FAILED", "Channel data could not be read: {0}".format(exception)) from exception


def scaling_info(channel):
    try:
        scale_types = list(channel.scale_types)
        channel_dtype = str(channel.dtype)
    except Exception as exception:
        raise HelperError("UNSUPPORTED_SCALING", str(exception)) from exception
    return channel_dtype, {
        "scalingState": "scaled" if scale_types else "none",
        "scalingSource": "npTDMS" if scale_types else None,
        "scaleTypes": scale_types,
    }


def channel_fields(identity, parameters, tdms_data_type, channel_dtype, value_dtype, scaling):
    """The fields quick-preview and write-csv share: file identity, names, types and scaling."""
    return dict(
        {"helperBuildId": HELPER_BUILD_ID},
        **identity,
        groupName=parameters.get("groupName"),
        channelName=parameters.get("channelName"),
        tdmsDataType=tdms_data_type,
        channelNumpyDataType=channel_dtype,
        valueNumpyDataType=value_dtype,
        **scaling,
    )


def timestamp_ticks(seconds, second_fractions):
    """100 ns ticks since 1904-01-01 UTC, the fraction rounded down."""
    return seconds * TICKS_PER_SECOND + ((second_fractions * TICKS_PER_SECOND) >> 64)


def format_ticks(ticks):
    """yyyy-MM-ddTHH:mm:ss.fffffffZ for an int64 array of ticks since 1904-01-01 UTC."""
    ticks = np.asarray(ticks, dtype=np.int64)
    moments = TDMS_EPOCH + (ticks // 10).astype("timedelta64[us]")
    text = np.datetime_as_string(moments, unit="us")
    return [a + str(b) + "Z" for a, b in zip(text.tolist(), (ticks % 10).tolist())]


def is_number(value):
    return isinstance(value, (int, float, np.integer, np.floating)) and not isinstance(value, (bool, np.bool_))


def waveform_time_axis(properties):
    """The rule TdmsWaveformTimeAxis applies on the C# side."""
    increment = properties.get("wf_increment")
    if not is_number(increment) or not math.isfinite(float(increment)) or float(increment) <= 0:
        return None
    offset = properties.get("wf_start_offset")
    start = properties.get("wf_start_time")
    absolute = isinstance(start, nptdms.TdmsTimestamp)
    return {
        "kind": "absoluteUtc" if absolute else "relativeTime",
        "column": "TimestampUtc" if absolute else "RelativeTimeSeconds",
        "increment": float(increment),
        "offset": float(offset) if is_number(offset) and math.isfinite(float(offset)) else 0.0,
        "startTicks": timestamp_ticks(start.seconds, start.second_fractions) if absolute else None,
    }


# ---------------------------------------------------------------- metadata-summary

def property_value(value, scope, name, warnings):
    result = {"valueKind": None, "pythonTypeName": type(value).__name__}
    if value is None:
        result["valueKind"] = "null"
    elif isinstance(value, (bool, np.bool_)):
        result.update(valueKind="boolean", booleanValue=bool(value))
    elif isinstance(value, str):
        result.update(valueKind="string", stringValue=value)
    elif isinstance(value, (int, np.integer)):
        result.update(valueKind="integer", integerValue=str(int(value)))
    elif isinstance(value, (float, np.floating)):
        number = float(value)
        if math.isnan(number):
            result.update(valueKind="specialFloatingPoint", specialValue="NaN")
        elif math.isinf(number):
            result.update(valueKind="specialFloatingPoint",
                          specialValue="PositiveInfinity" if number > 0 else "NegativeInfinity")
        else:
            result.update(valueKind="floatingPoint", numberValue=number)
    elif isinstance(value, nptdms.TdmsTimestamp):
        try:
            iso_utc = format_ticks([timestamp_ticks(value.seconds, value.second_fractions)])[0]
        except (OverflowError, ValueError):
            iso_utc = None
        result.update(valueKind="timestamp", timestampValue={
            "seconds": value.seconds, "secondFractions": str(value.second_fractions), "isoUtc": iso_utc})
    else:
        display_text = value.hex() if isinstance(value, bytes) else str(value)
        result.update(valueKind="unsupported", displayText=display_text)
        warnings.append({
            "code": "UNSUPPORTED_PROPERTY_TYPE",
            "scope": scope,
            "propertyName": name,
            "pythonTypeName": type(value).__name__,
            "message": "Property '{0}' has a value of type {1}, shown as text.".format(name, type(value).__name__),
        })
    return result


def convert_properties(properties, scope, warnings):
    return {name: property_value(value, scope, name, warnings) for name, value in properties.items()}


def metadata_summary(request, parameters):
    path = parameters.get("filePath")
    identity = file_identity(path)
    warnings = []
    with open_tdms(path) as tdms_file:
        properties = convert_properties(tdms_file.properties, "file", warnings)
        groups = []
        for group in tdms_file.groups():
            group_properties = convert_properties(group.properties, "group", warnings)
            channels = []
            for channel in group.channels():
                channel_properties = convert_properties(channel.properties, "channel", warnings)
                channels.append({
                    "name": channel.name,
                    "tdmsDataType": data_type_name(channel),
                    "sampleCount": len(channel),
                    "properties": channel_properties,
                    "propertyCount": len(channel_properties),
                })
            groups.append({
                "name": group.name,
                "properties": group_properties,
                "propertyCount": len(group_properties),
                "channels": channels,
                "channelCount": len(channels),
            })
    return dict(
        {"metadataSchemaVersion": METADATA_SCHEMA_VERSION, "helperBuildId": HELPER_BUILD_ID},
        **identity,
        properties=properties,
        propertyCount=len(properties),
        groups=groups,
        groupCount=len(groups),
        channelCount=sum(group["channelCount"] for group in groups),
        warnings=warnings,
    )


# ---------------------------------------------------------------- quick-preview

def read_selected(channel, indices):
    """Reads the channel block by block, keeping only the values at the selected indices."""
    parts = []
    position = 0
    while position < len(indices):
        start = indices[position]
        last = position
        while last + 1 < len(indices) and indices[last + 1] - start < PREVIEW_READ_BLOCK:
            last += 1
        block = read_channel(channel, start, indices[last] - start + 1)
        parts.append(block[np.asarray(indices[position:last + 1], dtype=np.int64) - start])
        position = last + 1
    return np.concatenate(parts) if parts else read_channel(channel, 0, 0)


def quick_preview(request, parameters):
    path = parameters.get("filePath")
    max_points = parameters.get("maxPointCount")
    if not isinstance(max_points, int) or isinstance(max_points, bool) or max_points < 2:
        raise HelperError("INVALID_PARAMETER", "maxPointCount must be an integer of 2 or more.")
    identity = file_identity(path)
    with open_tdms(path) as tdms_file:
        channel = find_channel(tdms_file, parameters.get("groupName"), parameters.get("channelName"))
        tdms_data_type = data_type_name(channel)
        if tdms_data_type not in PREVIEW_DATA_TYPES:
            raise HelperError("UNSUPPORTED_PREVIEW_DATA_TYPE",
                              "Quick Preview does not support channels of type {0}.".format(tdms_data_type))
        channel_dtype, scaling = scaling_info(channel)
        sample_count = len(channel)
        point_count = min(sample_count, max_points)
        if point_count == 1:
            indices = [0]
        else:
            indices = [position * (sample_count - 1) // (point_count - 1) for position in range(point_count)]
        started = time.perf_counter()
        selected = read_selected(channel, indices)
        elapsed = (time.perf_counter() - started) * 1000.0
    value_dtype = str(selected.dtype)
    values, int64_values, uint64_values = [], [], []
    if value_dtype == "int64":
        int64_values = [int(value) for value in selected.tolist()]
    elif value_dtype == "uint64":
        uint64_values = [int(value) for value in selected.tolist()]
    else:
        values = [float(value) if math.isfinite(value) else None for value in selected.astype(np.float64).tolist()]
    return dict(
        {"previewSchemaVersion": PREVIEW_SCHEMA_VERSION},
        **channel_fields(identity, parameters, tdms_data_type, channel_dtype, value_dtype, scaling),
        sampleCount=sample_count,
        requestedMaxPointCount=max_points,
        returnedPointCount=point_count,
        isReduced=sample_count > point_count,
        selectionMethod=SELECTION_METHOD,
        pointReadElapsedMilliseconds=elapsed,
        indices=indices,
        values=values,
        int64Values=int64_values,
        uint64Values=uint64_values,
    )


# ---------------------------------------------------------------- write-csv

def format_number(text):
    """Shortest round-trip text: '1.0' becomes '1'; NaN and infinities are spelt as .NET reads them."""
    if text == "nan":
        return "NaN"
    if text in ("inf", "-inf"):
        return text.replace("inf", "Infinity")
    return text[:-2] if text.endswith(".0") else text


def format_values(values, tdms_data_type):
    """Value column text for a chunk; complex values give two columns joined by a comma."""
    if tdms_data_type == "String":
        return [quote_csv(value) for value in values.tolist()]
    if tdms_data_type == "TimeStamp":
        ticks = [timestamp_ticks(int(s), int(f)) for s, f in zip(values["seconds"].tolist(), values["second_fractions"].tolist())]
        return format_ticks(ticks)
    if values.dtype.kind == "c":
        real = format_values(values.real, "")
        imaginary = format_values(values.imag, "")
        return [a + "," + b for a, b in zip(real, imaginary)]
    if values.dtype.kind == "b":
        return ["True" if value else "False" for value in values.tolist()]
    if values.dtype.kind in "iu":
        return [str(value) for value in values.tolist()]
    if values.dtype == np.float32:
        return [format_number(str(value)) for value in values]
    return [format_number(repr(value)) for value in values.tolist()]


def quote_csv(text):
    if any(character in text for character in ',"\r\n'):
        return '"' + text.replace('"', '""') + '"'
    return text


def write_csv(request, parameters):
    path = parameters.get("filePath")
    start_index = parameters.get("startIndex")
    count = parameters.get("count")
    output_path = parameters.get("outputPath")
    if not isinstance(start_index, int) or isinstance(start_index, bool) or start_index < 0:
        raise HelperError("INVALID_PARAMETER", "startIndex must be an integer of 0 or more.")
    if not isinstance(count, int) or isinstance(count, bool) or count < 1:
        raise HelperError("INVALID_PARAMETER", "count must be an integer of 1 or more.")
    if not isinstance(output_path, str) or not output_path.strip():
        raise HelperError("INVALID_PARAMETER", "outputPath is missing or empty.")
    started = time.perf_counter()
    identity = file_identity(path)
    full_output_path = os.path.abspath(output_path)
    temporary_path = os.path.join(
        os.path.dirname(full_output_path),
        ".{0}.tdmsslice-partial-{1}.tmp".format(os.path.basename(full_output_path), request.get("requestId")))
    timings = dict.fromkeys(("read", "formatWrite", "fastValue", "fastTime", "fastRow", "fastWrite", "flush", "fsync"), 0.0)

    with open_tdms(path) as tdms_file:
        channel = find_channel(tdms_file, parameters.get("groupName"), parameters.get("channelName"))
        tdms_data_type = data_type_name(channel)
        sample_count = len(channel)
        if sample_count == 0:
            raise HelperError("CHANNEL_HAS_NO_DATA", "Channel '{0}' has no data.".format(channel.name))
        if start_index + count > sample_count:
            raise HelperError("RANGE_OUT_OF_BOUNDS",
                              "The range {0}..{1} is past the channel's end (sampleCount={2}).".format(
                                  start_index, start_index + count - 1, sample_count))
        if tdms_data_type not in CSV_DATA_TYPES:
            raise HelperError("UNSUPPORTED_CSV_DATA_TYPE", "CSV export does not support channels of type {0}.".format(tdms_data_type))
        channel_dtype, scaling = scaling_info(channel)
        time_axis = waveform_time_axis(channel.properties)
        is_complex = tdms_data_type.startswith("Complex")
        value_header = "Real,Imaginary" if is_complex else "Value"
        header = "Index," + (time_axis["column"] + "," if time_axis else "") + value_header
        numeric = tdms_data_type not in ("String", "TimeStamp") and not is_complex
        preparation = (time.perf_counter() - started) * 1000.0

        written = 0
        value_dtype = None
        first_time = last_time = None
        chunk_count = (count + CSV_CHUNK_SIZE - 1) // CSV_CHUNK_SIZE
        try:
            with open(temporary_path, "w", encoding="utf-8-sig", newline="") as output:
                output.write(header + "\r\n")
                for chunk in range(chunk_count):
                    chunk_start = start_index + chunk * CSV_CHUNK_SIZE
                    chunk_length = min(CSV_CHUNK_SIZE, start_index + count - chunk_start)
                    moment = time.perf_counter()
                    values = read_channel(channel, chunk_start, chunk_length)
                    timings["read"] += (time.perf_counter() - moment) * 1000.0
                    value_dtype = value_dtype or str(values.dtype)

                    moment = time.perf_counter()
                    value_text = format_values(values, tdms_data_type)
                    after_values = time.perf_counter()
                    indices = np.arange(chunk_start, chunk_start + chunk_length, dtype=np.int64)
                    columns = [[str(index) for index in indices.tolist()]]
                    if time_axis:
                        relative = time_axis["offset"] + indices.astype(np.float64) * time_axis["increment"]
                        if time_axis["kind"] == "absoluteUtc":
                            ticks = time_axis["startTicks"] + np.round(relative * TICKS_PER_SECOND).astype(np.int64)
                            time_text = format_ticks(ticks)
                            first_time = first_time or time_text[0]
                            last_time = time_text[-1]
                        else:
                            time_text = [format_number(repr(value)) for value in relative.tolist()]
                        columns.append(time_text)
                    after_time = time.perf_counter()
                    columns.append(value_text)
                    text = "".join(",".join(row) + "\r\n" for row in zip(*columns))
                    after_rows = time.perf_counter()
                    output.write(text)
                    after_write = time.perf_counter()
                    timings["formatWrite"] += (after_write - moment) * 1000.0
                    if numeric:
                        timings["fastValue"] += (after_values - moment) * 1000.0
                        timings["fastTime"] += (after_time - after_values) * 1000.0
                        timings["fastRow"] += (after_rows - after_time) * 1000.0
                        timings["fastWrite"] += (after_write - after_rows) * 1000.0
                    written += chunk_length
                    emit(request, "progress", True, data={
                        "progressSchemaVersion": PROGRESS_SCHEMA_VERSION,
                        "requestedCount": count,
                        "writtenRowCount": written,
                    })
                moment = time.perf_counter()
                output.flush()
                timings["flush"] = (time.perf_counter() - moment) * 1000.0
                moment = time.perf_counter()
                os.fsync(output.fileno())
                timings["fsync"] = (time.perf_counter() - moment) * 1000.0
        except BaseException:
            if os.path.exists(temporary_path):
                os.remove(temporary_path)
            raise

    return dict(
        {"csvSchemaVersion": CSV_SCHEMA_VERSION},
        **channel_fields(identity, parameters, tdms_data_type, channel_dtype, value_dtype, scaling),
        sampleCount=sample_count,
        startIndex=start_index,
        requestedCount=count,
        writtenRowCount=written,
        endIndexInclusive=start_index + written - 1,
        outputPath=output_path,
        outputFileName=os.path.basename(full_output_path),
        outputFileSizeBytes=os.path.getsize(temporary_path),
        csvFormat=header,
        encoding="utf-8-sig",
        lineEnding="CRLF",
        chunkSize=CSV_CHUNK_SIZE,
        chunkCount=chunk_count,
        timeAxisKind=time_axis["kind"] if time_axis else "none",
        wfIncrement=time_axis["increment"] if time_axis else None,
        wfStartOffset=time_axis["offset"] if time_axis else None,
        relativeTimeIncluded=bool(time_axis) and time_axis["kind"] == "relativeTime",
        startTimestampUtc=first_time,
        endTimestampUtc=last_time,
        preparationElapsedMilliseconds=preparation,
        readElapsedMilliseconds=timings["read"],
        formatWriteElapsedMilliseconds=timings["formatWrite"],
        fastValueFormatElapsedMilliseconds=timings["fastValue"],
        fastTimeAxisFormatElapsedMilliseconds=timings["fastTime"],
        fastRowBuildElapsedMilliseconds=timings["fastRow"],
        fastStreamWriteElapsedMilliseconds=timings["fastWrite"],
        numericFastPathUsed=numeric,
        flushElapsedMilliseconds=timings["flush"],
        fsyncElapsedMilliseconds=timings["fsync"],
        writeElapsedMilliseconds=(time.perf_counter() - started) * 1000.0,
    )


COMMANDS = {
    "metadata-summary": metadata_summary,
    "quick-preview": quick_preview,
    "write-csv": write_csv,
}


def main():
    request = {}
    try:
        line = sys.stdin.readline()
        try:
            request = json.loads(line)
        except ValueError as exception:
            raise HelperError("INVALID_REQUEST", "The request is not one JSON line: {0}".format(exception)) from exception
        if not isinstance(request, dict):
            request = {}
            raise HelperError("INVALID_REQUEST", "The request is not a JSON object.")
        if request.get("protocolVersion") != PROTOCOL_VERSION:
            raise HelperError("UNSUPPORTED_PROTOCOL_VERSION",
                              "protocolVersion {0!r} is not supported; expected {1}.".format(request.get("protocolVersion"), PROTOCOL_VERSION))
        handler = COMMANDS.get(request.get("command"))
        if handler is None:
            raise HelperError("UNKNOWN_COMMAND", "Unknown command {0!r}.".format(request.get("command")))
        parameters = request.get("parameters")
        if not isinstance(parameters, dict):
            raise HelperError("INVALID_REQUEST", "The request has no parameters object.")
        data = handler(request, parameters)
        emit(request, "result", True, data=data)
        return 0
    except HelperError as exception:
        traceback.print_exc(file=sys.stderr)
        emit(request, "error", False, error={"code": exception.code, "technicalMessage": exception.message})
        return 1
    except Exception as exception:
        traceback.print_exc(file=sys.stderr)
        emit(request, "error", False, error={
            "code": "UNEXPECTED_ERROR",
            "technicalMessage": "{0}: {1}".format(type(exception).__name__, exception),
        })
        return 1


if __name__ == "__main__":
    sys.exit(main())
