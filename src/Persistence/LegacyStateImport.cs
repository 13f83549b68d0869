/*
 * Moves state that older saves packed into vanilla entity and station fields into the GameState
 * maps, then sets those fields back to prefab or fixed values. Run walks every factory.
 * ImportFactory decodes each entity's animation working_length and prepare_length as raw bit
 * patterns. ImportStations decodes blackbox settings spread across three station fields. A field
 * is reset only after its data has been read, and entities without a recognised marker are left as
 * they are.
 */
using System;
using DSPEasyBuildings.Buildings;
using DSPEasyBuildings.Protos;

namespace DSPEasyBuildings.Persistence;

// 0.2.4 把超采/炮塔/黑箱/弹射器/防卫站状态塞在载体字段里。0.2.5 起只放原版字段；
// 这里为旧存档一次性导入旧索引并还原为原版默认值，旧字段不再解释。
internal static class LegacyStateImport
{
    /// <summary>
    /// Each mark is compared with the high 16 bits of working_length's bit pattern; the low 16 bits
    /// hold the payload.
    /// </summary>
    private const int MinerMark = 19291, TurretMark = 19034, BlackboxMark = 19548, EjectorMark = 23130;
    private const int DefenseMark = 19035;
    /// <summary>
    /// Only this bit is tested in a blackbox's prepare_length to decide whether it carries a
    /// machine slot; machine slots belong to blackboxes alone.
    /// </summary>
    private const int MachineMark = 0x40000000;
    /// <summary>
    /// Must equal warperMaxCount shifted right by 16 for a station to be decoded.
    /// </summary>
    private const int CfgMagic = 19266;

    public static void Run()
    {
        var data = GameMain.data;
        if (data == null || data.factories == null) return;
        int restored = 0, restoredStations = 0;
        for (int fi = 0; fi < data.factories.Length; fi++)
        {
            var factory = data.factories[fi];
            if (factory == null) continue;
            restored += ImportFactory(factory);
            restoredStations += ImportStations(factory);
        }
        if (restored > 0 || restoredStations > 0)
            Plugin.Log.LogInfo($"旧存档载体迁移完成：建筑 {restored} 项，黑箱设置 {restoredStations} 项；载体已还原为原版默认值。");
    }

    private static int ImportFactory(PlanetFactory factory)
    {
        // Both pools are walked up to the shorter length, starting at id 1.
        if (factory.entityPool == null || factory.entityAnimPool == null) return 0;
        int restored = 0;
        int n = Math.Min(factory.entityPool.Length, factory.entityAnimPool.Length);
        for (int id = 1; id < n; id++)
        {
            var entity = factory.entityPool[id];
            // Slots whose id does not match their index are treated as unused.
            if (entity.id != id || entity.protoId <= 0) continue;
            var anim = factory.entityAnimPool[id];
            // GetBytes then ToInt32 reinterprets the float's bits as an int with no numeric
            // conversion, so the stored pattern survives intact.
            int packed = BitConverter.ToInt32(BitConverter.GetBytes(anim.working_length), 0);
            ushort magic = (ushort)((packed >> 16) & 0xFFFF);
            bool changed = false;
            switch (magic)
            {
                case MinerMark:
                    // The rate is the low 12 bits clamped to 50–300: a stored 20 becomes 50 and
                    // 4000 becomes 300.
                    int rate = packed & 0xFFF;
                    if (rate < 50) rate = 50;
                    if (rate > 300) rate = 300;
                    GameState.MinerRates[GameState.Key(factory, id)] = rate;
                    changed = true;
                    break;
                case TurretMark:
                    var turret = new BuildingLogic.TurretConfig
                    {
                        RangeAU = (packed & 0xFF) / 10f,
                        AttackRelay = ((packed >> 8) & 1) != 0,
                        AttackSpace = ((packed >> 9) & 1) != 0,
                    };
                    // The range comes from the low 8 bits in tenths of an AU, so at most 25.5, and
                    // is then capped at 15; bits 8 and 9 hold the relay and space flags.
                    if (turret.RangeAU > 15f) turret.RangeAU = 15f;
                    GameState.Turrets[GameState.Key(factory, id)] = turret;
                    changed = true;
                    break;
                case BlackboxMark:
                    // A zero target is not stored, but the fields are still reset.
                    int target = packed & 0xFFFF;
                    if (target > 0) GameState.BlackboxTargets[GameState.Key(factory, id)] = target;
                    changed = true;
                    break;
                case EjectorMark:
                    // Only the low two bits are kept, giving 0–3.
                    GameState.Ejectors[GameState.Key(factory, id)] = packed & 3;
                    changed = true;
                    break;
                case DefenseMark:
                    var defense = new BuildingLogic.DefenseConfig
                    {
                        AttackRelay = ((packed >> 8) & 1) != 0,
                        AttackSpace = ((packed >> 9) & 1) != 0,
                    };
                    GameState.Defenses[GameState.Key(factory, id)] = defense;
                    changed = true;
                    break;
            }
            int machinePacked = BitConverter.ToInt32(BitConverter.GetBytes(anim.prepare_length), 0);
            // Read independently of the working_length case, so one entity can yield both a marked
            // value and a machine slot.
            if ((machinePacked & MachineMark) != 0 && entity.protoId == ProtoInjector.SuperBlackbox)
            {
                int machineItem = machinePacked & 0xFFFF;
                // The item is the low 16 bits and the count is bits 16–20 (0–31); an empty item or
                // count is dropped, but the fields are still reset.
                int machineCount = (machinePacked >> 16) & 31;
                if (machineItem > 0 && machineCount > 0)
                    GameState.Machines[GameState.Key(factory, id)] = new MachineSlot { ItemId = machineItem, Count = machineCount };
                changed = true;
            }
            // Counted once per entity, however many values it yielded.
            if (changed) { RestoreAnim(factory, id, entity.protoId); restored++; }
        }
        return restored;
    }

