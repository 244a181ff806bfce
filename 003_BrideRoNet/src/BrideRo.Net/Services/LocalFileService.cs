/*
 * Resolves named files against a data directory, which defaults to a Templates folder beside the
 * application, and falls back to a fixed list of other folders under the application base and the
 * current directory. GetTempFileAsync uses that lookup and returns a copy in the system temp
 * folder, so changes to the copy leave the source unchanged.
 */
namespace BrideRo.Net.Services
{
    public class LocalFileService
    {
        private readonly string _dataDirectory;

        public LocalFileService(string? dataDirectory = null)
        {
            // A null argument picks the Templates folder under the application base directory.
            // Creating the folder here means the constructor throws if that location cannot be
            // created.
            _dataDirectory = dataDirectory ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates");

            // Ensure directory exists
            if (!Directory.Exists(_dataDirectory))
            {
                Directory.CreateDirectory(_dataDirectory);
            }
        }

        public async Task<string> GetFilePathAsync(string fileName)
        {
            return await Task.Run(() =>
            {
                var filePath = Path.Combine(_dataDirectory, fileName);

                // Check if file exists
                if (!File.Exists(filePath))
                {
                    // Try alternative locations
                    var alternativePaths = new[]
                    {
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", fileName),
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", fileName),
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", fileName),
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName),
                        Path.Combine(Environment.CurrentDirectory, "Templates", fileName),
                        Path.Combine(Environment.CurrentDirectory, "Data", fileName),
                        Path.Combine(Environment.CurrentDirectory, fileName)
                    };

                    // Candidates are tried in array order and the first existing file wins. For
                    // example, if the only copy is x.docx under Data in the current directory, the
                    // sixth path is returned.
                    foreach (var path in alternativePaths)
                    {
                        if (File.Exists(path))
                        {
                            return path;
                        }
                    }

                    // Throws only after all seven fallbacks miss. The message lists those seven
                    // paths but not the primary one.
                    throw new FileNotFoundException($"File not found: {fileName}. Searched in: {string.Join(", ", alternativePaths)}");
                }

                return filePath;
            });
        }

        public async Task<string> GetTempFileAsync(string fileName)
        {
            var sourceFile = await GetFilePathAsync(fileName);
            var tempDir = Path.GetTempPath();
            // A fresh GUID name keeps the original extension, e.g. report.docx becomes
            // <guid>.docx, so repeated calls for one file get separate copies.
            var tempFileName = $"{Guid.NewGuid()}{Path.GetExtension(fileName)}";
            var tempFilePath = Path.Combine(tempDir, tempFileName);

            // Copy file to temp location for processing
            await Task.Run(() => File.Copy(sourceFile, tempFilePath, true));

            // The caller owns the returned temp file, and nothing here deletes it.
            return tempFilePath;
        }

        public bool FileExists(string fileName)
        {
            try
            {
                // Checks only the primary data directory, not the fallbacks GetFilePathAsync
                // searches, so this can return false for a file that GetFilePathAsync would still
                // find. Any exception also becomes false.
                var filePath = Path.Combine(_dataDirectory, fileName);
                return File.Exists(filePath);
            }
            catch
            {
                return false;
            }
        }

        public string DataDirectory => _dataDirectory;
    }
}
