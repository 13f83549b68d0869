/*
 * Drives the super turret and the super defense station through simulated ticks against enemies
 * written by hand into the planet and sector enemy pools. Results are read back as remaining hp by
 * combat stat id. Ground enemies start at 10000 hp and space enemies at 1000000, so every expected
 * value is a loss measured from those numbers. Power comes from World.Serve, and switches are
 * changed between rounds on the same building, so each round's losses add to the previous ones.
 */
using DSPEasyBuildings.Buildings;
using DSPEasyBuildings.Protos;
using Xunit;

namespace DSPEasyBuildings.Tests;

public class CombatTests
{
    private static SpaceSector Sector => GameMain.data.spaceSector;

    /// <summary>
    /// Takes the combat stat id returned by Ground or Space, not an enemy id.
    /// </summary>
    private static int Hp(int stat) => Sector.skillSystem.combatStats.buffer[stat].hp;

    /// <summary>
    /// This is the energy the building asked for on its last tick; it is used to check full draw
    /// and idle draw.
    /// </summary>
    private static long Draw(PlanetFactory f, int id) => f.powerSystem.consumerPool[f.entityPool[id].powerConId].requiredEnergy;

    /// <summary>
    /// Places a space position on the x axis at 40000 plus 40000 per AU. For example, At(1.5) gives
    /// x = 100000, and At(2.001) sits 40 units beyond At(2).
    /// </summary>
    private static VectorLF3 At(double au) => new(40000d + au * 40000d, 0d, 3000d);

    private static int Ground(PlanetFactory f, double x)
    {
        // Takes the next free slot by post-incrementing the cursor, so enemies added in one test
        // get consecutive ids.
        int id = f.enemyCursor++;
        f.enemyPool[id] = new EnemyData { id = id, astroId = f.planet.astroId, pos = new VectorLF3(x, 0d, 0d), combatStatId = f.skillSystem.combatStats.Add(new CombatStat { hp = 10000 }) };
        return f.enemyPool[id].combatStatId;
    }

    private static int Space(double au, int relay = 0)
    {
        int id = Sector.enemyCursor++;
        // A nonzero relay id is what the relay switches of both buildings tell apart from plain
        // space enemies.
        Sector.enemyPool[id] = new EnemyData { id = id, protoId = 8113, originAstroId = 1000001, isSpace = true, dfRelayId = relay, pos = At(au), combatStatId = Sector.skillSystem.combatStats.Add(new CombatStat { hp = 1000000 }) };
        return Sector.enemyPool[id].combatStatId;
    }

    /// <summary>
    /// Makes hive n the new head of star 0's hive list and also indexes it by astro n. Its one
    /// formation has the unit bytes 0,1,1, which the wake-up test expects to change.
    /// </summary>
    private static EnemyDFHiveSystem Hive(int n, double au)
    {
        var h = new EnemyDFHiveSystem { starData = GameMain.data.galaxy.stars[0], hiveAstroId = 1000000 + n, nextSibling = Sector.dfHives[0] };
        h.forms = new[] { new EnemyFormation { units = new byte[] { 0, 1, 1 }, portCount = 2, unitCount = 2 } };
        Sector.dfHives[0] = Sector.dfHivesByAstro[n] = h;
        Sector.astros[n] = new AstroData { uPos = At(au) };
        return h;
    }

    private static void Defense(PlanetFactory f, int d, bool relay, bool space)
        => BuildingLogic.SetDefenseConfig(f, d, new BuildingLogic.DefenseConfig { AttackRelay = relay, AttackSpace = space });

    private static void Turret(PlanetFactory f, int t, float au)
        => BuildingLogic.SetTurretConfig(f, t, new BuildingLogic.TurretConfig { RangeAU = au, AttackRelay = true });

    [Fact]
    public void SuperTurretHitsNearestGroundEnemyAndEveryEnemyWithin75m()
    {
        var f = World.NewGame();
        int t = World.Build(f, ProtoInjector.SuperTurret);
        World.Serve(f, 1f);
        GameMain.history.blastDamageScale = 2f;
        GameMain.history.energyDamageScale = 1.5f;
        int near = Ground(f, 100), splash = Ground(f, 170), far = Ground(f, 180);
        World.TickUntil(f, t, 15);
        World.TickUntil(f, t, 15);
        // Near and splash each lose 2500 over the two rounds, which is 1250 a round. Splash at 170
        // is 70 from the nearest target at 100 and falls inside 75; far at 180 is 80 away and
        // stays at 10000.
        Assert.Equal(new[] { 7500, 7500, 10000 }, new[] { Hp(near), Hp(splash), Hp(far) });
    }

