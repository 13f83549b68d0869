// Stand-in for the game's enemies and combat (Assembly-CSharp): the space sector's enemy pool and
// hives, the skill system's combat stats, and damage that really lowers an enemy's hp.
using System;

public interface IPoolElement
{
    int ID { get; set; }
}

public class DataPool<T> where T : struct, IPoolElement
{
    public T[] buffer = new T[8];
    public int cursor = 1;

    public int Add(T item)
    {
        int id = cursor++;
        Pools.Fit(ref buffer, id);
        item.ID = id;
        buffer[id] = item;
        return id;
    }
}

public struct CombatStat : IPoolElement
{
    public int id, hp;
    public int ID { get => id; set => id = value; }
}

public struct EnemyUnitComponent : IPoolElement
{
    public int id, enemyId;
    public int ID { get => id; set => id = value; }
}

/// <summary>Stands for the hive's other building pools (cores, turrets, nodes and the rest).</summary>
public struct EnemyBuilderComponent : IPoolElement
{
    public int id, enemyId;
    public int ID { get => id; set => id = value; }
}

public struct EnemyData
{
    public int id, protoId, astroId, originAstroId, dfRelayId, combatStatId;
    public VectorLF3 pos;
    public bool isInvincible, isSpace;
    public byte stateFlags;
}

public struct CraftData
{
    public int id;
}

public class EnemyFormation
{
    /// <summary>Per port: 0 empty, 1 dormant, 2 deployed.</summary>
    public byte[] units;
    public int portCount, unitCount;
}

public class EnemyDFHiveSystem
{
    public StarData starData;
    public int hiveAstroId, rootEnemyId;
    public EnemyDFHiveSystem nextSibling;
    public EnemyFormation[] forms;
    public DataPool<EnemyUnitComponent> units = new DataPool<EnemyUnitComponent>();
    public DataPool<EnemyBuilderComponent> cores = new DataPool<EnemyBuilderComponent>(), turrets = new DataPool<EnemyBuilderComponent>(),
        gammas = new DataPool<EnemyBuilderComponent>(), nodes = new DataPool<EnemyBuilderComponent>(), connectors = new DataPool<EnemyBuilderComponent>(),
        replicators = new DataPool<EnemyBuilderComponent>(), builders = new DataPool<EnemyBuilderComponent>(), tinders = new DataPool<EnemyBuilderComponent>();

    /// <summary>Wakes a dormant unit of a formation port into a space enemy of this hive; returns its unit id.</summary>
    public int ActivateUnit(int formIndex, int portIndex, long time)
    {
        var form = forms[formIndex];
        if (form.units[portIndex] != 1) return 0;
        form.units[portIndex] = 2;
        var sector = GameMain.data.spaceSector;
        int eid = sector.enemyCursor++;
        Pools.Fit(ref sector.enemyPool, eid);
        sector.enemyPool[eid] = new EnemyData
        {
            id = eid, protoId = 8111 + formIndex % 3, astroId = hiveAstroId, originAstroId = hiveAstroId, isSpace = true, stateFlags = 0x80,
            combatStatId = GameMain.data.spaceSector.skillSystem.combatStats.Add(new CombatStat { hp = 10000 })
        };
        return units.Add(new EnemyUnitComponent { enemyId = eid });
    }
}

public struct SkillTarget
{
    public ETargetType type;
    public int id, astroId;
}

public enum ETargetType { None = 0, Enemy = 4 }

public class SkillSystem
{
    public DataPool<CombatStat> combatStats = new DataPool<CombatStat>();

    /// <summary>Lowers the hp of the targeted enemy: on a planet with a factory, else in space.</summary>
    public void DamageObject(int damage, int slice, ref SkillTarget target, ref SkillTarget caster)
    {
        if (target.type != ETargetType.Enemy) return;
        var data = GameMain.data;
        var f = SpaceSector.IsPlanetAstro(target.astroId) ? data.galaxy.astrosFactory[target.astroId] : null;
        var pool = f != null ? f.enemyPool : data.spaceSector.enemyPool;
        if (target.id <= 0 || target.id >= pool.Length || pool[target.id].id != target.id) return;
        int stat = pool[target.id].combatStatId;
        if (stat > 0) combatStats.buffer[stat].hp -= damage;
    }
}

public class SpaceSector
{
    public EnemyData[] enemyPool = new EnemyData[16];
    public int enemyCursor = 1;
    public CraftData[] craftPool = new CraftData[1];
    /// <summary>Hives by star index (a list through nextSibling) and by hive astro id - 1000000.</summary>
    public EnemyDFHiveSystem[] dfHives = new EnemyDFHiveSystem[1], dfHivesByAstro = new EnemyDFHiveSystem[64];
    /// <summary>Hive astros, by astro id - 1000000.</summary>
    public AstroData[] astros = new AstroData[64];
    public SkillSystem skillSystem = new SkillSystem();

    public static bool IsSectorAstro(int astroId) => astroId > 1000000;

    public static bool IsPlanetAstro(int astroId) => astroId > 0 && astroId < 1000000 && astroId % 100 != 0;

    public bool IsHiveAstro(int astroId) => astroId > 1000000 && astroId - 1000000 < dfHivesByAstro.Length && dfHivesByAstro[astroId - 1000000] != null;

    /// <summary>upos = the astro's universe position plus lpos rotated by the astro's rotation.</summary>
    public void TransformFromAstro_ref(int astroId, ref VectorLF3 upos, ref VectorLF3 lpos)
    {
        var a = astroId > 1000000 ? astros[astroId - 1000000] : GameMain.data.galaxy.astrosData[astroId];
        upos = a.uPos + Maths.QRotateLF(a.uRot, lpos);
    }

    public void KillEnemyFinal(int enemyId, ref CombatStat stat)
    {
        enemyPool[enemyId] = default;
        stat.id = 0;
    }
}
