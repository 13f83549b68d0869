/*
 * Adds eleven building items, one recipe for each and a single tech that unlocks those recipes to
 * the game's prototype sets in LDB. ApplyConfiguredIds, when used, must run before Inject: it
 * validates the item and tech ids and stores them for Inject and for the public id getters. Inject
 * copies each base building's item and its PrefabDesc, gives the copy a new id and name, and
 * adjusts a few fields. Nothing is appended until every check passes, so a failure leaves LDB
 * untouched and records the reason in LastError. Names, BaseIds and ids are parallel arrays
 * indexed by building.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DSPEasyBuildings.Config;

namespace DSPEasyBuildings.Protos
{
    /// <summary>把 11 个超级建筑（物品、配方）和解锁它们的科技注入 LDB。
    /// 物品 ID 与科技 ID 来自配置；配置出错或 ID 已被占用时不注入。</summary>
    public static class ProtoInjector
    {
        /// <summary>物品名（与配置的键一致），顺序即配置顺序。</summary>
        private static readonly string[] Names =
        {
            "超级采矿机", "超级制造机", "远程充电桩", "超级发电机", "超级炮台", "超级传送带",
            "超级分拣器", "超级研究站", "超级黑箱超市", "超级电磁-火箭发射器", "太空超级防卫站",
        };

        /// <summary>每个物品复制的原版建筑：物流站、制造台 Mk.III、无线输电塔、地热电站、激光炮台、
        /// 传送带 MK.III、分拣器 MK.III、矩阵研究站、物流站、物流站、等离子炮台。</summary>
        private static readonly int[] BaseIds = { 2103, 2305, 2202, 2213, 3002, 2003, 2013, 2901, 2103, 2103, 3004 };

        /// <summary>
        /// These are the defaults, used until ApplyConfiguredIds succeeds. Entry i belongs to
        /// Names[i] and BaseIds[i], so the three arrays must keep the same order and length.
        /// </summary>
        private static int[] ids = { 11500, 11501, 11502, 11503, 11504, 11505, 11506, 11507, 11508, 11509, 11510 };
        private static int techId = 1999;

        /// <summary>
        /// These getters read ids on each call, so after ApplyConfiguredIds they return the
        /// configured values; for example, SuperLab is whatever id sat at index 7 of the configured
        /// list.
        /// </summary>
        public static int SuperMiner => ids[0];
        public static int SuperAssembler => ids[1];
        public static int RemoteCharger => ids[2];
        public static int SuperGenerator => ids[3];
        public static int SuperTurret => ids[4];
        public static int SuperBelt => ids[5];
        public static int SuperSorter => ids[6];
        public static int SuperLab => ids[7];
        public static int SuperBlackbox => ids[8];
        public static int SuperEjector => ids[9];
        public static int SuperDefenseStation => ids[10];

        public static readonly int[] MatrixIds = { 6001, 6002, 6003, 6004, 6005, 6006 };
        public const int SailItemId = 1501;
        public const int RocketItemId = 1503;

        public static bool Injected { get; private set; }
        public static string LastError { get; private set; }
        public static TechProto tech;
        public static RecipeProto[] recipes = new RecipeProto[0];

        /// <summary>检查配置给出的 ID（科技 1000-1999，物品 1-11999，互不重复），不合法时抛出。</summary>
        public static void ApplyConfiguredIds(int[] itemIds, int techId)
        {
            // Every check runs before ids or techId is assigned. A bad list such as {11500, 11500,
            // ...} throws at its second entry and leaves the previous ids in force.
            if (itemIds == null || itemIds.Length != Names.Length)
                throw new ArgumentException($"物品 ID 需要 {Names.Length} 个");
            if (techId < 1000 || techId > 1999)
                throw new ArgumentOutOfRangeException(nameof(techId), $"科技 ID {techId} 不在 1000-1999");
            var seen = new HashSet<int>();
            for (var i = 0; i < itemIds.Length; i++)
            {
                if (itemIds[i] < 1 || itemIds[i] > 11999)
                    throw new ArgumentOutOfRangeException(nameof(itemIds), $"「{Names[i]}」的物品 ID {itemIds[i]} 不在 1-11999");
                if (!seen.Add(itemIds[i]))
                    throw new ArgumentException($"物品 ID {itemIds[i]} 重复");
            }
            // A copy is stored, so later changes to the caller's array do not move the ids.
            ids = (int[])itemIds.Clone();
            ProtoInjector.techId = techId;
        }

        /// <summary>注入一次；配置出错或 ID 已被占用时记下 LastError，什么也不加。</summary>
        public static void Inject()
        {
            // A second call after success does nothing. A failed call leaves Injected false, so
            // Inject can be retried, and LastError is cleared first.
            if (Injected) return;
            LastError = null;
            if (BuildingsConfig.Error != null) { LastError = "配置无效：" + BuildingsConfig.Error; return; }
            foreach (var id in ids)
            {
                // Recipes reuse the item ids, so each id must be free in both sets.
                if (LDB.items.Exist(id) || LDB.recipes.Exist(id)) { LastError = $"ID {id} 已被占用（物品或配方）"; return; }
            }
            if (LDB.techs.Exist(techId)) { LastError = $"科技 ID {techId} 已被占用"; return; }
            var items = new ItemProto[ids.Length];
            var made = new RecipeProto[ids.Length];
            for (var i = 0; i < ids.Length; i++)
            {
                var baseItem = LDB.items.Select(BaseIds[i]);
                // Every failure returns before anything is appended, so LDB, tech and recipes stay
                // unchanged.
                if (baseItem?.prefabDesc == null) { LastError = $"找不到原版建筑 {BaseIds[i]}"; return; }
                // Copy is shallow, so prefabDesc would still be shared with the base building. It
                // is copied on its own below, so the changes after the loop touch only the new
                // items.
                items[i] = Copy(baseItem);
                items[i].ID = ids[i];
                items[i].Name = Names[i];
                items[i].CanBuild = true;
                items[i].prefabDesc = Copy(baseItem.prefabDesc);
                // Each recipe turns one base building item into one super building item.
                made[i] = new RecipeProto
                {
                    ID = ids[i], Name = Names[i], Type = ERecipeType.Assemble, TimeSpend = 60,
                    Items = new[] { BaseIds[i] }, ItemCounts = new[] { 1 }, Results = new[] { ids[i] }, ResultCounts = new[] { 1 },
                };
            }
            // Indexes 0 and 8, the miner and the black box, both copy the logistics station.
            // Math.Max keeps a larger drone count if the base already has one.
            var station = new[] { items[0].prefabDesc, items[8].prefabDesc };
            foreach (var desc in station)
            {
                desc.stationMaxItemKinds = 12;
                desc.stationMaxDroneCount = Math.Max(desc.stationMaxDroneCount, 50);
            }
            // Index 3 is the generator and index 5 the belt.
            items[3].prefabDesc.genEnergyPerTick = 1000000L;
            items[5].prefabDesc.beltSpeed = 10;
            // The tech unlocks every new recipe; because recipe ids equal item ids, this is the
            // same list as the configured item ids.
            tech = new TechProto { ID = techId, Name = "改版建筑", UnlockRecipes = Array.ConvertAll(made, r => r.ID) };
            recipes = made;
            // Items, recipes and the tech are appended only here, after every check has passed.
            Append(LDB.items, items);
            Append(LDB.recipes, made);
            Append(LDB.techs, new[] { tech });
            Injected = true;
            Plugin.Log.LogInfo($"[EasyBuildings] 已注入 {items.Length} 个建筑、{made.Length} 条配方与科技 {techId}");
        }

        /// <summary>
        /// Calls object.MemberwiseClone through reflection because that method is protected. The
        /// result is a shallow copy whose reference fields still point at the source's objects.
        /// </summary>
        private static T Copy<T>(T source) where T : class
            => (T)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(source, null);

        /// <summary>
        /// Builds a new array with the existing protos first and the added ones after them, so 300
        /// entries plus 11 gives 311. It swaps that array in and only then calls
        /// OnAfterDeserialize, so the set sees the full array.
        /// </summary>
        private static void Append<T>(ProtoSet<T> set, T[] added) where T : Proto
        {
            var all = new T[set.dataArray.Length + added.Length];
            set.dataArray.CopyTo(all, 0);
            added.CopyTo(all, set.dataArray.Length);
            set.dataArray = all;
            set.OnAfterDeserialize();
        }
    }
}