    [Fact]
    public void SuperTurretFiresOnlyWhenFullyPoweredAndWithRelayOnPrefersRelaysInRange()
    {
        var f = World.NewGame();
        int t = World.Build(f, ProtoInjector.SuperTurret);
        int ground = Ground(f, 100), space = Space(1.5), relay = Space(2, 1), pair = Space(2.001, 1), relayFar = Space(4, 1);
        // At 90% supply the turret must not fire, yet it still asks for its full 3000000 / 60 =
        // 50000 per tick.
        World.Serve(f, 0.9f);
        World.TickUntil(f, t, 15);
        Assert.Equal(10000, Hp(ground));
        Assert.Equal(3000000 / 60, Draw(f, t));
        World.Serve(f, 1f);
        Turret(f, t, 3f);
        World.TickUntil(f, t, 15);
        // With a 3 AU range and relay on, relay (2 AU) and pair (2.001 AU) each lose 500. The
        // ground enemy and the non-relay space enemy are left alone, and the relay at 4 AU is out
        // of range.
        Assert.Equal(new[] { 10000, 1000000, 999500, 999500, 1000000 }, new[] { Hp(ground), Hp(space), Hp(relay), Hp(pair), Hp(relayFar) });
        // At 1 AU no relay is in range, so the turret goes back to the ground enemy. Relay keeps
        // the 999500 from the previous round.
        Turret(f, t, 1f);
        World.TickUntil(f, t, 15);
        Assert.Equal(new[] { 9500, 999500 }, new[] { Hp(ground), Hp(relay) });
    }

    [Fact]
    public void IdleSuperTurretDrawsIdlePowerAndPollsLess()
    {
        var f = World.NewGame();
        int t = World.Build(f, ProtoInjector.SuperTurret);
        World.Serve(f, 1f);
        // 200 ticks with nothing to shoot let the turret go idle before the enemy appears.
        World.Tick(f, 200);
        int enemy = Ground(f, 100);
        World.TickUntil(f, t, 15);
        Assert.Equal(10000, Hp(enemy));
        // When idle the turret draws 1666 per tick and polls more slowly, so an enemy at 100 is
        // not hit in a 15-tick window but is hit within the next 3600 ticks.
        Assert.Equal(1666, Draw(f, t));
        World.Tick(f, 3600);
        Assert.True(Hp(enemy) < 10000);
    }

    [Fact]
    public void SuperDefenseStationHitsNearestSpaceEnemyAndEveryEnemyWithin1AU()
    {
        var f = World.NewGame();
        int d = World.Build(f, ProtoInjector.SuperDefenseStation);
        World.Serve(f, 1f);
        GameMain.history.energyDamageScale = 2f;
        GameMain.history.combatShipDamageRatio = 1.5f;
        // Near at 5 AU is the target and each hit takes 75000. Relay at 5.9 is 0.9 AU from it and
        // is hit too; far at 6.1 is 1.1 AU away and is not.
        int near = Space(5), relay = Space(5.9, 1), far = Space(6.1);
        World.TickUntil(f, d, 300);
        Assert.Equal(new[] { 925000, 925000, 1000000 }, new[] { Hp(near), Hp(relay), Hp(far) });
    }

    [Fact]
    public void SuperDefenseStationFiresOnlyWhenFullyPoweredWithin15AUAsSwitched()
    {
        var f = World.NewGame();
        int d = World.Build(f, ProtoInjector.SuperDefenseStation);
        int relay = Space(5, 1), far = Space(15.5);
        World.Serve(f, 0.9f);
        World.TickUntil(f, d, 300);
        Assert.Equal(1000000, Hp(relay));
        World.Serve(f, 1f);
        // With relay off and space on, the relay enemy is spared, and far at 15.5 AU is beyond the
        // 15 AU reach.
        Defense(f, d, false, true);
        World.TickUntil(f, d, 300);
        Assert.Equal(new[] { 1000000, 1000000 }, new[] { Hp(relay), Hp(far) });
        int space = Space(5.5);
        // With relay on and space off, the relay enemy loses 25000 and the new plain space enemy
        // at 5.5 AU stays full.
        Defense(f, d, true, false);
        World.TickUntil(f, d, 300);
        Assert.Equal(new[] { 975000, 1000000 }, new[] { Hp(relay), Hp(space) });
        // With both switches off, relay and space each lose another 25000 while far stays at
        // 1000000.
        Defense(f, d, false, false);
        World.TickUntil(f, d, 300);
        Assert.Equal(new[] { 950000, 975000, 1000000 }, new[] { Hp(relay), Hp(space), Hp(far) });
    }

    [Fact]
    public void SuperDefenseStationWakesAndHitsDormantUnitsOfNearbyHivesOnly()
    {
        var f = World.NewGame();
        int d = World.Build(f, ProtoInjector.SuperDefenseStation);
        // A relay turret with a target on the same star does not keep the wake-up from running.
        Turret(f, World.Build(f, ProtoInjector.SuperTurret, 50f), 3f);
        Defense(f, d, false, true);
        Space(2, 1);
        World.Serve(f, 1f);
        var near = Hive(1, 5);
        var far = Hive(2, 14);
        World.TickUntil(f, d, 300);
        // The hive at 5 AU has both unit bytes raised from 1 to 2. The hive at 14 AU keeps its
        // bytes.
        Assert.Equal(new byte[] { 0, 2, 2 }, near.forms[0].units);
        Assert.Equal(new byte[] { 0, 1, 1 }, far.forms[0].units);
        // Stat ids 2 and 3 are read directly, and each is expected at -15000.
        Assert.Equal(new[] { -15000, -15000 }, new[] { Hp(2), Hp(3) });
    }
}
