// Stand-in for the DSPEasy.Framework assembly (save chunks), which cannot be had here: a small
// working replacement written from its callers.
using System.Collections.Generic;
using System.IO;

namespace DSPEasy.Framework.Save
{
    /// <summary>
    /// The non-generic face of a chunk, so that ModSave can keep chunks of any value type in one
    /// list.
    /// </summary>
    public abstract class StateChunk
    {
        public abstract string Id { get; }
        public abstract int Version { get; }

        internal abstract int Count { get; }
        internal abstract void WritePayload(BinaryWriter w);
        internal abstract void ReadPayload(BinaryReader r, int version);
    }

    /// <summary>
    /// A save chunk over a dictionary of per-entity values, kept by reference. Payload: count, then
    /// key (long) and value per entry.
    /// </summary>
    public abstract class EntityStateChunk<T> : StateChunk
    {
        private readonly Dictionary<long, T> map;

        protected EntityStateChunk(Dictionary<long, T> map)
        {
            this.map = map;
        }

        protected abstract void WriteValue(BinaryWriter w, T value);
        protected abstract T ReadValue(BinaryReader r, int version);

        internal override int Count => map.Count;

        internal override void WritePayload(BinaryWriter w)
        {
            w.Write(map.Count);
            foreach (KeyValuePair<long, T> kv in map)
            {
                w.Write(kv.Key);
                WriteValue(w, kv.Value);
            }
        }

        internal override void ReadPayload(BinaryReader r, int version)
        {
            map.Clear();
            int count = r.ReadInt32();
            // Each entry holds at least its 8-byte key, so a count the remaining bytes cannot hold
            // marks a corrupt payload.
            long left = r.BaseStream.Length - r.BaseStream.Position;
            if (count < 0 || count > left / 8)
            {
                throw new InvalidDataException($"区块 {Id} 条目数非法：{count}");
            }
            for (int i = 0; i < count; i++)
            {
                long key = r.ReadInt64();
                map[key] = ReadValue(r, version);
            }
        }
    }
}
