/*
 * Persists a CompactFileIndex to one binary file in a "data" folder under the application base
 * directory and restores it. The layout is a magic constant, a version, the record count, the
 * scanned volume names, then the folder and name string pools, then fixed-size FileRecord blobs
 * copied through marshalling. Saving writes to a temporary file and moves it over the cache.
 * Loading rebuilds the two StringPools in stored order and hands them with the records to
 * LoadFromRecords. GetCacheInfo reads only the header, and a single shared instance is reached
 * through Instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace LanriVik.Services
{
    /// <summary>
    /// 二进制索引缓存 — 快速读写文件索引到磁盘
    /// 格式：
    ///   文件头: "SNAP" (4 bytes) + 版本号 (4 bytes) + 记录条数 (4 bytes)
    ///   已扫描卷列表 + 字符串池区（目录池、文件名池）
    ///   记录区: sizeof(FileRecord) × 记录数 (二进制直接写入)
    /// </summary>
    public class IndexCacheService
    {
        /// <summary>
        /// This is the first value read on load; any other value makes the load return false.
        /// </summary>
        private const uint FORMAT_MAGIC = 0x50414E53;
        /// <summary>
        /// A change to FileRecord's layout or to section order needs a new value here, so older
        /// files are rejected instead of misread.
        /// </summary>
        private const int FORMAT_VERSION = 1;

        private static readonly string CacheDir = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "data");

        private static readonly string CacheFile = Path.Combine(CacheDir, "index_cache.bin");

        /// <summary>
        /// Lazy creates the single instance on first access to Instance.
        /// </summary>
        private static readonly Lazy<IndexCacheService> _instance =
            new Lazy<IndexCacheService>(() => new IndexCacheService());

        /// <summary>单例实例</summary>
        public static IndexCacheService Instance => _instance.Value;

        // ==================== 缓存存在性检查 ====================

        /// <summary>
        /// 检查是否存在有效缓存
        /// </summary>
        public bool CacheExists()
        {
            // Only the file's presence is checked, not whether its header or contents are
            // readable.
            return File.Exists(CacheFile);
        }

        // ==================== 二进制读写 ====================

        /// <summary>
        /// 从二进制缓存加载索引（快速恢复）
        /// </summary>
        public bool LoadBinaryCache(CompactFileIndex index)
        {
            // Any exception, including EndOfStreamException from a file cut short inside the
            // string sections, is reported as false.
            try
            {
                if (!File.Exists(CacheFile))
                    return false;

                using var fs = new FileStream(CacheFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var reader = new BinaryReader(fs);

                // 读取魔数
                uint magic = reader.ReadUInt32();
                if (magic != FORMAT_MAGIC) return false;

                // 读取版本
                int version = reader.ReadInt32();
                if (version != FORMAT_VERSION) return false;

                // 读取记录数
                int recordCount = reader.ReadInt32();

                // 读取已扫描卷列表
                int scannedVolCount = reader.ReadInt32();
                for (int i = 0; i < scannedVolCount; i++)
                {
                    // ReadString reads the length-prefixed form written by
                    // BinaryWriter.Write(string) in SaveBinaryCache.
                    index.ScannedVolumes.Add(reader.ReadString());
                }

                // 读取字符串池
                int foldersCount = reader.ReadInt32();
                // Strings are re-added in the order SaveBinaryCache wrote them, from pool index 0
                // upward.
                var foldersPool = new StringPool();
                for (int i = 0; i < foldersCount; i++)
                {
                    foldersPool.GetOrAdd(reader.ReadString());
                }

                int namesCount = reader.ReadInt32();
                var namesPool = new StringPool();
                for (int i = 0; i < namesCount; i++)
                {
                    namesPool.GetOrAdd(reader.ReadString());
                }

                // 读取记录
                int recordSize = Marshal.SizeOf<FileRecord>();
                // recordCount comes straight from the header; a negative value throws here and
                // becomes false.
                FileRecord[] records = new FileRecord[recordCount];
                for (int i = 0; i < recordCount; i++)
                {
                    byte[] recordBytes = reader.ReadBytes(recordSize);
                    // A file cut short inside the record area is not a usable cache.
                    if (recordBytes.Length < recordSize) return false;
                    // Pinning fixes the buffer's address while PtrToStructure copies from it, and
                    // the handle is freed in finally even if the copy throws.
                    var handle = GCHandle.Alloc(recordBytes, GCHandleType.Pinned);
                    try
                    {
                        records[i] = Marshal.PtrToStructure<FileRecord>(handle.AddrOfPinnedObject());
                    }
                    finally
                    {
                        handle.Free();
                    }
                }

                // 批量加载
                index.LoadFromRecords(records, foldersPool, namesPool);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 保存索引到二进制缓存
        /// </summary>
        public bool SaveBinaryCache(CompactFileIndex index)
        {
            try
            {
                Directory.CreateDirectory(CacheDir);

                // Writing to a side file leaves the previous cache untouched if the write fails
                // partway.
                string tempFile = CacheFile + ".tmp";

                // The using blocks close the temporary file before it is moved over the cache
                // file.
                using (var fs = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var writer = new BinaryWriter(fs))
                {
                    // The records are fetched once, before the header, so the count written
                    // matches the records that follow.
                    var records = index.GetRecords();

                    // 写入魔数
                    writer.Write(FORMAT_MAGIC);

                    // 写入版本
                    writer.Write(FORMAT_VERSION);

                    // 写入记录数
                    writer.Write(records.Length);

                    // 写入已扫描卷列表
                    writer.Write(index.ScannedVolumes.Count);
                    foreach (var vol in index.ScannedVolumes)
                    {
                        writer.Write(vol);
                    }

                    // 写入字符串池引用（通过 GetString 遍历）
                    var allFolders = GetAllStringsFromPool(index.Folders);
                    writer.Write(allFolders.Count);
                    foreach (var folder in allFolders)
                    {
                        // Null entries are stored as empty strings, because
                        // BinaryWriter.Write(string) throws on null.
                        writer.Write(folder ?? "");
                    }

                    var allNames = GetAllStringsFromPool(index.Names);
                    writer.Write(allNames.Count);
                    foreach (var name in allNames)
                    {
                        writer.Write(name ?? "");
                    }

                    // 写入记录（直接写入结构体的二进制表示）
                    byte[] recordBuf = new byte[Marshal.SizeOf<FileRecord>()];
                    foreach (var record in records)
                    {
                        // One buffer is reused for every record; it is pinned only for the
                        // StructureToPtr copy and then written whole, so each record occupies
                        // exactly Marshal.SizeOf<FileRecord>() bytes.
                        var handle = GCHandle.Alloc(recordBuf, GCHandleType.Pinned);
                        try
                        {
                            Marshal.StructureToPtr(record, handle.AddrOfPinnedObject(), false);
                        }
                        finally
                        {
                            handle.Free();
                        }
                        writer.Write(recordBuf);
                    }
                }

                // 原子替换
                File.Move(tempFile, CacheFile, overwrite: true);
                return true;
            }
            catch (Exception)
            {
                // 清理临时文件
                try { File.Delete(CacheFile + ".tmp"); } catch { }
                return false;
            }
        }

        /// <summary>
        /// 从字符串池按索引顺序取出所有字符串
        /// </summary>
        private static List<string> GetAllStringsFromPool(StringPool pool)
        {
            // Pool ids are read from 0 to Count - 1, so list position equals pool id.
            var result = new List<string>(pool.Count);
            for (int i = 0; i < pool.Count; i++)
            {
                result.Add(pool.GetString((uint)i));
            }
            return result;
        }

        // ==================== 缓存信息 ====================

        /// <summary>
        /// 获取缓存文件信息
        /// </summary>
        public (double sizeMb, int recordCount, DateTime lastModified) GetCacheInfo()
        {
            // Only the header is parsed, to get the record count without loading the records.
            // Example: a 5,242,880-byte file reports 5.0 MB. A missing or unreadable file gives
            // zeros and DateTime.MinValue.
            try
            {
                if (!File.Exists(CacheFile))
                    return (0, 0, DateTime.MinValue);

                var fi = new FileInfo(CacheFile);
                double sizeMb = fi.Length / 1024.0 / 1024.0;

                // 读取记录数
                using var fs = new FileStream(CacheFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var reader = new BinaryReader(fs);
                reader.ReadUInt32(); // magic
                reader.ReadInt32();  // version
                int recordCount = reader.ReadInt32();

                return (sizeMb, recordCount, fi.LastWriteTime);
            }
            catch
            {
                return (0, 0, DateTime.MinValue);
            }
        }

        // ==================== 清除缓存 ====================

        /// <summary>
        /// 删除缓存文件
        /// </summary>
        public void ClearCache()
        {
            try
            {
                // Errors are swallowed, so a locked file stays in place with no signal to the
                // caller.
                if (File.Exists(CacheFile))
                    File.Delete(CacheFile);

                // 同时清理旧的 JSON 缓存
                string jsonCacheFile = Path.Combine(CacheDir, "index_cache.json");
                if (File.Exists(jsonCacheFile))
                    File.Delete(jsonCacheFile);
            }
            catch { }
        }

        /// <summary>当前缓存目录路径（供设置页显示）</summary>
        public string CacheDirectory => CacheDir;
    }
}
