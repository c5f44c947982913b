/*
 * Turns an exception, plus optional validation differences, into a TdmsDiagnosticErrorInfo record.
 * Create fills the top-level fields from the exception. When the exception is a
 * PythonHelperException, it also adds the exit code and standard error. It then flattens the
 * inner-exception chain into a list and appends the differences in their given order. Long
 * top-level text fields are cut to fixed character limits, and each cut is flagged in its own
 * boolean.
 */
using System;
using System.Collections.Generic;
using TdmsLite.Models;

namespace TdmsLite.Service;

/// <summary>
/// Converts runtime exceptions and optional validation findings into diagnostic error data.
/// </summary>
internal static class TdmsDiagnosticErrorBuilder
{
    /// <summary>
    /// Limits count UTF-16 characters, not bytes. For example, 16 * 1024 = 16384, so a
    /// 20000-character message keeps its first 16384 characters and sets TechnicalMessageTruncated.
    /// </summary>
    private const int TechnicalMessageMaxLength = 16 * 1024;
    private const int CSharpStackTraceMaxLength = 32 * 1024;
    private const int StandardErrorMaxLength = 64 * 1024;
    /// <summary>
    /// Error code used for every exception that is not a PythonHelperException.
    /// </summary>
    private const string UnexpectedCSharpExceptionErrorCode = "UNEXPECTED_CSHARP_EXCEPTION";

    internal static TdmsDiagnosticErrorInfo Create(
        Exception exception,
        IReadOnlyList<TdmsDiagnosticValidationDifference> validationDifferences = null)
    {
        if (exception == null)
        {
            throw new ArgumentNullException(nameof(exception));
        }

        var errorInfo = new TdmsDiagnosticErrorInfo
        {
            ErrorCode = GetErrorCode(exception),
            ExceptionType = exception.GetType().FullName,
            TechnicalMessage = Truncate(exception.Message, TechnicalMessageMaxLength, out var technicalMessageTruncated),
            CSharpStackTrace = Truncate(exception.StackTrace, CSharpStackTraceMaxLength, out var stackTraceTruncated),
            TechnicalMessageTruncated = technicalMessageTruncated,
            CSharpStackTraceTruncated = stackTraceTruncated
        };

        if (exception is PythonHelperException pythonHelperException)
        {
            errorInfo.PythonExitCode = pythonHelperException.ExitCode;
            errorInfo.StandardError = Truncate(pythonHelperException.StandardError, StandardErrorMaxLength, out var stdErrTruncated);
            errorInfo.StandardErrorTruncated = stdErrTruncated;
        }

        // Starts at the first inner exception, so the outer exception appears only in the
        // top-level fields and not in InnerExceptions.
        AddInnerExceptions(errorInfo, exception.InnerException);

        if (validationDifferences != null)
        {
            foreach (var difference in validationDifferences)
            {
                errorInfo.ValidationDifferences.Add(difference);
            }
        }

        return errorInfo;
    }

    private static string GetErrorCode(Exception exception)
    {
        return exception is PythonHelperException pythonHelperException
            ? pythonHelperException.ErrorCode
            : UnexpectedCSharpExceptionErrorCode;
    }

    private static void AddInnerExceptions(TdmsDiagnosticErrorInfo errorInfo, Exception innerException)
    {
        // Walks from the outermost inner exception to the innermost. If A wraps B and B wraps C,
        // this adds B and then C. Inner messages and stack traces are stored without truncation.
        for (var current = innerException; current != null; current = current.InnerException)
        {
            errorInfo.InnerExceptions.Add(new TdmsDiagnosticInnerExceptionInfo
            {
                ExceptionType = current.GetType().FullName,
                Message = current.Message,
                StackTrace = current.StackTrace
            });
        }
    }

    /// <summary>
    /// Null or empty input is returned unchanged with truncated set to false. Only text longer than
    /// maxLength is cut, keeping its first maxLength characters.
    /// </summary>
    private static string Truncate(string? text, int maxLength, out bool truncated)
    {
        if (string.IsNullOrEmpty(text))
        {
            truncated = false;
            return text!;
        }

        if (text.Length <= maxLength)
        {
            truncated = false;
            return text;
        }

        truncated = true;
        return text[..maxLength];
    }
}
