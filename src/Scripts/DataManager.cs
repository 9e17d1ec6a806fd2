/*
 * Reads and writes JSON files and appends text lines, letting only one of these operations run at
 * a time per file. The lock is a semaphore keyed by full path, compared case-insensitively. Save
 * serializes to a ".tmp" sibling and then copies it over the target. Load returns default for a
 * missing, empty or unparsable file, and copies an unparsable file to a timestamped backup.
 * Separate instances keep separate lock tables and so do not exclude each other; the shared
 * Default instance avoids that.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LittleHelper.Scripts
{
    public sealed class DataManager
    {
        private readonly JsonSerializerOptions _options;
        /// <summary>
        /// Semaphores are added per distinct path and never removed, so the table grows with every
        /// new file touched.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _fileLocks =
            new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);

        public static DataManager Default { get; } = new DataManager();

        /// <summary>
        /// With null options, output is indented, property names match case-insensitively and
        /// public fields are included.
        /// </summary>
        public DataManager(JsonSerializerOptions options = null)
        {
            _options = options ?? new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNameCaseInsensitive = true,
                IncludeFields = true
            };
        }

        /// <summary>
        /// Normalising to the full path makes a relative path and its absolute form share one
        /// semaphore.
        /// </summary>
        private SemaphoreSlim GetLock(string filePath)
            => _fileLocks.GetOrAdd(
                Path.GetFullPath(filePath),
                _ => new SemaphoreSlim(1, 1));

        // ===================== SAVE =====================
        public async Task SaveAsync<T>(
            string filePath,
            T data,
            CancellationToken ct = default)
        {
            // The directory is created before the lock is taken, so a missing folder never fails
            // the write.
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            var gate = GetLock(filePath);
            await gate.WaitAsync(ct);

            try
            {
                // If serialization throws, the temporary file stays behind and the target file is
                // left untouched.
                var tempPath = filePath + ".tmp";
                using (var stream = File.Create(tempPath))
                    await JsonSerializer.SerializeAsync(stream, data, _options, ct);

                // Overwrites if exists due to `true`
                File.Copy(tempPath, filePath, true);
                File.Delete(tempPath);
            }
            finally
            {
                gate.Release();
            }
        }

        // ===================== LOAD =====================
        public async Task<T> LoadAsync<T>(
            string filePath,
            CancellationToken ct = default)
        {
            // Existence is checked before the lock, so a file created by a save waiting on the
            // lock is not seen by this call.
            if (!File.Exists(filePath))
                return default;

            var gate = GetLock(filePath);
            await gate.WaitAsync(ct);

            try
            {
                var fileInfo = new FileInfo(filePath);
                // A zero-length file would make deserialization throw, so it returns default
                // without a backup.
                if (fileInfo.Length == 0)
                    return default; // empty file safeguard

                try
                {
                    using (var stream = File.OpenRead(filePath))
                        return await JsonSerializer.DeserializeAsync<T>(stream, _options, ct);
                }
                catch (JsonException)
                {
                    // Backup corrupted file
                    var backupPath = filePath + ".corrupt_" + DateTime.Now.ToString("yyyyMMddHHmmss");
                    // The backup name has one-second resolution, so a second failure within the
                    // same second overwrites the earlier backup. The corrupt file itself stays in
                    // place.
                    File.Copy(filePath, backupPath, true);
                    return default;
                }
            }
            finally
            {
                gate.Release();
            }
        }

        // ===================== APPEND LINE =====================
        public async Task AppendLineAsync(
            string filePath,
            string line,
            CancellationToken ct = default)
        {
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            // Appends take the same per-file semaphore as save and load; FileShare.Read
            // lets readers open the file meanwhile.
            var gate = GetLock(filePath);
            await gate.WaitAsync(ct);

            try
            {
                // FileMode.Append creates the file when it is missing and positions writes at its
                // end.
                var stream = new FileStream(
                    filePath,
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.Read,
                    bufferSize: 4096,
                    useAsync: true);

                using (stream)
                using (var writer = new StreamWriter(stream))
                {
                    await writer.WriteLineAsync(line);
                    // Flushing before disposal ensures the line is written before the semaphore is
                    // released.
                    await writer.FlushAsync();
                }
            }
            finally
            {
                gate.Release();
            }
        }
    }
}
