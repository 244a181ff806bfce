/*
 * Compresses and decompresses data in two ways: whole byte arrays as GZip in memory, and archives
 * on disk. The UnZip, Zip and ReadZipFile methods use SharpZipLib's sequential zip streams.
 * UnCompress and ReadCompressedFile use SharpCompress's ArchiveFactory, which detects the archive
 * format itself. The static constructor runs before any method and fixes the code page that
 * SharpZipLib uses for entry names.
 */
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;
using System.IO.Compression;
using System.Text;
using SharpZipLib = ICSharpCode.SharpZipLib.Zip;

namespace RenreZa.Compress;

public class ZipUtil
{
    [Obsolete]
    static ZipUtil()
    {
        // The provider has to be registered first, or GetEncoding("GBK") would fail on .NET Core,
        // which has no code-page encodings built in.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Entry names are read and written with the GBK code page from here on, for every
        // SharpZipLib stream in the process.
        SharpZipLib.ZipStrings.CodePage = Encoding.GetEncoding("GBK").CodePage;
    }

    public static byte[] Zip(byte[] inBytes)
    {
        using (MemoryStream m = new MemoryStream())
        {
            // leaveOpen is true so m stays usable; disposing the GZip stream at the end of this
            // block flushes the final compressed block, which is why ToArray comes after it.
            using (GZipStream z = new GZipStream(m, CompressionMode.Compress, true))
            {
                z.Write(inBytes, 0, inBytes.Length);
            }
            return m.ToArray();
        }
    }

    public static byte[] Unzip(byte[] inBytes)
    {
        using (MemoryStream outBuffer = new MemoryStream())
        {
            using (System.IO.Compression.GZipStream zip = new System.IO.Compression.GZipStream(new MemoryStream(inBytes), System.IO.Compression.CompressionMode.Decompress))
            {
                byte[] block = new byte[4096];
                int byteCount;
                do
                {
                    // Read returns 0 only at the end of the stream; that last zero-length Write
                    // does nothing and ends the loop.
                    byteCount = zip.Read(block, 0, block.Length);
                    outBuffer.Write(block, 0, byteCount);
                }
                while (byteCount > 0);
            }

            return outBuffer.ToArray();
        }
    }