    /// <summary>
    /// When the item or its prefab is not found, both fields keep their packed values.
    /// </summary>
    private static void RestoreAnim(PlanetFactory factory, int entityId, int protoId)
    {
        var proto = LDB.items.Select(protoId);
        var prefab = proto == null ? null : proto.prefabDesc;
        if (prefab == null) return;
        factory.entityAnimPool[entityId].working_length = prefab.anim_working_length;
        factory.entityAnimPool[entityId].prepare_length = prefab.anim_prepare_length;
    }

    private static int ImportStations(PlanetFactory factory)
    {
        if (factory.transport == null || factory.transport.stationPool == null) return 0;
        int restored = 0;
        var pool = factory.transport.stationPool;
        for (int index = 0; index < pool.Length; index++)
        {
            var st = pool[index];
            if (st == null || st.id != index || (st.warperMaxCount >> 16) != CfgMagic) continue;
            ReadStationSettings(st, factory);
            // These four resets happen even when ReadStationSettings rejects the header and stores
            // nothing.
            st.warperMaxCount = 0;
            st.deliveryShips = 100;
            st.tripRangeShips = 2.4e10;
            st.warpEnableDist = 480000d;
            restored++;
        }
        return restored;
    }

    // 解旧槽位：deliveryShips 为 bit0-31，tripRangeShips 为 bit32-95，warpEnableDist 为 bit96-159；每项 18 位。
    private static void ReadStationSettings(StationComponent st, PlanetFactory factory)
    {
        // Header: bits 0–7 are the slot count (must be 1 or 2), bits 8–10 are the states (bit 0
        // WorkOn, bit 1 LogisticsOn), and bits 11–15 are the entry count (at most 8).
        int opts = st.warperMaxCount;
        int slots = opts & 0xFF;
        int states = (opts >> 8) & 0x7;
        int enabledCount = (opts >> 11) & 0x1F;
        if (slots < 1 || slots > 2 || enabledCount > 8) return;
        var s = new BuildingLogic.BlackboxSettings { WorkOn = (states & 1) != 0, LogisticsOn = (states & 2) != 0 };
        for (int i = 0; i < enabledCount; i++)
        {
            // Entry i spans 18 bits from i*18. Its low 14 bits are the item, bits 14–16 the recipe
            // choice, and bit 17 marks a raw item. Entry 2 starts at bit 36, inside
            // tripRangeShips.
            ulong f = GetBits(st, i * 18, 18);
            int item = (int)(f & 0x3FFF);
            if (item <= 0) continue;
            if (((f >> 17) & 1UL) != 0) s.Raw.Add(item);
            else s.RecipeChoice[item] = (int)((f >> 14) & 0x7);
        }
        s.Rehash();
        GameState.Blackboxes[GameState.Key(factory, st.entityId)] = s;
    }

    private static ulong GetBits(StationComponent st, int bit, int length)
    {
        // The doubles are read as IEEE bit patterns. Bits are copied one at a time so an entry can
        // straddle two fields: entry 1 takes 14 bits from deliveryShips and 4 from tripRangeShips.
        uint lo = (uint)st.deliveryShips;
        ulong mid = (ulong)BitConverter.DoubleToInt64Bits(st.tripRangeShips);
        ulong hi = (ulong)BitConverter.DoubleToInt64Bits(st.warpEnableDist);
        ulong value = 0;
        for (int j = 0; j < length; j++)
        {
            int p = bit + j;
            ulong bitValue = p < 32 ? (lo >> p) & 1UL
                        : p < 96 ? (mid >> (p - 32)) & 1UL
                        : (hi >> (p - 96)) & 1UL;
            value |= bitValue << j;
        }
        return value;
    }
}
