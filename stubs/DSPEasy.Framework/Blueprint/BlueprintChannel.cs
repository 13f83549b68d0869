// Stand-in for the DSPEasy.Framework assembly (blueprint channel), which cannot be had here: a
// small working replacement written from its callers.
using System;
using System.Collections.Generic;
using System.IO;

namespace DSPEasy.Framework.Blueprint
{
    /// <summary>
    /// Carries per-building parameters through blueprint copy and paste.
    /// Parameter bytes: prototype id (int32), provider version (int32), provider payload.
    /// </summary>
    public static class BlueprintChannel
    {
        public static Action<string> LogWarn;

        private static readonly List<IBlueprintProvider> Providers = new List<IBlueprintProvider>();

        public static void Register(IBlueprintProvider provider)
        {
            Providers.Add(provider);
        }

        /// <summary>Looked up at call time, because the prototype ids come from the config.</summary>
        private static IBlueprintProvider Find(int protoId)
        {
            foreach (IBlueprintProvider p in Providers)
            {
                if (p.ProtoId == protoId)
                {
                    return p;
                }
            }
            return null;
        }

        /// <summary>The parameters of a copied building; null when it has no provider or it fails.</summary>
        public static byte[] CopyBuilding(PlanetFactory factory, int entityId)
        {
            int protoId = factory.entityPool[entityId].protoId;
            IBlueprintProvider provider = Find(protoId);
            if (provider == null)
            {
                return null;
            }
            try
            {
                var ms = new MemoryStream();
                using (var w = new BinaryWriter(ms))
                {
                    w.Write(protoId);
                    w.Write(provider.Version);
                    provider.Write(factory, entityId, w);
                }
                return ms.ToArray();
            }
            catch (Exception e)
            {
                LogWarn?.Invoke($"蓝图复制参数失败（建筑 {protoId}）：{e.Message}");
                return null;
            }
        }

        /// <summary>Hands copied parameters to the provider of the pasted building; false on any mismatch or failure.</summary>
        public static bool PasteBuilding(PlanetFactory factory, int entityId, byte[] parameters)
        {
            if (parameters == null || parameters.Length < 8)
            {
                LogWarn?.Invoke("蓝图参数缺失或过短");
                return false;
            }
            int protoId = factory.entityPool[entityId].protoId;
            using (var r = new BinaryReader(new MemoryStream(parameters)))
            {
                int savedProto = r.ReadInt32();
                int version = r.ReadInt32();
                if (savedProto != protoId)
                {
                    LogWarn?.Invoke($"蓝图参数属于建筑 {savedProto}，粘贴目标是 {protoId}");
                    return false;
                }
                IBlueprintProvider provider = Find(protoId);
                if (provider == null)
                {
                    LogWarn?.Invoke($"建筑 {protoId} 没有蓝图参数处理者");
                    return false;
                }
                if (version > provider.Version)
                {
                    LogWarn?.Invoke($"建筑 {protoId} 的蓝图参数版本 {version} 高于当前 {provider.Version}");
                    return false;
                }
                try
                {
                    provider.Read(factory, entityId, r, version);
                }
                catch (Exception e)
                {
                    LogWarn?.Invoke($"蓝图粘贴参数失败（建筑 {protoId}）：{e.Message}");
                    return false;
                }
            }
            return true;
        }
    }
}
