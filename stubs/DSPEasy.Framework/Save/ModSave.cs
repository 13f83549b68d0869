// Stand-in for the DSPEasy.Framework assembly (save sidecar), which cannot be had here: a small
// working replacement written from its callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DSPEasy.Framework.Save
{
    /// <summary>
    /// Writes and reads the sidecar file beside a save: the chunks registered for a namespace.
    ///
    /// Sidecar layout (little-endian, strings as BinaryWriter writes them):
    /// "MSID" magic (4 bytes), format (int32 = 1), namespace (string), chunk count (int32);
    /// then per chunk: id (string), version (int32), payload length (int32), payload.
    /// </summary>
    public static class ModSave
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("MSID");
        private const int Format = 1;

        public static Action<string> LogInfo;
        public static Action<string> LogWarn;

        private static readonly Dictionary<string, List<StateChunk>> Chunks = new Dictionary<string, List<StateChunk>>();

        /// <summary>Adds a chunk to a namespace; a chunk with the same id replaces the earlier one.</summary>
        public static void Register(string ns, StateChunk chunk)
        {
            if (!Chunks.TryGetValue(ns, out List<StateChunk> list))
            {
                list = new List<StateChunk>();
                Chunks[ns] = list;
            }
            int at = list.FindIndex(c => c.Id == chunk.Id);
            if (at >= 0)
            {
                list[at] = chunk;
            }
            else
            {
                list.Add(chunk);
            }
        }

        public static string SavePathOf(string saveName) => GameConfig.gameSaveFolder + saveName + ".dsp";

        public static string SidecarPath(string savePath)
        {
            string stem = savePath.EndsWith(".dsp", StringComparison.OrdinalIgnoreCase)
                ? savePath.Substring(0, savePath.Length - 4)
                : savePath;
            return stem + ".mod.dat";
        }

        /// <summary>Writes the sidecar of the save with every chunk of the namespace.</summary>
        public static bool WriteForSaveName(string saveName, string ns)
        {
            if (string.IsNullOrEmpty(saveName) || !Chunks.TryGetValue(ns, out List<StateChunk> list))
            {
                return false;
            }
            // The whole file is built in memory first, so a failing chunk leaves no half-written file.
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, Encoding.UTF8, true))
            {
                w.Write(Magic);
                w.Write(Format);
                w.Write(ns);
                w.Write(list.Count);
                foreach (StateChunk chunk in list)
                {
                    var payload = new MemoryStream();
                    using (var pw = new BinaryWriter(payload, Encoding.UTF8, true))
                    {
                        chunk.WritePayload(pw);
                    }
                    w.Write(chunk.Id);
                    w.Write(chunk.Version);
                    w.Write((int)payload.Length);
                    w.Write(payload.GetBuffer(), 0, (int)payload.Length);
                }
            }
            File.WriteAllBytes(SidecarPath(SavePathOf(saveName)), ms.ToArray());
            return true;
        }

        /// <summary>
        /// Reads the sidecar of the save into the namespace's chunks; false when there is no
        /// sidecar. A corrupt file throws.
        /// </summary>
        public static bool ReadForSaveName(string saveName, string ns)
        {
            string path = SidecarPath(SavePathOf(saveName));
            if (!File.Exists(path))
            {
                return false;
            }
            Chunks.TryGetValue(ns, out List<StateChunk> list);
            byte[] data = File.ReadAllBytes(path);
            using (var r = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
            {
                byte[] magic = r.ReadBytes(Magic.Length);
                if (magic.Length != Magic.Length || !magic.AsSpan().SequenceEqual(Magic))
                {
                    throw new InvalidDataException("旁车文件头错误：" + path);
                }
                int format = r.ReadInt32();
                if (format != Format)
                {
                    throw new InvalidDataException("旁车格式未知：" + format);
                }
                string savedNs = r.ReadString();
                if (savedNs != ns)
                {
                    throw new InvalidDataException($"旁车命名空间不符：{savedNs}，应为 {ns}");
                }
                int count = r.ReadInt32();
                if (count < 0)
                {
                    throw new InvalidDataException("旁车区块数非法：" + count);
                }
                for (int i = 0; i < count; i++)
                {
                    string id = r.ReadString();
                    int version = r.ReadInt32();
                    int length = r.ReadInt32();
                    if (length < 0 || length > data.Length - r.BaseStream.Position)
                    {
                        throw new InvalidDataException($"旁车区块 {id} 长度越界：{length}");
                    }
                    byte[] payload = r.ReadBytes(length);
                    StateChunk chunk = list?.Find(c => c.Id == id);
                    if (chunk == null)
                    {
                        LogWarn?.Invoke($"旁车区块 {id} 未注册，已跳过");
                        continue;
                    }
                    if (version > chunk.Version)
                    {
                        LogWarn?.Invoke($"旁车区块 {id} 版本 {version} 高于当前 {chunk.Version}，已跳过");
                        continue;
                    }
                    try
                    {
                        using (var pr = new BinaryReader(new MemoryStream(payload), Encoding.UTF8))
                        {
                            chunk.ReadPayload(pr, version);
                        }
                    }
                    catch (Exception e)
                    {
                        throw new InvalidDataException($"旁车区块 {id} 读取失败：{e.Message}", e);
                    }
                }
            }
            LogInfo?.Invoke($"已读入模组存档旁车：{path}（{DescribeCounts(ns)}）");
            return true;
        }

        /// <summary>Each chunk id of the namespace with its entry count, e.g. "MINE=2, TURT=0".</summary>
        public static string DescribeCounts(string ns)
        {
            if (!Chunks.TryGetValue(ns, out List<StateChunk> list) || list.Count == 0)
            {
                return "无";
            }
            var parts = new List<string>();
            foreach (StateChunk chunk in list)
            {
                parts.Add(chunk.Id + "=" + chunk.Count);
            }
            return string.Join(", ", parts);
        }

        public static void DeleteSidecar(string savePath)
        {
            string path = SidecarPath(savePath);
            if (File.Exists(path))
            {
                File.Delete(path);
                LogInfo?.Invoke("已删除模组存档旁车：" + path);
            }
        }
    }
}
