/*
 * Loads and saves the remembered input and output folder paths as a small JSON file at the
 * location given by TdmsApplicationDataPaths.FolderSettingsFilePath. Both operations catch I/O and
 * permission failures. After such a failure Load returns empty settings and Save returns without
 * writing, so a settings problem doesn't stop the caller.
 */
using System;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TdmsLite.Service
{
    internal sealed class TdmsUserFolderSettings
    {
        public string? InputDirectoryPath { get; set; }

        public string? OutputDirectoryPath { get; set; }
    }

    internal static class TdmsUserFolderSettingsStore
    {
        /// <summary>
        /// One shared options instance is used for both directions. It writes camelCase and reads
        /// names case-insensitively, so either "inputDirectoryPath" or "InputDirectoryPath" loads.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            WriteIndented = true
        };

        /// <summary>
        /// Returns a new object with both paths null when the file is missing, unreadable or
        /// malformed JSON, or when it holds the literal null.
        /// </summary>
        public static TdmsUserFolderSettings Load()
        {
            try
            {
                string settingsFilePath = GetSettingsFilePath();

                if (!File.Exists(settingsFilePath))
                {
                    return new TdmsUserFolderSettings();
                }

                string json = File.ReadAllText(settingsFilePath);

                TdmsUserFolderSettings? settings =
                    JsonSerializer.Deserialize<TdmsUserFolderSettings>(
                        json,
                        JsonOptions);

                return settings ?? new TdmsUserFolderSettings();
            }
            catch (IOException)
            {
                return new TdmsUserFolderSettings();
            }
            catch (UnauthorizedAccessException)
            {
                return new TdmsUserFolderSettings();
            }
            catch (JsonException)
            {
                return new TdmsUserFolderSettings();
            }
        }

        /// <summary>
        /// Creates the settings directory if needed and overwrites the whole file. A settings path
        /// with no directory part writes nothing.
        /// </summary>
        public static void Save(TdmsUserFolderSettings settings)
        {
            try
            {
                string settingsFilePath = GetSettingsFilePath();

                string? directoryPath = Path.GetDirectoryName(settingsFilePath);

                if (string.IsNullOrWhiteSpace(directoryPath))
                {
                    return;
                }

                Directory.CreateDirectory(directoryPath);

                string json = JsonSerializer.Serialize(settings, JsonOptions);

                File.WriteAllText(settingsFilePath, json);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        private static string GetSettingsFilePath()
        {
            return TdmsApplicationDataPaths.FolderSettingsFilePath;
        }
    }
}