    public static void UnZip(string zipFile, string dir, string? password = null)
    {
        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        using (FileStream fs = new FileStream(zipFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (SharpZipLib.ZipInputStream zipStream = new SharpZipLib.ZipInputStream(fs) { Password = password })
        {
            // Entries are read in order, one at a time; Read on zipStream returns the data of the
            // current entry only.
            while (zipStream.GetNextEntry() is SharpZipLib.ZipEntry itemZip)
            {
                if (itemZip.IsDirectory || string.IsNullOrEmpty(itemZip.Name))
                {
                    continue;
                }
                // Entries whose resolved path falls outside dir get null here and are skipped
                // without being written.
                string? itemPath = GetEntryPath(dir, itemZip.Name);
                if (itemPath == null)
                {
                    continue;
                }
                string? itemDir = Path.GetDirectoryName(itemZip.Name);
                string? itemFile = Path.GetFileName(itemZip.Name);
                if (!string.IsNullOrEmpty(itemDir))
                {
                    // The directory is taken from the resolved itemPath, not from the raw entry
                    // name, so it always lies under dir.
                    Directory.CreateDirectory(Path.GetDirectoryName(itemPath)!);
                }
                if (!string.IsNullOrEmpty(itemFile))
                {
                    using (FileStream outputStream = File.Create(itemPath))
                    {
                        byte[] block = new byte[4096];
                        int i;
                        do
                        {
                            i = zipStream.Read(block, 0, block.Length);
                            outputStream.Write(block, 0, i);
                        }
                        while (i > 0);
                    }
                }
            }
        }
    }

    private static string? GetEntryPath(string dir, string entryName)
    {
        // Resolves entryName against dir and returns the full path only if it starts with the root
        // plus a separator; for dir "out", "a/b.txt" gives "<root>/a/b.txt" and "../x.txt" gives
        // null.
        string root = Path.GetFullPath(dir);
        // The trailing separator stops a sibling such as "out2" from passing the prefix test for
        // "out".
        string rootWithSeparator = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(Path.Combine(root, entryName));
        return fullPath.StartsWith(rootWithSeparator, StringComparison.Ordinal) ? fullPath : null;
    }

    public static void Zip(string zipFile, string dir, string? password = null)
    {
        string[] files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
        using (FileStream fs = File.Create(zipFile))
        using (SharpZipLib.ZipOutputStream zipStream = new SharpZipLib.ZipOutputStream(fs) { Password = password })
        {
            foreach (string file in files)
            {
                // Entry names are paths relative to dir; for dir "C:\data" and file
                // "C:\data\sub\a.txt", this yields "\sub\a.txt" and the loop strips it to
                // "sub\a.txt".
                var itemZipFile = file.Substring(dir.Length);
                while (itemZipFile.StartsWith("\\") || itemZipFile.StartsWith("/"))
                {
                    itemZipFile = itemZipFile.Substring(1);
                }

                FileInfo fileInfo = new FileInfo(file);
                SharpZipLib.ZipEntry entry = new SharpZipLib.ZipEntry(itemZipFile)
                {
                    DateTime = fileInfo.LastWriteTime,
                    Size = fileInfo.Length
                };
                zipStream.PutNextEntry(entry);
                // Each file is read whole into memory before it is written to the entry.
                byte[] data = File.ReadAllBytes(file);
                zipStream.Write(data, 0, data.Length);
            }
        }
    }

    public static Stream ReadZipFile(string compressedFile, string filePath, string? password = null)
    {
        using (FileStream fs = new FileStream(compressedFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (SharpZipLib.ZipInputStream zipStream = new SharpZipLib.ZipInputStream(fs) { Password = password })
        {
            while (zipStream.GetNextEntry() is SharpZipLib.ZipEntry itemZip)
            {
                if (itemZip.IsDirectory)
                {
                    continue;
                }
                // Names are matched without regard to case, and the first non-directory entry that
                // matches is returned.
                if (string.Compare(itemZip.Name, filePath, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    MemoryStream outputStream = new MemoryStream();
                    byte[] block = new byte[4096];
                    int i;
                    do
                    {
                        i = zipStream.Read(block, 0, block.Length);
                        outputStream.Write(block, 0, i);
                    }
                    while (i > 0);
                    // The stream is rewound so the caller reads from the start; the caller owns
                    // and disposes it.
                    outputStream.Position = 0;
                    return outputStream;
                }
            }
        }
        // Returns null when no entry matches.
        return null!;
    }

    public static void UnCompress(string compressedFile, string dir, string? password = null)
    {
        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        using (FileStream fs = new FileStream(compressedFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            // A null password is passed as an empty string; ArchiveFactory picks the reader from
            // the stream contents.
            var archive = ArchiveFactory.Open(fs, new ReaderOptions { Password = password ?? "" });
            foreach (var entry in archive.Entries)
            {
                // Entry folders are recreated under dir, existing files are replaced, and
                // modification times are kept.
                entry.WriteToDirectory(dir, new ExtractionOptions
                {
                    ExtractFullPath = true,
                    Overwrite = true,
                    PreserveFileTime = true,
                });
            }
        }
    }

    public static Stream ReadCompressedFile(string compressedFile, string filePath, string? password = null)
    {
        using (FileStream fs = new FileStream(compressedFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            var archive = ArchiveFactory.Open(fs, new ReaderOptions { Password = password ?? "" });
            foreach (var entry in archive.Entries)
            {
                if (entry.IsDirectory)
                {
                    continue;
                }
                // Matches against the entry's Key, its path inside the archive, without regard to
                // case; a missing match returns null.
                if (string.Compare(entry.Key, filePath, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    MemoryStream outputStream = new MemoryStream();
                    entry.WriteTo(outputStream);
                    outputStream.Position = 0;
                    return outputStream;
                }
            }
        }
        return null!;
    }
}
