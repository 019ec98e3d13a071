/*
 * Packs named byte arrays into an in-memory zip archive and unpacks an archive back into a
 * dictionary or a single entry, always keyed by entry name. QuickCompress wraps one file on disk
 * through Compress, and ThreadedDecompress runs Decompress on a worker job, reading inData and
 * leaving the result in outData.
 */
using ExternalTools.Common.Thread;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace ExternalTools.Common.Tools {
    public static class ZipTools {
        public static byte[] Compress(Dictionary<string, byte[]> datasMemory) {
            using (var ms = new MemoryStream()) {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create)) {
                    foreach (var entry in datasMemory) {
                        using (var s = zip.CreateEntry(entry.Key).Open())
                        using (Stream ms2 = new MemoryStream(entry.Value))
                            ms2.CopyTo(s);
                    }
                }
                // The archive is read only after the ZipArchive using block ends, because
                // disposing it writes the central directory; MemoryStream.ToArray still works
                // after the stream is closed.
                return ms.ToArray();
            }
        }

        public static void QuickCompress(string sFilePath, string sZipFilePath) {
            FileInfo sFileInfo = new FileInfo(sFilePath);
            Dictionary<string, byte[]> datas = new Dictionary<string, byte[]>();

            // The entry is named with the bare file name, so the directory part of the path is not
            // stored in the archive.
            datas.Add(sFileInfo.Name, File.ReadAllBytes(sFilePath));

            byte[] datasCompressed = Compress(datas);

            // last write
            File.WriteAllBytes(sZipFilePath, datasCompressed);
        }

        public static Dictionary<string, byte[]> Decompress(byte[] datas) {
            Dictionary<string, byte[]> result = new Dictionary<string, byte[]>();

            using (var ms = new MemoryStream(datas)) {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Read)) {
                    foreach (var entry in zip.Entries) {
                        var key = entry.Name;
                        // Directory entries have an empty Name and are skipped; Name drops the
                        // folder path, so two entries with the same name in different folders make
                        // Add throw.
                        if (string.IsNullOrEmpty(key))
                            continue;
                        using (var stream = entry.Open())
                        using (var reader = new BinaryReader(stream)) {
                            // Length is the uncompressed size, cast to int to size the read.
                            var byteArray = reader.ReadBytes((int)entry.Length);
                            result.Add(key, byteArray);
                        }
                    }
                }
            }
            return result;
        }

        public static byte[] DecompressFile(string filename, byte[] datas) {
            using (var ms = new MemoryStream(datas)) {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Read)) {
                    foreach (var entry in zip.Entries) {
                        var key = entry.Name;
                        // Returns the first entry whose bare name matches, or null after the loop
                        // if none does.
                        if(filename == key)
                            using (var stream = entry.Open())
                            using (var reader = new BinaryReader(stream))
                                return reader.ReadBytes((int)entry.Length);
                    }
                }
            }
            return null;
        }

        public class ThreadedDecompress : ThreadedJob {
            public byte[] inData;
            public Dictionary<string, byte[]> outData;

            protected override void ThreadFunction() {
                // outData stays null until this call completes.
                outData = Decompress(inData);
            }
        }
    }
}
