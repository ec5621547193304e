/*
 * Stores image-generation prompt records and key/value settings in a local SQLite file. The
 * constructor resolves the file path, creates missing folders and runs the schema setup, so later
 * calls can rely on both tables and all optional Prompts columns existing. Each public method
 * opens its own short-lived connection from the stored connection string, and no connection is
 * shared between calls. Prompt rows go in through InsertPrompt and come back from the query
 * methods as PromptRecord objects. The API key is one entry in the same Settings table that
 * SaveSetting and GetSetting use.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using System.IO;

namespace NorleVex.Services
{
    public class DatabaseService
    {
        /// <summary>
        /// Built once in the constructor. Each method creates a fresh SqliteConnection from it and
        /// disposes it before returning; the query iterators dispose it when enumeration ends.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Passing null leads the other constructor to the default per-user database location.
        /// </summary>
        public DatabaseService() : this(null) { }

        public DatabaseService(string databasePath)
        {
            string path;

            // A null or whitespace path selects gallery.db under LocalApplicationData/NorleVex
            // and creates that folder first.
            if (string.IsNullOrWhiteSpace(databasePath))
            {
                string dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "NorleVex");
                Directory.CreateDirectory(dataPath);
                path = Path.Combine(dataPath, "gallery.db");
            }
            else
            {
                path = databasePath;
                // For a bare file name such as "gallery.db" this yields an empty string, so no
                // folder is created and the file resolves against the current working directory.
                string directory = Path.GetDirectoryName(path);

                if (!string.IsNullOrWhiteSpace(directory))
                    Directory.CreateDirectory(directory);
            }

            _connectionString = $"Data Source={path}";
            // Schema setup runs on every construction. Each statement below accepts a database
            // that already has the schema, so several instances can be built against the same
            // file.
            InitializeDatabase();
        }

        private void InitializeDatabase()
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            // Creates the base table only when it is absent. An existing table keeps its rows and
            // current columns, which is why the loop below adds the newer columns separately.
            var command = connection.CreateCommand();
            command.CommandText = @"
            CREATE TABLE IF NOT EXISTS Prompts (
                promtId TEXT PRIMARY KEY,
                projectId TEXT NOT NULL,
                promt TEXT NOT NULL,
                input_image_uri TEXT NOT NULL,
                output_image_uri TEXT,
                created_at TEXT
            )";

            command.ExecuteNonQuery();

            // Adds each listed column one at a time, so a database created with an older column
            // set gains only the ones it lacks. SQLite raises SqliteException for a column that is
            // already present. created_at is also in the CREATE statement, so on a freshly created
            // table its ALTER always lands in the catch.
            foreach (string columnName in new[]
                     {
                         "created_at",
                         "environment_id",
                         "time_of_day_id",
                         "weather_id",
                         "season_id",
                         "model_id",
                         "parent_id"
                     })
            {
                try
                {
                    var alter = connection.CreateCommand();
                    // SQLite parameters cannot stand for column names, so the names from the fixed
                    // array above are interpolated into the statement.
                    alter.CommandText = $"ALTER TABLE Prompts ADD COLUMN {columnName} TEXT";
                    alter.ExecuteNonQuery();
                }
                catch (SqliteException)
                {
                    // Column already exists.
                }
            }

            // Key is the primary key, so each setting name holds at most one value.
            var settingsCommand = connection.CreateCommand();
            settingsCommand.CommandText = @"
            CREATE TABLE IF NOT EXISTS Settings (
                key TEXT PRIMARY KEY,
                value TEXT NOT NULL
            )";
            settingsCommand.ExecuteNonQuery();
        }

        public void SaveApiKey(string apiKey)
        {
            // GetApiKey reads the same fixed setting name back.
            SaveSetting("api_key", apiKey);
        }

        public string GetApiKey()
        {
            // Returns null when no key has been saved yet.
            return GetSetting("api_key");
        }

        public void SaveSetting(string key, string value)
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            // INSERT OR REPLACE turns this into an upsert. Saving "api_key" twice leaves one row
            // holding the second value.
            command.CommandText = @"
            INSERT OR REPLACE INTO Settings (key, value)
            VALUES ($key, $value)";

            command.Parameters.AddWithValue("$key", key);
            command.Parameters.AddWithValue("$value", value);

            command.ExecuteNonQuery();
        }

        public string GetSetting(string key)
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            command.CommandText = "SELECT value FROM Settings WHERE key = $key";
            command.Parameters.AddWithValue("$key", key);

            using var reader = command.ExecuteReader();

            // Only the first row is read; the primary key on key rules out a second match.
            if (reader.Read())
            {
                return reader.GetString(0);
            }

            // A missing key yields null rather than throwing, so callers must handle an absent
            // setting.
            return null;
        }

        /// <summary>
        /// Inserts one prompt row. promtId is the primary key, so reusing an existing id makes
        /// SQLite fail with a constraint error instead of overwriting the row.
        /// </summary>
        public void InsertPrompt(
            string promtId,
            string projectId,
            string promt,
            string inputImageUri,
            string outputImageUri = null,
            DateTime? createdAt = null,
            string environmentId = null,
            string timeOfDayId = null,
            string weatherId = null,
            string seasonId = null,
            string modelId = null,
            string parentId = null)
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            command.CommandText = @"
            INSERT INTO Prompts (promtId, projectId, promt, input_image_uri, output_image_uri, created_at, environment_id, time_of_day_id, weather_id, season_id, model_id, parent_id)
            VALUES ($promtId, $projectId, $promt, $inputImageUri, $outputImageUri, $createdAt, $environmentId, $timeOfDayId, $weatherId, $seasonId, $modelId, $parentId)";

            command.Parameters.AddWithValue("$promtId", promtId);
            command.Parameters.AddWithValue("$projectId", projectId);
            command.Parameters.AddWithValue("$promt", promt);
            command.Parameters.AddWithValue("$inputImageUri", inputImageUri);
            // Optional string arguments map to DBNull.Value, so an omitted value is stored as SQL
            // NULL. The readers turn SQL NULL back into null.
            command.Parameters.AddWithValue("$outputImageUri", (object?)outputImageUri ?? DBNull.Value);
            // Without an explicit time, the current UTC time is used. The "o" format gives
            // round-trip ISO 8601 text ending in Z for UTC values, and SQLite's datetime() in the
            // age queries can parse that text.
            command.Parameters.AddWithValue("$createdAt", (createdAt ?? DateTime.UtcNow).ToString("o"));
            command.Parameters.AddWithValue("$environmentId", environmentId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$timeOfDayId", timeOfDayId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$weatherId", weatherId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$seasonId", seasonId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$modelId", modelId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$parentId", parentId ?? (object)DBNull.Value);

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns all prompts that have a non-empty output image URI.
        /// </summary>
        public IEnumerable<PromptRecord> GetAllPrompts()
        {
            // Because the method is an iterator, the connection opens only when enumeration
            // begins. It stays open until the caller finishes or disposes the enumerator.
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            // Rows whose output image is NULL or empty are excluded. They stay in the table and
            // can still be returned or deleted by the age-based methods.
            command.CommandText = "SELECT promtId, projectId, promt, input_image_uri, output_image_uri, created_at, environment_id, time_of_day_id, weather_id, season_id, model_id, parent_id FROM Prompts WHERE output_image_uri IS NOT NULL AND output_image_uri != ''";

            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                yield return ReadPromptRecord(reader);
            }
        }

        /// <summary>
        /// Maps one row by ordinal position, so the SELECT column order must match indexes 0 to 11
        /// exactly. Columns 0 to 3 are read without a null check. CreatedAt becomes an empty string
        /// when NULL, while the other optional columns become null.
        /// </summary>
        private static PromptRecord ReadPromptRecord(SqliteDataReader reader)
        {
            return new PromptRecord
            {
                PromtId = reader.GetString(0),
                ProjectId = reader.GetString(1),
                Promt = reader.GetString(2),
                InputImageUri = reader.GetString(3),
                OutputImageUri = reader.IsDBNull(4) ? null : reader.GetString(4),
                CreatedAt = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                EnvironmentId = reader.IsDBNull(6) ? null : reader.GetString(6),
                TimeOfDayId = reader.IsDBNull(7) ? null : reader.GetString(7),
                WeatherId = reader.IsDBNull(8) ? null : reader.GetString(8),
                SeasonId = reader.IsDBNull(9) ? null : reader.GetString(9),
                ModelId = reader.IsDBNull(10) ? null : reader.GetString(10),
                ParentId = reader.IsDBNull(11) ? null : reader.GetString(11),
            };
        }

        /// <summary>
        /// Returns all prompts that were created before <paramref name="cutoffDate"/>.
        /// The check is performed in SQL for efficiency.
        /// </summary>
        public IEnumerable<PromptRecord> GetPromptsOlderThan(DateTime cutoffDate)
        {
            // As with GetAllPrompts, nothing runs until enumeration starts.
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            // Rows with NULL or empty created_at are never returned, and text that datetime()
            // cannot parse gives NULL, so those rows are skipped too. datetime() turns both sides
            // into UTC text with whole seconds before comparing. A row created within the same
            // second as the cutoff therefore does not count as older.
            command.CommandText = @"
            SELECT promtId, projectId, promt, input_image_uri, output_image_uri, created_at, environment_id, time_of_day_id, weather_id, season_id, model_id, parent_id
            FROM Prompts
            WHERE created_at IS NOT NULL
            AND created_at != ''
            AND datetime(created_at) < datetime($cutoff)";

            // A Local cutoff keeps its offset in "o" text, so SQLite shifts it to UTC. An
            // Unspecified cutoff carries no offset and is read as UTC.
            command.Parameters.AddWithValue("$cutoff", cutoffDate.ToString("o"));

            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                yield return new PromptRecord
                {
                    PromtId = reader.GetString(0),
                    ProjectId = reader.GetString(1),
                    Promt = reader.GetString(2),
                    InputImageUri = reader.GetString(3),
                    OutputImageUri = reader.IsDBNull(4) ? null : reader.GetString(4),
                    CreatedAt = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                    EnvironmentId = reader.IsDBNull(6) ? null : reader.GetString(6),
                    TimeOfDayId = reader.IsDBNull(7) ? null : reader.GetString(7),
                    WeatherId = reader.IsDBNull(8) ? null : reader.GetString(8),
                    SeasonId = reader.IsDBNull(9) ? null : reader.GetString(9),
                    ModelId = reader.IsDBNull(10) ? null : reader.GetString(10),
                    ParentId = reader.IsDBNull(11) ? null : reader.GetString(11),
                };
            }
        }

        /// <summary>
        /// Deleting an id that does not exist affects no rows and raises no error.
        /// </summary>
        public void DeletePrompt(string promtId)
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM Prompts WHERE promtId = $promtId";
            command.Parameters.AddWithValue("$promtId", promtId);

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes all prompts that were created before <paramref name="cutoffDate"/> in a single SQL command.
        /// </summary>
        public void DeletePromptsOlderThan(DateTime cutoffDate)
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            var command = connection.CreateCommand();
            // Uses the same WHERE clause as GetPromptsOlderThan. With no writes in between, it
            // removes exactly the rows that query would list. Rows without a parsable created_at
            // are kept.
            command.CommandText = @"
            DELETE FROM Prompts
            WHERE created_at IS NOT NULL
            AND created_at != ''
            AND datetime(created_at) < datetime($cutoff)";

            command.Parameters.AddWithValue("$cutoff", cutoffDate.ToString("o"));

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Data holder filled from one Prompts row. CreatedAt holds the stored text unchanged
        /// rather than a parsed DateTime.
        /// </summary>
        public class PromptRecord
        {
            public string PromtId { get; set; } = string.Empty;
            public string ProjectId { get; set; } = string.Empty;
            public string Promt { get; set; } = string.Empty;
            public string InputImageUri { get; set; } = string.Empty;
            public string OutputImageUri { get; set; }
            public string CreatedAt { get; set; } = string.Empty;
            public string EnvironmentId { get; set; }
            public string TimeOfDayId { get; set; }
            public string WeatherId { get; set; }
            public string SeasonId { get; set; }
            public string ModelId { get; set; }
            public string ParentId { get; set; }
        }
    }
}
