using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace TdmsLite;

/// <summary>
/// .NET Core APIs that the code calls and that neither net48 nor Polyfill provides, as C# 14
/// extension members doing the same work.
/// </summary>
internal static class NetFrameworkCompat
{
    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(string text)
    {
        public string Replace(string oldValue, string? newValue, StringComparison comparisonType)
        {
            if (oldValue is null)
            {
                throw new ArgumentNullException(nameof(oldValue));
            }

            if (oldValue.Length == 0)
            {
                throw new ArgumentException("String cannot be of zero length.", nameof(oldValue));
            }

            var builder = new StringBuilder(text.Length);
            var position = 0;
            int found;
            while ((found = text.IndexOf(oldValue, position, comparisonType)) >= 0)
            {
                builder.Append(text, position, found - position).Append(newValue);
                position = found + oldValue.Length;
            }

            return builder.Append(text, position, text.Length - position).ToString();
        }
    }

    extension(ProcessStartInfo startInfo)
    {
        /// <summary>
        /// net48's reference assemblies lack this property, but Mono's runtime has it (non-public
        /// on some versions), so it is reached through reflection. Where the runtime has no such
        /// property the value is not kept.
        /// </summary>
        public Encoding? StandardInputEncoding
        {
            get => (Encoding?)StandardInputEncodingProperty?.GetValue(startInfo);
            set => StandardInputEncodingProperty?.SetValue(startInfo, value);
        }
    }

    extension(Application)
    {
        /// <summary>
        /// net48 takes DPI awareness from the application manifest, not from code, so this does
        /// nothing and returns false.
        /// </summary>
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }

    private static readonly PropertyInfo? StandardInputEncodingProperty =
        typeof(ProcessStartInfo).GetProperty(
            "StandardInputEncoding",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
}

internal enum HighDpiMode
{
    DpiUnaware,
    SystemAware,
    PerMonitor,
    PerMonitorV2,
    DpiUnawareGdiScaled
}
