using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using DSPEasyBuildings.Persistence;
using DSPEasyBuildings.Protos;

namespace DSPEasyBuildings.Buildings
{
    /// <summary>
    /// Every field here is static, so all factories share one set of caches and flags; per-entity
    /// entries are told apart only by the long key GameState.Key builds from the factory and entity
    /// id.
    /// </summary>
    public static class BuildingLogic
    {
        /// <summary>
        /// Value OverflowOf returns for items listed in a tree's OverflowIds; DescribeTree copies
        /// it into BlackboxLine.Blocked, and EmitTreeLine stops expanding such an item.
        /// </summary>
        public const byte BlockedCapacity = 1;
        /// <summary>
        /// Fallback cap for byproduct entries whose max is unset; EnsureSlots also uses it as the
        /// floor of byproduct caps, and EnsureDemandSlot uses it as the max of ejector demand
        /// entries.
        /// </summary>
        public const int BlackboxByproductCap = 1000;
        /// <summary>
        /// TickLab uses this as the ceiling on whole matrices per lab: a lab already holding this
        /// many or more of a matrix is not topped up.
        /// </summary>
        public const int LockedDrones = 20;
        /// <summary>
        /// Status codes returned by GetBlackboxProgress, from no target set through running.
        /// </summary>
        public const int BlackboxNoTarget = 0;
        public const int BlackboxWorkOff = 1;
        public const int BlackboxWaiting = 2;
        public const int BlackboxRunning = 3;
        /// <summary>
        /// Tick clears and rescans a planet's roster at least this often, even when the entity
        /// cursor and count have not changed.
        /// </summary>
        private const int RosterRebuildTicks = 60;
        /// <summary>
        /// Frame tests reject enemy positions whose distance from the reference star, divided by
        /// 40000, exceeds this value, but only while GateFrames is true.
        /// </summary>
        internal const double SystemRadiusAU = 60d;
        /// <summary>
        /// Size of LocalFrames; AddLocalFrame silently drops frames beyond it.
        /// </summary>
        private const int LocalFrameCapacity = 40;
        /// <summary>
        /// Number of dormant units DeployDormantUnits may activate per call; it also sizes the
        /// turret candidate arrays in TurretSticky.
        /// </summary>
        private const int DeployPerRebuild = 64;
        /// <summary>
        /// A non-deploying GetEnemyCache call reuses a cache younger than this many ticks.
        /// </summary>
        private const int EnemyCacheTicks = 30;
        /// <summary>
        /// Fixed length of every EnemyCache array; enemies beyond it are only counted in Truncated.
        /// </summary>
        private const int EnemyCacheCapacity = 16384;
        /// <summary>
        /// TickDefenseStation re-checks that a window's target is alive only once the window is at
        /// least this many ticks old.
        /// </summary>
        private const int DefenseWindowMinAge = 30;
        /// <summary>
        /// Bit flags stored in GameState.Ejectors; GetEjectorSwitches masks stored values down to
        /// these two bits.
        /// </summary>
        public const int EjectSail = 1;
        public const int EjectRocket = 2;
        /// <summary>
        /// After a planet-wide matrix search finds nothing, TakeMatrixFromPlanet skips that planet
        /// and item for this many ticks.
        /// </summary>
        private const int MatrixMissTicks = 60;

        /// <summary>
        /// Set by RequestTrafficRefresh and consumed at the end of Tick, which rebuilds station
        /// traffic at most once per 60 ticks using LastTrafficRefreshTick.
        /// </summary>
        private static bool NeedTrafficRefresh;
        private static int LastTrafficRefreshTick;
        /// <summary>
        /// Counts diagnostic lines written by DiagnoseTransport; once it reaches 3, both Tick and
        /// DiagnoseTransport stop producing them.
        /// </summary>
        private static int DiagLogs;
        /// <summary>
        /// Fill counts of LocalFrames and LocalHiveAstros; CollectLocalFrames resets both before
        /// each rebuild.
        /// </summary>
        private static int LocalFrameCount;
        private static int LocalHiveAstroCount;

        /// <summary>
        /// Every edit path in this class treats stored settings as immutable: it clones, changes
        /// the copy, calls Rehash when the recipe data changed, and then writes the copy back.
        /// </summary>
        public sealed class BlackboxSettings
        {
            /// <summary>
            /// Maps an item id to the index of its chosen producer; BlackboxPolicy.Choose falls
            /// back to index 0 when the index is out of range for the producer list.
            /// </summary>
            public readonly Dictionary<int, int> RecipeChoice = new Dictionary<int, int>();
            /// <summary>
            /// Items the solver should treat as external inputs even when a recipe for them exists;
            /// ToggleRaw and SetRecipeChoice keep an item from being both raw and given a recipe
            /// choice.
            /// </summary>
            public readonly HashSet<int> Raw = new HashSet<int>();
            public bool WorkOn = true;
            public bool LogisticsOn;
            /// <summary>
            /// Only RecipeChoice and Raw feed this value, so toggling WorkOn or LogisticsOn leaves
            /// cached trees and running rounds valid.
            /// </summary>
            public int Signature;

            /// <summary>
            /// Sums one product per entry, so the result does not depend on the order in which the
            /// dictionary or set is enumerated.
            /// </summary>
            public void Rehash()
            {
                int s = 17;
                foreach (KeyValuePair<int, int> kv in RecipeChoice) { s += kv.Key * 73856093 + kv.Value * 19349663; }
                foreach (int r in Raw) { s += r * 83492791; }
                Signature = s;
            }

            /// <summary>
            /// Copies both collections entry by entry, so editing the clone never touches the
            /// stored settings, and recomputes Signature so it matches the copied data.
            /// </summary>
            public BlackboxSettings Clone()
            {
                BlackboxSettings c = new BlackboxSettings();
                foreach (KeyValuePair<int, int> kv in RecipeChoice) { c.RecipeChoice[kv.Key] = kv.Value; }
                foreach (int r in Raw) { c.Raw.Add(r); }
                c.WorkOn = WorkOn;
                c.LogisticsOn = LogisticsOn;
                c.Rehash();
                return c;
            }
        }

        /// <summary>
        /// Flattened result of one solver plan. Every Ids/Counts pair is parallel, and the counts
        /// are amounts per batch. OutIds and OutCounts always hold exactly the target, Ticks is the
        /// plan's ticks divided by 5, and OverflowIds is the plan's overflow list.
        /// </summary>
        internal sealed class BlackboxTree
        {
            public int Target;
            /// <summary>
            /// External inputs of the plan; these are the only items a round takes from storage.
            /// </summary>
            public int[] RawIds;
            public int[] RawCounts;
            public int[] OutIds;
            public int[] OutCounts;
            /// <summary>
            /// Byproducts; they are added to storage with their own, smaller cap.
            /// </summary>
            public int[] ByIds;
            public int[] ByCounts;
            /// <summary>
            /// Items consumed inside the tree, leaving out the target and the external inputs; they
            /// feed statistics and DescribeTree, not storage.
            /// </summary>
            public int[] ConsIds;
            public int[] ConsCounts;
            /// <summary>
            /// Everything the plan produces, used for production statistics and for TreeProduce.
            /// </summary>
            public int[] ProdIds;
            public int[] ProdCounts;
            public int Ticks;
            /// <summary>
            /// Items the solver reported as overflow; DescribeTree marks them blocked and does not
            /// expand them.
            /// </summary>
            public int[] OverflowIds;
        }

        /// <summary>
        /// Adapts BlackboxSettings to the solver's policy interface; with null settings no item is
        /// raw and the first producer is always chosen.
        /// </summary>
        private sealed class BlackboxPolicy : DSPEasy.Framework.Recipes.IRecipePolicy
        {
            private readonly BlackboxSettings cfg;
            public BlackboxPolicy(BlackboxSettings settings) { cfg = settings; }
            public int Signature { get { return cfg == null ? 0 : cfg.Signature; } }
            public bool IsRaw(int itemId) { return cfg != null && cfg.Raw.Contains(itemId); }
            /// <summary>
            /// Example: RecipeChoice holds 2 for an item with three producers, so index 2 is
            /// returned; with only two producers the stored index is out of range and 0 is
            /// returned.
            /// </summary>
            public int Choose(int itemId, List<RecipeProto> producers)
            {
                if (cfg == null) { return 0; }
                int p;
                return cfg.RecipeChoice.TryGetValue(itemId, out p) && p >= 0 && p < producers.Count ? p : 0;
            }
        }

        private const int BlackboxMaintTicks = 30;

        /// <summary>
        /// Per-entity copy of one tree's batch amounts. The arrays are clones, so the profile never
        /// shares arrays with the cached tree, and WorkTotal is the tree's Ticks times 5.
        /// </summary>
        internal sealed class BlackboxBatchProfile
        {
            /// <summary>
            /// The tree the profile was built from; GetBatchProfile compares it by reference to
            /// decide whether the profile is still current.
            /// </summary>
            internal BlackboxTree Tree;
            public int Target;
            public int TargetOut;
            public int[] RawIds;
            public int[] RawCounts;
            public int[] ByproductIds;
            public int[] ByproductCounts;
            public int[] ConsumeIds;
            public int[] ConsumeCounts;
            public int[] ProduceIds;
            public int[] ProduceCounts;
            /// <summary>
            /// Work units one round must accumulate before it completes; AdvanceBlackboxRound adds
            /// the current speed to a round's work each tick.
            /// </summary>
            public float WorkTotal;
            public int BatchTicks;
        }

        // Per-entity cache of tree-derived batch amounts. Rebuilt whenever the tree object changes
        // (tree cache is keyed by target+settings signature, so settings edits yield a new tree).
        private static readonly Dictionary<long, BlackboxBatchProfile> BatchProfiles = new Dictionary<long, BlackboxBatchProfile>();

        /// <summary>
        /// Returns the cached profile while it still points at the same tree instance. GetTree
        /// returns a new instance whenever the target, settings signature or extraKinds change, or
        /// its cache was cleared, and each of these cases rebuilds the profile here.
        /// </summary>
        private static BlackboxBatchProfile GetBatchProfile(PlanetFactory f, int entityId, BlackboxTree tree)
        {
            long key = GameState.Key(f, entityId);
            BlackboxBatchProfile p;
            if (BatchProfiles.TryGetValue(key, out p) && p != null && ReferenceEquals(p.Tree, tree)) { return p; }
            p = new BlackboxBatchProfile();
            p.Tree = tree;
            p.Target = tree.Target;
            // GetTree always fills exactly one output count, so the fallback of 1 only covers a
            // tree without output counts.
            p.TargetOut = tree.OutCounts.Length > 0 ? tree.OutCounts[0] : 1;
            p.RawIds = (int[])tree.RawIds.Clone();
            p.RawCounts = (int[])tree.RawCounts.Clone();
            p.ByproductIds = (int[])tree.ByIds.Clone();
            p.ByproductCounts = (int[])tree.ByCounts.Clone();
            p.ConsumeIds = (int[])tree.ConsIds.Clone();
            p.ConsumeCounts = (int[])tree.ConsCounts.Clone();
            p.ProduceIds = (int[])tree.ProdIds.Clone();
            p.ProduceCounts = (int[])tree.ProdCounts.Clone();
            p.WorkTotal = BlackboxWorkTotal(tree);
            p.BatchTicks = tree.Ticks;
            // Clearing everything once there are more than 256 entries bounds the dictionary's
            // size; evicted entities just rebuild their profile on their next call.
            if (BatchProfiles.Count > 256) { BatchProfiles.Clear(); }
            BatchProfiles[key] = p;
            return p;
        }

        /// <summary>
        /// Drops the cached profile of one entity, so its next GetBatchProfile call builds a fresh
        /// one.
        /// </summary>
        private static void ForgetBatchProfile(PlanetFactory f, int entityId)
        {
            BatchProfiles.Remove(GameState.Key(f, entityId));
        }

        /// <summary>
        /// StoreCount sums every entry holding the item, while SlotCap reads the max of the first
        /// such entry, falling back to 10000 for the target and BlackboxByproductCap for
        /// byproducts. A single full byproduct is enough to report the outputs as full.
        /// </summary>
        private static bool BlackboxOutputFull(StationComponent st, BlackboxTree tree)
        {
            if (StoreCount(st, tree.Target) >= SlotCap(st, tree.Target, 10000)) { return true; }
            for (int i = 0; i < tree.ByIds.Length; i++)
            {
                if (StoreCount(st, tree.ByIds[i]) >= SlotCap(st, tree.ByIds[i], BlackboxByproductCap)) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Reports whether any storage entry is assigned to the item, regardless of its count.
        /// </summary>
        private static bool HasSlotFor(StationComponent st, int itemId)
        {
            for (int i = 0; i < st.storage.Length; i++)
            {
                if (st.storage[i].itemId == itemId) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Example: the target already has an entry but two byproducts do not, so needNew is 2;
        /// with only one empty entry left, 2 &gt; 1 and the round is reported as blocked.
        /// </summary>
        private static bool BlackboxOutputBlocked(StationComponent st, BlackboxTree tree)
        {
            if (BlackboxOutputFull(st, tree)) { return true; }
            // When the outputs would need more new entries than are still empty, treat that as
            // blocked so the round waits instead of failing.
            int free = 0;
            // Only entries with item id 0 count as free; an entry that is assigned but empty still
            // counts as taken.
            for (int i = 0; i < st.storage.Length; i++) { if (st.storage[i].itemId == 0) { free++; } }
            int needNew = 0;
            if (!HasSlotFor(st, tree.Target)) { needNew++; }
            for (int i = 0; i < tree.ByIds.Length; i++)
            {
                if (!HasSlotFor(st, tree.ByIds[i])) { needNew++; }
            }
            return needNew > free;
        }

        /// <summary>
        /// Takes each raw at its per-batch count times n and records consumption for the
        /// intermediates and the raws. The amount StoreTake actually took is not checked, because
        /// both callers first confirm through BlackboxStockBatches that stock covers n batches.
        /// </summary>
        private static void ConsumeBatches(PlanetFactory f, StationComponent st, BlackboxBatchProfile p, int n)
        {
            if (n <= 0) { return; }
            for (int i = 0; i < p.RawIds.Length; i++)
            {
                int c = p.RawCounts[i];
                if (c > 0) { StoreTake(st, p.RawIds[i], c * n); }
            }
            // The intermediates are never held in storage; they are only recorded so the factory
            // statistics show the consumption inside the tree.
            for (int i = 0; i < p.ConsumeIds.Length; i++) { RegisterConsume(f, p.ConsumeIds[i], p.ConsumeCounts[i] * n); }
            for (int i = 0; i < p.RawIds.Length; i++) { RegisterConsume(f, p.RawIds[i], p.RawCounts[i] * n); }
        }

        /// <summary>
        /// Starts a round only when the outputs have room and stock covers at least one batch;
        /// otherwise it draws idle power and stores nothing, so the next tick tries again. Starting
        /// takes no stock and records the target and signature that later ticks check against.
        /// </summary>
        private static void StartBlackboxRound(PlanetFactory f, ref EntityData e, StationComponent st, BlackboxTree tree, BlackboxBatchProfile p, BlackboxSettings cfg, long key, int machines)
        {
            // SetBlackboxPower divides by 60, so the idle value 2,000,000 becomes 33,333 per tick
            // and the working value 1500 × 60000 = 90,000,000 becomes 1,500,000 per tick.
            if (BlackboxOutputBlocked(st, tree) || BlackboxStockBatches(st, p, machines) <= 0)
            {
                SetBlackboxPower(f, ref e, 2000000L);
                return;
            }
            BlackboxRunState run = new BlackboxRunState();
            run.Target = tree.Target;
            run.Signature = cfg.Signature;
            run.Batches = 0;
            run.Work = 0f;
            run.Total = p.WorkTotal;
            run.Ticks = 0;
            // Storing the run is what turns later ticks from StartBlackboxRound into
            // AdvanceBlackboxRound.
            GameState.BlackboxRuns[key] = run;
            SetBlackboxPower(f, ref e, 1500L * 60000L);
            FlushStationSlotChanges(f);
        }

        /// <summary>
        /// Example: Ticks 120 gives a WorkTotal of 600; with no machines the speed is 5, so the
        /// work completes after 120 ticks, and with ten machines whose speed factor is 1.0 the
        /// speed is 6 and it completes after 100 ticks. Once complete, the round settles only if
        /// the outputs have room and stock covers at least one batch.
        /// </summary>
        private static void AdvanceBlackboxRound(PlanetFactory f, ref EntityData e, StationComponent st, BlackboxTree tree, BlackboxBatchProfile p, long key, BlackboxRunState run, float speed, int machines)
        {
            // A completed round keeps Work at or above Total, so while it waits for room or stock
            // later ticks skip the accumulation and only re-check the conditions below.
            if (run.Work < run.Total)
            {
                run.Work += speed;
                run.Ticks += 1;
                if (run.Work < run.Total)
                {
                    SetBlackboxPower(f, ref e, 1500L * 60000L);
                    return;
                }
            }
            if (BlackboxOutputBlocked(st, tree))
            {
                SetBlackboxPower(f, ref e, 2000000L);
                return;
            }
            // The batch count is fixed at settle time, not at start: it is whatever current stock
            // allows, capped at 1 + machines.
            int n = BlackboxStockBatches(st, p, machines);
            if (n <= 0)
            {
                SetBlackboxPower(f, ref e, 2000000L);
                return;
            }
            // Ingredients are taken only here, after the work is complete, so a round that never
            // settles has consumed nothing.
            ConsumeBatches(f, st, p, n);
            // The overshoot add lets paid-for output exceed the entry's cap, so a target entry at
            // 9,990 of 10,000 that receives 40 ends at 10,030.
            StoreAddOvershoot(st, p.Target, p.TargetOut * n, SlotCap(st, p.Target, 10000));
            for (int i = 0; i < p.ByproductIds.Length; i++)
            {
                StoreAddOvershoot(st, p.ByproductIds[i], p.ByproductCounts[i] * n, SlotCap(st, p.ByproductIds[i], BlackboxByproductCap));
            }
            // Production is recorded from ProduceIds and then separately from the byproduct list,
            // so both appear in the factory statistics.
            for (int i = 0; i < p.ProduceIds.Length; i++) { RegisterProduction(f, p.ProduceIds[i], p.ProduceCounts[i] * n); }
            for (int i = 0; i < p.ByproductIds.Length; i++) { RegisterProduction(f, p.ByproductIds[i], p.ByproductCounts[i] * n); }
            // Removing the run makes the next tick start a new round through StartBlackboxRound.
            GameState.BlackboxRuns.Remove(key);
            SetBlackboxPower(f, ref e, 2000000L);
            FlushStationSlotChanges(f);
        }
        /// <summary>
        /// Adds back the run's reserved raws through the overshoot path, so refunded items are
        /// never cut off at a cap.
        /// </summary>
        private static void RefundBlackboxRound(StationComponent st, BlackboxRunState run)
        {
            // Return the full reserved round so switching targets does not consume stock without output.
            if (st == null || run == null || run.RawIds == null || run.RawCounts == null) { return; }
            // At least one batch is refunded. Example: RawCounts [4, 10] with Batches 3 adds back
            // 12 and 30; with Batches 0 it adds back 4 and 10.
            int batches = Math.Max(1, run.Batches);
            int n = Math.Min(run.RawIds.Length, run.RawCounts.Length);
            for (int i = 0; i < n; i++)
            {
                int itemId = run.RawIds[i];
                int amount = run.RawCounts[i] * batches;
                if (itemId > 0 && amount > 0) { StoreAddOvershoot(st, itemId, amount, SlotCap(st, itemId, 10000)); }
            }
        }

        /// <summary>
        /// Returns the normal cached tree unless foreign goods fill entries the full bill would
        /// need. In that case it asks for a tree limited to fewer item kinds, which is cached under
        /// its own key.
        /// </summary>
        private static BlackboxTree GetTreeForSlots(PlanetFactory f, int target, BlackboxSettings cfg, StationComponent st)
        {
            BlackboxTree full = GetTree(target, cfg);
            if (full == null || st == null) { return full; }
            // Parked leftovers from a previous target free entries; rebuild the tree
            // with only their kinds subtracted from the limit so the current target
            // stays able to get its missing ingredients.
            int parked = CountParkedKinds(st, full);
            // Example: 5 raws, 2 byproducts and the target need 8 entries; with 3 parked kinds
            // that makes 11, within the 12-kind limit, so the full tree is kept. With 5 parked
            // kinds it makes 13, so the tree is rebuilt with the solver limited to 12 − 5 = 7
            // kinds.
            if (parked <= 0) { return full; }
            // Only rebuild when the parked entries actually overlap the bill.
            if (full.RawIds.Length + full.ByIds.Length + 1 + parked <= 12) { return full; }
            return GetTree(target, cfg, parked);
        }

        /// <summary>
        /// Counts entries that hold goods but are neither the target, a raw nor a byproduct;
        /// intermediates held in storage count as parked here as well.
        /// </summary>
        private static int CountParkedKinds(StationComponent st, BlackboxTree tree)
        {
            int parked = 0;
            for (int i = 0; i < st.storage.Length; i++)
            {
                int it = st.storage[i].itemId;
                if (it <= 0 || st.storage[i].count <= 0) { continue; }
                if (it == tree.Target || Contains(tree.RawIds, it) || Contains(tree.ByIds, it)) { continue; }
                parked++;
            }
            return parked;
        }

        /// <summary>
        /// Order matters: the active round is refunded before anything else, the settings are
        /// rewritten, the storage entries are cleaned against the new tree, and only then is the
        /// new target recorded. Because WorkOn ends up false, TickBlackbox keeps the box idle until
        /// work is switched back on.
        /// </summary>
        private static void SwitchBlackboxTarget(PlanetFactory f, ref EntityData e, StationComponent st, long key, int newTarget)
        {
            // Changing the recipe means changing the whole material bill. Do not carry work,
            // active round or old ordered ingredients into the next target.
            BlackboxRunState run;
            if (GameState.BlackboxRuns.TryGetValue(key, out run) && run != null)
            {
                RefundBlackboxRound(st, run);
                GameState.BlackboxRuns.Remove(key);
            }

            // A recipe switch is a manual bill change. Also reset logistics/work flags: this stops
            // the old target from continuing to push materials into slots that are about to be freed.
            BlackboxSettings switched = GetSettings(f, e.id).Clone();
            switched.LogisticsOn = false;
            switched.WorkOn = false;
            switched.Rehash();
            WriteSettings(f, e.id, switched);
            // The switched settings have the same signature as before, so this lookup can hit the
            // cache entry the new target would use anyway.
            BlackboxTree newTree = GetTree(newTarget, switched);
            if (newTree != null) { CleanupSlotsForTargetSwitch(f, st, newTree); }

            // Recording the target here keeps TickBlackbox from seeing the same change again on
            // its next call.
            BlackboxLastTarget[key] = newTarget;
            FlushStationSlotChanges(f);
        }

        /// <summary>
        /// Entries belonging to the new bill are left alone, including their counts and order
        /// numbers.
        /// </summary>
        private static void CleanupSlotsForTargetSwitch(PlanetFactory f, StationComponent st, BlackboxTree tree)
        {
            // Keep only the current bill. Empty foreign entries are cleared, water and natural
            // ingredients go back to a matching deposit where possible, and anything else stays
            // on the station as a supply entry.
            for (int i = 0; i < st.storage.Length; i++)
            {
                int itemId = st.storage[i].itemId;
                if (itemId <= 0 || itemId == tree.Target || Contains(tree.RawIds, itemId) || Contains(tree.ByIds, itemId)) { continue; }
                if (st.storage[i].count <= 0) { ResetSlot(st, i, 0, 0); continue; }
                // Water entries are cleared without the water going anywhere; natural raws are
                // cleared only when RefundToVein found a deposit, and otherwise they fall through
                // to the supply branch below.
                if (IsWater(f, itemId) || (IsNaturalRaw(itemId) && RefundToVein(f, itemId, st.storage[i].count)))
                {
                    ResetSlot(st, i, 0, 0);
                }
                else
                {
                    // Existing goods remain on the station so stations/players can take them, but
                    // they are not actively requested by the black-box tick anymore.
                    st.storage[i].localLogic = ELogisticStorage.Supply;
                    st.storage[i].remoteLogic = ELogisticStorage.None;
                    SlotWrote = true;
                }
            }
            // Moving the entries last means the bill entries sit at the front of storage before
            // the next EnsureSlots pass runs.
            RelocateSlots(st, tree);
        }

        /// <summary>
        /// Example: with five entries [X, Target, empty, Raw, empty], where X is a foreign item,
        /// the result is [Target, Raw, empty, empty, X], and entries 2 to 4 lose their order
        /// numbers. Within each rank the original relative order is kept.
        /// </summary>
        private static void RelocateSlots(StationComponent st, BlackboxTree tree)
        {
            // Order the storage array as: bill entries (target, byproducts, raws, intermediates),
            // then empty entries, then unrelated goods. Only done when unrelated goods exist.
            StationStore[] arr = st.storage;
            int n = arr.Length;
            List<StationStore> pinned = new List<StationStore>(n);
            List<StationStore> pool = new List<StationStore>();
            List<StationStore> others = new List<StationStore>();
            // Rank 3 covers intermediates, so a stored intermediate is pinned with the bill
            // instead of being moved behind the empty entries.
            for (int rank = 0; rank < 4; rank++)
            {
                for (int i = 0; i < n; i++)
                {
                    StationStore s = arr[i];
                    if (s.itemId > 0 && RankOf(tree, s.itemId) == rank) { pinned.Add(s); }
                }
            }
            // Every entry lands in exactly one of the three lists, so writing them back fills all
            // n positions.
            for (int i = 0; i < n; i++)
            {
                StationStore s = arr[i];
                if (s.itemId <= 0) { pool.Add(s); }
                else if (RankOf(tree, s.itemId) < 0) { others.Add(s); }
            }
            // Without foreign goods the array is left untouched, and the order numbers of empty
            // entries are not reset either.
            if (others.Count == 0) { return; }
            int p = 0;
            for (int i = 0; i < pinned.Count; i++) { arr[p++] = pinned[i]; }
            // Index of the first entry after the bill; from here on every entry is empty or
            // foreign.
            int slotStarts = p;
            for (int i = 0; i < pool.Count; i++) { arr[p++] = pool[i]; }
            for (int i = 0; i < others.Count; i++) { arr[p++] = others[i]; }
            // Entries after the bill lose their order numbers; bill entries keep theirs.
            for (int i = 0; i < n; i++)
            {
                // Clearing order numbers only behind the bill keeps the orders of moved bill
                // entries attached to their items.
                if (i >= slotStarts) { arr[i].localOrder = 0; arr[i].remoteOrder = 0; }
            }
            SlotWrote = true;
        }

        /// <summary>
        /// Returns 0 for the target, 1 for byproducts, 2 for raws and 3 for any other item the tree
        /// consumes or produces; -1 marks goods foreign to the bill.
        /// </summary>
        private static int RankOf(BlackboxTree tree, int itemId)
        {
            if (itemId == tree.Target) { return 0; }
            if (Contains(tree.ByIds, itemId)) { return 1; }
            if (Contains(tree.RawIds, itemId)) { return 2; }
            // TreeConsume also reports raw counts, but raws have already returned rank 2 above.
            if (TreeConsume(tree, itemId) > 0 || TreeProduce(tree, itemId) > 0) { return 3; }
            return -1;
        }

        /// <summary>
        /// Matches only a positive water item id of this factory's planet; a planet without water
        /// never matches.
        /// </summary>
        private static bool IsWater(PlanetFactory f, int itemId)
        {
            return f != null && f.planet != null && f.planet.waterItemId > 0 && f.planet.waterItemId == itemId;
        }

        /// <summary>
        /// An item without any producer in the solver's recipe list is treated as naturally
        /// extracted.
        /// </summary>
        private static bool IsNaturalRaw(int itemId)
        {
            // No producer in the factory terms means the ingredient is extracted from the environment.
            return itemId > 0 && Producers(itemId).Count == 0;
        }

        /// <summary>
        /// Scans vein indices from 1 up to the smaller of veinCursor and the pool length, and
        /// credits the first live vein (id equal to its index) with a matching product. Its vein
        /// group is then recalculated so the group reflects the change.
        /// </summary>
        private static bool RefundToVein(PlanetFactory f, int itemId, int count)
        {
            // Put a leftover natural ingredient back into an existing matching deposit. If no deposit
            // still exists, keeping it visible is safer than silently deleting it.
            if (f == null || f.veinPool == null || itemId <= 0 || count <= 0) { return false; }
            int max = Math.Min(f.veinCursor, f.veinPool.Length);
            for (int i = 1; i < max; i++)
            {
                if (f.veinPool[i].id == i && f.veinPool[i].productId == itemId)
                {
                    // Returning true makes the caller clear the entry even though the amount was
                    // not added, because adding would exceed int.MaxValue.
                    if (f.veinPool[i].amount > int.MaxValue - count) { return true; } // already effectively unlimited
                    VeinData v = f.veinPool[i]; v.amount += count; f.veinPool[i] = v;
                    f.RecalculateVeinGroup((int)v.groupIndex);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Called before a black box entity is demolished. It refunds the active round, returns
        /// water and natural raws where a deposit exists, moves the stored machines out, and
        /// finally drops all of the entity's black box state.
        /// </summary>
        public static void BeforeBlackboxDemolish(PlanetFactory f, int entityId)
        {
            if (!IsBlackbox(f, entityId)) { return; }
            StationComponent st = StationOf(f, entityId);
            long key = GameState.Key(f, entityId);
            BlackboxRunState run;
            // The refund needs the station; without one the run is left for ForgetBlackboxState to
            // remove.
            if (st != null && GameState.BlackboxRuns.TryGetValue(key, out run) && run != null)
            {
                // Give back anything reserved by the active round.
                RefundBlackboxRound(st, run);
                GameState.BlackboxRuns.Remove(key);
            }
            if (st != null && st.storage != null)
            {
                // Return water and natural ingredients to their deposits when possible; other
                // goods stay on the station.
                for (int i = 0; i < st.storage.Length; i++)
                {
                    int itemId = st.storage[i].itemId;
                    if (itemId <= 0 || st.storage[i].count <= 0) { continue; }
                    if (IsWater(f, itemId) || (IsNaturalRaw(itemId) && RefundToVein(f, itemId, st.storage[i].count))) { ResetSlot(st, i, 0, 0); }
                }
                // Put the stored assemblers back into the station (or the player's inventory when
                // the station has no room) and clear the machine slot.
                int machineItem = GetMachineItem(f, entityId);
                int machineCount = GetMachineCount(f, entityId);
                if (machineItem > 0 && machineCount > 0)
                {
                    int accepted = machineCount - StoreAddOvershoot(st, machineItem, machineCount, 10000);
                    if (accepted > 0) { GiveToPlayer(machineItem, accepted); }
                    SetMachine(f, entityId, 0, 0);
                }
                FlushStationSlotChanges(f);
            }
            // This runs even when no station was found, so the entity's entries in the persistent
            // dictionaries are always removed.
            ForgetBlackboxState(f, entityId);
        }

        /// <summary>
        /// Adds the items to the main player's package with AddItemStacked and posts a package
        /// notification for the amount it returns. Any exception is logged as a warning instead of
        /// propagating into the tick.
        /// </summary>
        private static void GiveToPlayer(int itemId, int count)
        {
            Player p = GameMain.mainPlayer;
            if (p == null || p.package == null || count <= 0) { return; }
            try
            {
                int inc; int left = p.package.AddItemStacked(itemId, count, 0, out inc);
                if (left > 0) { p.NotifyPackageAddItem(itemId, left, 0); }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[EasyBuildings] 拆除返还进背包失败：" + ex.Message); }
        }

        /// <summary>
        /// Clears the target, settings, active run, machine slot and last-seen target for one
        /// entity; the tree cache and the batch profile are not touched here.
        /// </summary>
        private static void ForgetBlackboxState(PlanetFactory f, int entityId)
        {
            long key = GameState.Key(f, entityId);
            GameState.BlackboxTargets.Remove(key);
            GameState.Blackboxes.Remove(key);
            GameState.BlackboxRuns.Remove(key);
            GameState.Machines.Remove(key);
            BlackboxLastTarget.Remove(key);
        }

        /// <summary>
        /// Clears miner rate, turret and defense configuration, ejector switches and the turret and
        /// defense runtime state; black box state has its own path through ForgetBlackboxState.
        /// </summary>
        public static void ForgetEntity(PlanetFactory f, int entityId)
        {
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length) { return; }
            long key = GameState.Key(f, entityId);
            GameState.MinerRates.Remove(key);
            GameState.Turrets.Remove(key);
            GameState.Defenses.Remove(key);
            GameState.Ejectors.Remove(key);
            ForgetDefenseState(f, entityId);
            ForgetTurretState(f, entityId);
        }

        /// <summary>
        /// Returns the shared DefaultBlackboxSettings instance for invalid ids and for entities
        /// without stored settings, so callers must clone before editing, as every setter here
        /// does.
        /// </summary>
        public static BlackboxSettings GetSettings(PlanetFactory f, int entityId)
        {
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length) { return DefaultBlackboxSettings; }
            BlackboxSettings s;
            if (!GameState.Blackboxes.TryGetValue(GameState.Key(f, entityId), out s) || s == null) { return DefaultBlackboxSettings; }
            return s;
        }
        /// <summary>
        /// Stores the reference itself, so the caller must not change the object afterwards without
        /// going through another Clone and Rehash.
        /// </summary>
        public static void WriteSettings(PlanetFactory f, int entityId, BlackboxSettings s)
        {
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length || s == null) { return; }
            GameState.Blackboxes[GameState.Key(f, entityId)] = s;
        }

        /// <summary>
        /// A negative index removes the choice. Any other index is masked to 0–7, so 9 is stored as
        /// 1, and the item is removed from Raw because a chosen recipe and a raw mark exclude each
        /// other.
        /// </summary>
        public static void SetRecipeChoice(PlanetFactory f, int entityId, int itemId, int index)
        {
            if (!IsBlackbox(f, entityId)) { return; }
            BlackboxSettings s = GetSettings(f, entityId).Clone();
            if (index < 0) { s.RecipeChoice.Remove(itemId); } else { s.RecipeChoice[itemId] = index & 7; s.Raw.Remove(itemId); }
            s.Rehash();
            WriteSettings(f, entityId, s);
        }

        /// <summary>
        /// Marking an item raw also removes its recipe choice; unmarking it leaves no choice, so
        /// the policy goes back to producer 0.
        /// </summary>
        public static void ToggleRaw(PlanetFactory f, int entityId, int itemId)
        {
            if (!IsBlackbox(f, entityId)) { return; }
            BlackboxSettings s = GetSettings(f, entityId).Clone();
            if (s.Raw.Contains(itemId)) { s.Raw.Remove(itemId); } else { s.Raw.Add(itemId); s.RecipeChoice.Remove(itemId); }
            s.Rehash();
            WriteSettings(f, entityId, s);
        }

        /// <summary>
        /// No Rehash is needed: WorkOn is not part of the signature, so the cached tree and any
        /// running round stay valid.
        /// </summary>
        public static void SetWorkOn(PlanetFactory f, int entityId, bool on)
        {
            if (!IsBlackbox(f, entityId)) { return; }
            BlackboxSettings s = GetSettings(f, entityId).Clone();
            s.WorkOn = on;
            WriteSettings(f, entityId, s);
        }

        public static void SetLogisticsOn(PlanetFactory f, int entityId, bool on)
        {
            if (!IsBlackbox(f, entityId)) { return; }
            BlackboxSettings s = GetSettings(f, entityId).Clone();
            s.LogisticsOn = on;
            WriteSettings(f, entityId, s);
        }

        /// <summary>
        /// Checks only the proto id stored at the index; the other Is* helpers also require the
        /// entity's id to match its index.
        /// </summary>
        public static bool IsBlackbox(PlanetFactory f, int entityId)
        {
            return f != null && f.entityPool != null && entityId > 0 && entityId < f.entityPool.Length
                && f.entityPool[entityId].protoId == ProtoInjector.SuperBlackbox;
        }

        /// <summary>
        /// Returns 0 when no target is stored, or when the stored id is no longer found in
        /// LDB.items.
        /// </summary>
        public static int GetBlackboxTarget(PlanetFactory f, int entityId)
        {
            if (!IsBlackbox(f, entityId)) { return 0; }
            int itemId;
            if (!GameState.BlackboxTargets.TryGetValue(GameState.Key(f, entityId), out itemId)) { return 0; }
            if (itemId <= 0 || LDB.items.Select(itemId) == null) { return 0; }
            return itemId;
        }

        /// <summary>
        /// Ids outside 1–65535 clear the target. The switch itself happens later, when TickBlackbox
        /// sees the stored target differ from BlackboxLastTarget.
        /// </summary>
        public static void SetBlackboxTarget(PlanetFactory f, int entityId, int itemId)
        {
            if (!IsBlackbox(f, entityId)) { return; }
            int clean = itemId > 0 && itemId <= 65535 ? itemId : 0;
            if (clean == 0) { GameState.BlackboxTargets.Remove(GameState.Key(f, entityId)); }
            else { GameState.BlackboxTargets[GameState.Key(f, entityId)] = clean; }
        }

        /// <summary>
        /// One row of DescribeTree for the UI. Role takes one of the Role constants below, Chosen
        /// is -1 when no choice was stored, and Blocked is nonzero for overflow items.
        /// </summary>
        public sealed class BlackboxLine
        {
            public int ItemId;
            public int Consume;
            public int Produce;
            public int Role;
            public int Count;
            public List<RecipeProto> Producers;
            public int Chosen;
            public bool IsRaw;
            public int Blocked;
        }

        public const int RoleTarget = 0;
        public const int RoleCrafted = 1;
        public const int RoleRaw = 2;
        public const int RoleByproduct = 3;

        /// <summary>
        /// Linear search over the raws; returns -1 when the item is not an external input.
        /// </summary>
        private static int RawIndex(BlackboxTree t, int itemId)
        {
            for (int i = 0; i < t.RawIds.Length; i++) { if (t.RawIds[i] == itemId) { return i; } }
            return -1;
        }

        /// <summary>
        /// The list comes straight from the shared solver; EmitTreeLine stores it in BlackboxLine
        /// without copying.
        /// </summary>
        public static List<RecipeProto> Producers(int itemId) { return Solver.Producers(itemId); }

        /// <summary>
        /// A fresh policy is built per call, so the choice always reflects the settings passed in.
        /// </summary>
        private static RecipeProto ChooseProducer(int itemId, BlackboxSettings cfg, out int outIdx, out int per)
        {
            return Solver.Choose(itemId, new BlackboxPolicy(cfg), out outIdx, out per);
        }

        /// <summary>
        /// Trees keyed by target, settings signature and extraKinds; cleared completely once it
        /// holds more than 64 entries.
        /// </summary>
        private static readonly Dictionary<long, BlackboxTree> TreeCache = new Dictionary<long, BlackboxTree>();
        /// <summary>
        /// One solver instance is shared by every call; GetTree changes its MaxKinds temporarily
        /// and puts the old value back.
        /// </summary>
        private static readonly DSPEasy.Framework.Recipes.RecipeSolver Solver = new DSPEasy.Framework.Recipes.RecipeSolver
        {
            MaxKinds = 12,
            SpeedScale = 5,
            MaxRounds = 24
        };

        /// <summary>
        /// The normal lookup, with no kinds reserved for parked goods.
        /// </summary>
        private static BlackboxTree GetTree(int target, BlackboxSettings cfg)
        {
            return GetTree(target, cfg, 0);
        }

        /// <summary>
        /// Builds or returns the cached tree. A null plan is returned without being cached, so a
        /// target that cannot be solved runs the solver again on every call.
        /// </summary>
        private static BlackboxTree GetTree(int target, BlackboxSettings cfg, int extraKinds)
        {
            // Example: target 1101, signature 500 and extraKinds 0 give the key (1101 × 1000003 +
            // 500) × 64; the factor of 64 leaves the low bits for extraKinds values from 0 to 63.
            long key = ((long)target * 1000003L + (cfg != null ? cfg.Signature : 0)) * 64 + extraKinds;
            BlackboxTree cached;
            if (TreeCache.TryGetValue(key, out cached)) { return cached; }
            // Example: a limit of 12 with 5 extra kinds becomes 7, and 11 extra kinds would give
            // 1, which is raised to 3.
            int prev = Solver.MaxKinds; if (extraKinds > 0) { Solver.MaxKinds = Math.Max(3, prev - extraKinds); }
            DSPEasy.Framework.Recipes.RecipePlan plan;
            // The finally block restores the shared limit even when Plan throws, so a failure
            // cannot leave later plans restricted.
            try { plan = Solver.Plan(target, new BlackboxPolicy(cfg)); }
            finally { Solver.MaxKinds = prev; }
            if (plan == null) { return null; }
            // A plan reporting 0 outputs per batch is treated as producing 1.
            int o = Math.Max(1, plan.OutPer);
            // First pass only counts, so the arrays can be sized before the second pass fills them
            // in the same enumeration order.
            int cons = 0;
            foreach (KeyValuePair<int, int> c in plan.Consumed)
            {
                if (c.Key != target && !plan.External.ContainsKey(c.Key)) { cons++; }
            }
            // Ticks is the plan's ticks divided by 5 with a minimum of 1, so 600 plan ticks become
            // 120; BlackboxWorkTotal multiplies them back to 600 work units.
            BlackboxTree t = new BlackboxTree
            {
                Target = target,
                RawIds = new int[plan.External.Count],
                RawCounts = new int[plan.External.Count],
                OutIds = new int[] { target },
                OutCounts = new int[] { o },
                ByIds = new int[plan.Byprod.Count],
                ByCounts = new int[plan.Byprod.Count],
                ConsIds = new int[cons],
                ConsCounts = new int[cons],
                ProdIds = new int[plan.Produced.Count],
                ProdCounts = new int[plan.Produced.Count],
                Ticks = Math.Max(1, plan.Ticks / 5)
            };
            // The overflow array is kept by reference, not copied.
            t.OverflowIds = plan.Overflow;
            int i = 0;
            foreach (KeyValuePair<int, int> kv in plan.External) { t.RawIds[i] = kv.Key; t.RawCounts[i] = kv.Value; i++; }
            i = 0;
            foreach (KeyValuePair<int, int> kv in plan.Byprod) { t.ByIds[i] = kv.Key; t.ByCounts[i] = kv.Value; i++; }
            i = 0;
            foreach (KeyValuePair<int, int> kv in plan.Consumed)
            {
                if (kv.Key == target || plan.External.ContainsKey(kv.Key)) { continue; }
                t.ConsIds[i] = kv.Key; t.ConsCounts[i] = kv.Value; i++;
            }
            i = 0;
            foreach (KeyValuePair<int, int> kv in plan.Produced) { t.ProdIds[i] = kv.Key; t.ProdCounts[i] = kv.Value; i++; }
            // Clearing the whole cache once it passes 64 entries keeps its size bounded; cleared
            // trees are solved again on demand.
            if (TreeCache.Count > 64) { TreeCache.Clear(); }
            TreeCache[key] = t;
            return t;
        }

        /// <summary>
        /// Stored per entity in GameState.Defenses; GetDefenseConfig never returns a config with
        /// both switches off.
        /// </summary>
        public struct DefenseConfig
        {
            public bool AttackRelay;
            public bool AttackSpace;
        }

        /// <summary>
        /// Stored per entity in GameState.Turrets; SetTurretConfig clamps RangeAU to 0–15.
        /// </summary>
        public struct TurretConfig
        {
            public float RangeAU;
            public bool AttackRelay;
            public bool AttackSpace;
        }

        /// <summary>
        /// Builds the UI text on how machines change one batch. Example: Ticks 120 and ten machines
        /// whose speed factor is 1.0 give power 6, 600 / 6 = 100 ticks, about 1.67 seconds; with no
        /// machines power is 5, giving 120 ticks, 2 seconds.
        /// </summary>
        public static string DescribeBoost(PlanetFactory f, int entityId)
        {
            int target = GetBlackboxTarget(f, entityId);
            if (target <= 0) { return ""; }
            BlackboxTree tree = GetTree(target, GetSettings(f, entityId));
            if (tree == null) { return ""; }
            int machines; float ms;
            MachineBoost(f, entityId, out machines, out ms);
            int parallel = 1 + machines;
            // The speed halves are independent: machine items add parallelism only.
            float power = 5 + 0.1f * ms;
            // Rounded to whole ticks with a minimum of 1, then divided by 60 to get seconds.
            float actual = Math.Max(1, (int)(tree.Ticks * 5 / Math.Max(1.0f, power) + 0.5f)) / 60f;
            // With the machine slot empty the text reports one batch at a time and the base speed
            // of 5.
            if (machines <= 0)
            {
                return string.Format("制造机槽空着：1 并发，{0:0.##}x 倍速，单批 {1:0.##} 秒。\n塞入制造台可提升并发与倍速（每台 +1 并发、+单台倍率的 10%，最多 100 台）。",
                    5, actual);
            }
            return string.Format("塞入制造台 {0} 台：{1} 并发，{2:0.##}x 倍速，单批 {3:0.##} 秒。",
                machines, parallel, power, actual);
        }

        /// <summary>
        /// Starts far in the past so the very first warning is logged.
        /// </summary>
        private static long slotWarnAt = -100000;

        /// <summary>
        /// One throttle covers every message: after a warning, any other warning within the next
        /// 600 ticks is dropped.
        /// </summary>
        private static void WarnNoSlot(string what)
        {
            long gt = GameMain.gameTick;
            // A warning is logged only once 600 ticks have passed since the last one, whatever its
            // text.
            if (gt - slotWarnAt < 600) { return; }
            slotWarnAt = gt;
            Plugin.Log.LogWarning("[EasyBuildings] 超级黑箱仓储格不足：" + what);
        }

        /// <summary>
        /// Item names keyed by id; cleared completely once it holds more than 512 entries.
        /// </summary>
        private static readonly Dictionary<int, string> ItemNameCache = new Dictionary<int, string>();

        /// <summary>
        /// Takes from every entry holding the item, in storage order, and returns the amount
        /// actually taken, which is less than count when stock runs short.
        /// </summary>
        private static int StoreTake(StationComponent st, int itemId, int count)
        {
            int taken = 0;
            for (int i = 0; i < st.storage.Length && taken < count; i++)
            {
                if (st.storage[i].itemId != itemId) { continue; }
                int t = Math.Min(count - taken, st.storage[i].count);
                st.storage[i].count -= t; taken += t;
            }
            return taken;
        }

        /// <summary>
        /// Dirty flag set whenever an entry's item, max or logic mode is rewritten; it is shared by
        /// all factories and cleared by FlushStationSlotChanges.
        /// </summary>
        private static bool SlotWrote;

        /// <summary>
        /// Failures increment the shared ErrorLogged counter, so at most five warnings of any kind
        /// are logged over the whole session.
        /// </summary>
        private static void FlushStationSlotChanges(PlanetFactory f)
        {
            // Rebuild the station traffic once after storage entries were changed.
            if (!SlotWrote || f == null || f.transport == null) { return; }
            // The flag is cleared before the refresh, so a failed refresh is not retried by the
            // next flush.
            SlotWrote = false;
            try { f.transport.RefreshStationTraffic(0); }
            catch (Exception ex) { if (ErrorLogged++ < 5) { Plugin.Log.LogWarning("[EasyBuildings] 重建物流配对失败：" + ex.Message); } }
        }

        /// <summary>
        /// Adds to the first matching entry, limited by that entry's max or by cap when max is
        /// unset, and never opens a second entry for the same item. Returns the amount added, which
        /// is 0 when the entry is full or no entry is free.
        /// </summary>
        private static int StoreAdd(StationComponent st, int itemId, int count, int cap)
        {
            if (count <= 0 || itemId <= 0) { return 0; }
            // Merge into an existing slot first (never stack a second slot for the same item).
            for (int i = 0; i < st.storage.Length; i++)
            {
                if (st.storage[i].itemId != itemId) { continue; }
                // An existing entry's own max takes priority over the cap passed in.
                int limit = st.storage[i].max > 0 ? st.storage[i].max : cap;
                int add = Math.Min(count, limit - st.storage[i].count);
                if (add <= 0) { return 0; }
                st.storage[i].count += add;
                return add;
            }
            // A newly opened entry supplies locally and not remotely, and is limited to cap.
            for (int i = 0; i < st.storage.Length; i++)
            {
                if (st.storage[i].itemId != 0) { continue; }
                st.storage[i].itemId = itemId;
                st.storage[i].max = cap;
                st.storage[i].localLogic = ELogisticStorage.Supply;
                st.storage[i].remoteLogic = ELogisticStorage.None;
                int add = Math.Min(count, cap);
                st.storage[i].count = add;
                SlotWrote = true;
                return add;
            }
            return 0;
        }

        /// <summary>
        /// Default cap of 10000 for the target and raws.
        /// </summary>
        private static int StoreAdd(StationComponent st, int itemId, int count)
        {
            return StoreAdd(st, itemId, count, 10000);
        }

        /// <summary>
        /// Adds the full count every time: into a matching entry beyond its max, into a new entry
        /// whose count may exceed cap, or to the player when no entry is free. It therefore returns
        /// count whenever count and itemId are positive.
        /// </summary>
        private static int StoreAddOvershoot(StationComponent st, int itemId, int count, int cap)
        {
            // Batches already paid for are never discarded at the cap; overflow bypasses the cap
            // into the station's real storage, or goes to the player when no entry is free.
            if (count <= 0 || itemId <= 0) { return 0; }
            // The entry's max is ignored here, so the count can end up above it.
            for (int i = 0; i < st.storage.Length; i++)
            {
                if (st.storage[i].itemId != itemId) { continue; }
                st.storage[i].count += count;
                return count;
            }
            // A new entry gets max = cap, even when count is larger.
            for (int i = 0; i < st.storage.Length; i++)
            {
                if (st.storage[i].itemId != 0) { continue; }
                st.storage[i].itemId = itemId;
                st.storage[i].max = cap;
                st.storage[i].localLogic = ELogisticStorage.Supply;
                st.storage[i].remoteLogic = ELogisticStorage.None;
                st.storage[i].count = count;
                SlotWrote = true;
                return count;
            }
            // The warning goes through WarnNoSlot, so repeated overflows within 600 ticks are not
            // logged again.
            GiveToPlayer(itemId, count);
            WarnNoSlot("装不下 " + ItemName(itemId) + " × " + count + "，已直接放进玩家背包");
            return count;
        }

        /// <summary>
        /// Example: a raw needing 200 per batch gets max(10000, 200 × 101) = 20200; a byproduct of
        /// 5 per batch gets max(1000, 505) = 1000. The target is fixed at 10000.
        /// </summary>
        private static void EnsureSlots(StationComponent st, BlackboxTree tree, bool logistics)
        {
            // Pinned slot capacity scales with the per-batch amount so a slot's max does not
            // throttle a round.
            int margin = 101;
            // Entries are ensured in the order target, byproducts, raws, so when empty entries run
            // short the raws are the ones left without an entry.
            if (tree.Target > 0) { EnsureSlot(st, tree.Target, 10000, ELogisticStorage.Supply, logistics); }
            for (int i = 0; i < tree.ByIds.Length; i++)
            {
                int cap = Math.Max(BlackboxByproductCap, tree.ByCounts[i] * margin);
                EnsureSlot(st, tree.ByIds[i], cap, ELogisticStorage.Supply, logistics);
            }
            for (int i = 0; i < tree.RawIds.Length; i++)
            {
                // Raws are ensured as local demand, so logistics brings them in when LogisticsOn
                // is set.
                int cap = Math.Max(10000, tree.RawCounts[i] * margin);
                EnsureSlot(st, tree.RawIds[i], cap, ELogisticStorage.Demand, logistics);
            }
            // Pruning runs after the bill's entries exist, so it only sees goods that belong to no
            // part of the bill.
            PruneStaleSlots(st, tree, logistics);
        }

        /// <summary>
        /// An existing entry keeps its max and count; only an entry opened here gets cap. The local
        /// mode becomes None when logistics is off, and the remote mode is never touched.
        /// </summary>
        private static void EnsureSlot(StationComponent st, int itemId, int cap, ELogisticStorage logic, bool logistics)
        {
            int slot = -1;
            for (int i = 0; i < st.storage.Length; i++)
            {
                if (st.storage[i].itemId == itemId)
                {
                    slot = i;
                    break;
                }
            }
            // Without a matching entry the first empty one is claimed; when none is empty, a
            // rate-limited warning is logged and the item gets no entry.
            if (slot < 0)
            {
                for (int i = 0; i < st.storage.Length; i++)
                {
                    if (st.storage[i].itemId == 0)
                    {
                        slot = i;
                        break;
                    }
                }
                if (slot < 0)
                {
                    WarnNoSlot("没有空格，无法为 " + ItemName(itemId) + " 开格（尾部无关物资占用过多）");
                    return;
                }
                // ResetSlot clears the order numbers and modes, so the claimed entry starts fresh
                // before the mode is set below.
                ResetSlot(st, slot, itemId, cap);
            }
            // Turning logistics off sets the mode to None but keeps the entry and its goods.
            ELogisticStorage wanted = logistics ? logic : ELogisticStorage.None;
            if (st.storage[slot].localLogic != wanted)
            {
                st.storage[slot].localLogic = wanted;
                SlotWrote = true;
            }
        }

        /// <summary>
        /// Copies the entry out, overwrites every field and writes it back whole, so nothing from
        /// the previous item stays behind.
        /// </summary>
        private static void ResetSlot(StationComponent st, int slot, int itemId, int cap)
        {
            // Clear every field so a reused entry carries no previous order, priority or mode.
            StationStore store = st.storage[slot];
            // Passing itemId 0 and cap 0 marks the entry as empty for the other helpers.
            store.itemId = itemId;
            store.max = cap;
            store.count = 0;
            store.inc = 0;
            store.localOrder = 0;
            store.remoteOrder = 0;
            store.localLogic = ELogisticStorage.None;
            store.remoteLogic = ELogisticStorage.None;
            store.keepMode = 0;
            st.storage[slot] = store;
            SlotWrote = true;
        }

        /// <summary>
        /// Goods outside the bill stay on the station as local supply; empty entries outside the
        /// bill are freed. Stored intermediates fall into the first group, because only the target,
        /// raws and byproducts are skipped.
        /// </summary>
        private static void PruneStaleSlots(StationComponent st, BlackboxTree tree, bool logistics)
        {
            for (int i = 0; i < st.storage.Length; i++)
            {
                int itemId = st.storage[i].itemId;
                if (itemId == 0 || itemId == tree.Target || Contains(tree.RawIds, itemId) || Contains(tree.ByIds, itemId)) { continue; }
                // Only a change of mode sets SlotWrote, so a pass that finds nothing to change
                // triggers no traffic rebuild.
                if (st.storage[i].count > 0)
                {
                    if (st.storage[i].localLogic != ELogisticStorage.Supply)
                    {
                        st.storage[i].localLogic = ELogisticStorage.Supply;
                        SlotWrote = true;
                    }
                }
                else { ResetSlot(st, i, 0, 0); }
            }
        }

        /// <summary>
        /// A null array counts as containing nothing.
        /// </summary>
        private static bool Contains(int[] arr, int value)
        {
            if (arr == null) { return false; }
            for (int i = 0; i < arr.Length; i++) { if (arr[i] == value) { return true; } }
            return false;
        }

        /// <summary>
        /// Returns the stored machine item only when it is still an assembler according to LDB;
        /// otherwise it returns 0 and the slot reads as empty everywhere.
        /// </summary>
        public static int GetMachineItem(PlanetFactory f, int entityId)
        {
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length) { return 0; }
            MachineSlot m;
            if (!GameState.Machines.TryGetValue(GameState.Key(f, entityId), out m)) { return 0; }
            if (m.ItemId <= 0 || m.Count <= 0) { return 0; }
            ItemProto proto = LDB.items.Select(m.ItemId);
            // Assemblers are recognised through prefabDesc.isAssembler on the item proto.
            if (proto == null || proto.prefabDesc == null || !proto.prefabDesc.isAssembler) { return 0; }
            return m.ItemId;
        }

        /// <summary>
        /// Returns 0 whenever GetMachineItem does, even if a count is stored.
        /// </summary>
        public static int GetMachineCount(PlanetFactory f, int entityId)
        {
            if (GetMachineItem(f, entityId) <= 0) { return 0; }
            MachineSlot m;
            if (!GameState.Machines.TryGetValue(GameState.Key(f, entityId), out m)) { return 0; }
            return m.Count;
        }

        /// <summary>
        /// Counts above 100 are clamped; a non-positive item or count removes the slot entirely.
        /// </summary>
        public static void SetMachine(PlanetFactory f, int entityId, int itemId, int count)
        {
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length) { return; }
            long key = GameState.Key(f, entityId);
            if (itemId > 0 && count > 0)
            {
                count = Math.Min(count, 100);
                MachineSlot m = new MachineSlot();
                m.ItemId = itemId;
                m.Count = count;
                GameState.Machines[key] = m;
            }
            else { GameState.Machines.Remove(key); }
        }

        /// <summary>
        /// Example: 95 of the same assembler already stored and 10 wanted gives 5 added and a
        /// return of 5; the caller keeps the other 5.
        /// </summary>
        public static int AddMachines(PlanetFactory f, int entityId, int itemId, int want)
        {
            if (itemId <= 0 || want <= 0) { return 0; }
            ItemProto proto = LDB.items.Select(itemId);
            if (proto == null || proto.prefabDesc == null || !proto.prefabDesc.isAssembler) { return 0; }
            int cur = GetMachineItem(f, entityId);
            int count = GetMachineCount(f, entityId);
            // A different assembler type is refused while the slot holds another; the slot never
            // mixes types.
            if (cur != 0 && cur != itemId) { return 0; }
            int space = 100 - count;
            if (space <= 0) { return 0; }
            // Space is 100 minus the current count, so the stored total never passes 100.
            int add = Math.Min(space, want);
            SetMachine(f, entityId, itemId, count + add);
            return add;
        }

        /// <summary>
        /// Returns what was stored and empties the slot; handing the items anywhere is left to the
        /// caller.
        /// </summary>
        public static int ClearMachines(PlanetFactory f, int entityId, out int itemId)
        {
            itemId = GetMachineItem(f, entityId);
            int count = GetMachineCount(f, entityId);
            SetMachine(f, entityId, 0, 0);
            return count;
        }

        /// <summary>
        /// Example: a machine whose assemblerSpeed is 15000 gives a factor of 1.5, and 20 of them
        /// give a speedSum of 30, which BlackboxSpeed turns into 5 + 3 = 8.
        /// </summary>
        private static void MachineBoost(PlanetFactory f, int entityId, out int count, out float speedSum)
        {
            count = GetMachineCount(f, entityId);
            speedSum = 0f;
            if (count <= 0) { return; }
            ItemProto proto = LDB.items.Select(GetMachineItem(f, entityId));
            float sp = 1f;
            if (proto != null && proto.prefabDesc != null)
            {
                // The factor is floored at 0.1, so every stored machine adds at least that much.
                sp = Math.Max(0.1f, proto.prefabDesc.assemblerSpeed / 10000f);
            }
            // The count is clamped again here, so more than 100 stored machines still add only 100
            // to parallelism and speed.
            count = Math.Min(count, 100);
            speedSum = sp * count;
        }

        /// <summary>
        /// Returns null on any invalid entity or station id; unlike TickBlackbox it does not check
        /// that the station's own id matches.
        /// </summary>
        public static StationComponent StationOf(PlanetFactory f, int entityId)
        {
            if (f == null || f.entityPool == null || f.transport == null) { return null; }
            if (entityId <= 0 || entityId >= f.entityPool.Length) { return null; }
            // The station index comes from the entity record, so an entity without a station
            // yields null.
            int sid = f.entityPool[entityId].stationId;
            if (sid <= 0 || sid >= f.transport.stationPool.Length) { return null; }
            return f.transport.stationPool[sid];
        }

        /// <summary>
        /// Reports status plus progress for the UI. Example: total 600, work 300, speed 6 and 50
        /// ticks done give 50 remaining ticks and a ratio of 50 / (50 + 50) = 0.5.
        /// </summary>
        public static int GetBlackboxProgress(PlanetFactory f, int entityId, out float ratio, out int periodTicks, out int remainTicks, out string reason)
        {
            ratio = 0f;
            periodTicks = 0;
            remainTicks = 0;
            reason = "";
            int target = GetBlackboxTarget(f, entityId);
            if (target <= 0) { return BlackboxNoTarget; }
            StationComponent st = StationOf(f, entityId);
            if (st == null) { return BlackboxWaiting; }
            BlackboxSettings cfg = GetSettings(f, entityId);
            BlackboxTree tree = GetTree(target, cfg);
            if (tree == null) { return cfg.WorkOn ? BlackboxWaiting : BlackboxWorkOff; }
            int machines; float ms;
            MachineBoost(f, entityId, out machines, out ms);
            float speed = BlackboxSpeed(ms);
            BlackboxBatchProfile p = GetBatchProfile(f, entityId, tree);
            // Without a matching run the period is estimated from the profile: WorkTotal / speed,
            // rounded, at least 1.
            periodTicks = Math.Max(1, (int)(p.WorkTotal / speed + 0.5f));
            BlackboxRunState run;
            // A run counts only if its target and signature still match; otherwise it is handled
            // as if no round were active.
            if (GameState.BlackboxRuns.TryGetValue(GameState.Key(f, entityId), out run) && run != null && run.Target == target && run.Signature == cfg.Signature)
            {
                float total = Math.Max(1f, run.Total);
                periodTicks = Math.Max(1, (int)(total / speed + 0.5f));
                // A completed round that has not settled is shown as full progress while waiting;
                // the reason text tells whether outputs or stock are holding it back.
                if (run.Work >= run.Total)
                {
                    ratio = 1f;
                    remainTicks = 0;
                    if (!cfg.WorkOn) { return BlackboxWorkOff; }
                    reason = BlackboxOutputBlocked(st, tree) ? "本轮已完成，产物/副产物格已满（或 12 格被占满），等清格" : BlackboxWaitReason(st, p, machines);
                    return BlackboxWaiting;
                }
                // Remaining ticks round up, so any work left shows at least 1 tick.
                int wr = (int)Math.Ceiling(UnityEngine.Mathf.Max(0f, total - run.Work) / speed);
                int done = Math.Max(0, run.Ticks);
                // The ratio is based on ticks already spent rather than work, so it follows speed
                // changes during the round.
                ratio = done <= 0 ? 0f : UnityEngine.Mathf.Clamp01(done / (float)(done + Math.Max(0, wr)));
                remainTicks = wr;
                return cfg.WorkOn ? BlackboxRunning : BlackboxWorkOff;
            }
            // Without an active round, turning work off takes priority over any waiting reason.
            if (!cfg.WorkOn) { return BlackboxWorkOff; }
            reason = BlackboxWaitReason(st, p, machines);
            return BlackboxWaiting;
        }

        /// <summary>
        /// Checks in priority order: target full, then each byproduct full, then the first raw with
        /// less stock than one batch; the first hit becomes the UI text.
        /// </summary>
        private static string BlackboxWaitReason(StationComponent st, BlackboxBatchProfile p, int machines)
        {
            int tcap = SlotCap(st, p.Target, 10000);
            int tcount = StoreCount(st, p.Target);
            if (tcount >= tcap) { return "产物已满（" + ItemName(p.Target) + " " + tcount + "/" + tcap + "），等物流拉走"; }
            for (int i = 0; i < p.ByproductIds.Length; i++)
            {
                int cap = SlotCap(st, p.ByproductIds[i], BlackboxByproductCap);
                int count = StoreCount(st, p.ByproductIds[i]);
                if (count >= cap) { return "副产物已满（" + ItemName(p.ByproductIds[i]) + " " + count + "/" + cap + "）"; }
            }
            // Computed once up front so the messages can show how many batches current stock
            // allows.
            int batches = BlackboxStockBatches(st, p, machines);
            for (int i = 0; i < p.RawIds.Length; i++)
            {
                int need = p.RawCounts[i];
                int have = StoreCount(st, p.RawIds[i]);
                if (have >= need) { continue; }
                int cap = SlotCap(st, p.RawIds[i], 10000);
                string msg = "缺料（可能是中间产物）：" + ItemName(p.RawIds[i]) + " " + have + "/" + need;
                // When an entry's max is below one batch's need, the entry can never hold enough,
                // and the message says so.
                if (cap < need) { msg += "；仓储格上限 " + cap + " 小于单批用量 " + need; }
                else if (batches > 1) { msg += "（当前原料可造 " + batches + " 批）"; }
                return msg;
            }
            // With every raw covered, the message only says the box is waiting, and how many
            // batches would settle when there are more than one.
            return batches <= 1 ? "等待中" : "等待中（结算时最多 " + batches + " 批）";
        }

        /// <summary>
        /// Falls back to the numeric id when LDB does not know the item.
        /// </summary>
        private static string ItemName(int itemId)
        {
            string name;
            if (ItemNameCache.TryGetValue(itemId, out name)) { return name; }
            ItemProto p = LDB.items.Select(itemId);
            name = p != null ? p.Name : itemId.ToString();
            // Clearing the whole cache once it holds more than 512 names keeps it bounded.
            if (ItemNameCache.Count > 512) { ItemNameCache.Clear(); }
            ItemNameCache[itemId] = name;
            return name;
        }

        /// <summary>
        /// Builds the summary text: inputs per batch, output per batch and base time, then the
        /// batch count and round time at the current speed, plus a note on parked goods.
        /// </summary>
        public static string DescribeBlackbox(PlanetFactory f, int entityId)
        {
            int target = GetBlackboxTarget(f, entityId);
            if (target <= 0) { return ""; }
            BlackboxTree tree = GetTree(target, GetSettings(f, entityId));
            if (tree == null) { return "该产物无法拆解（需要输入的物品 + 产物 + 副产物超过 " + 12 + " 格，或没有配方）。"; }
            StringBuilder sb = new StringBuilder();
            sb.Append("需要输入（可能是中间产物）：");
            for (int i = 0; i < tree.RawIds.Length; i++)
            {
                if (i > 0) { sb.Append("、"); }
                ItemProto ip = LDB.items.Select(tree.RawIds[i]);
                sb.Append(ip != null ? ip.Name : tree.RawIds[i].ToString());
                sb.Append(" ×").Append(tree.RawCounts[i]);
            }
            // Base time is tree.Ticks / 60, the time at the default speed of 5 before machines are
            // counted.
            sb.Append("\n一批产出 ").Append(tree.OutCounts[0]).Append(" 个，耗时 ").Append((tree.Ticks / 60f).ToString("0.0")).Append(" 秒（5.0x）");
            int machines; float ms;
            MachineBoost(f, entityId, out machines, out ms);
            StationComponent st = StationOf(f, entityId);
            if (st != null)
            {
                // The round time shown is WorkTotal / speed / 60; for 600 work units at speed 6
                // that is about 1.7 seconds.
                BlackboxBatchProfile p = GetBatchProfile(f, entityId, tree);
                int batches = BlackboxStockBatches(st, p, machines);
                float power = BlackboxSpeed(ms);
                sb.Append("；按当前原料最多 ").Append(batches).Append(" 批，本轮耗时 ")
                  .Append((p.WorkTotal / power / 60f).ToString("0.0")).Append(" 秒");
                // The same count that decides whether GetTreeForSlots rebuilds with fewer kinds.
                int parked = CountParkedKinds(st, tree);
                if (parked > 0) { sb.Append("\n尾部有 ").Append(parked).Append(" 格与当前目标无关的物资（已设为供给）。"); }
            }
            sb.Append("。");
            return sb.ToString();
        }

        /// <summary>
        /// Lists the target first, then the inputs reached by following the chosen producers from
        /// it, then any remaining intermediates, raws and byproducts. The shared seen set means
        /// each item appears once, under the first role that reached it.
        /// </summary>
        public static List<BlackboxLine> DescribeTree(PlanetFactory f, int entityId)
        {
            List<BlackboxLine> lines = new List<BlackboxLine>();
            int target = GetBlackboxTarget(f, entityId);
            if (target <= 0) { return lines; }
            BlackboxSettings cfg = GetSettings(f, entityId);
            BlackboxTree tree = GetTree(target, cfg);
            if (tree == null) { return lines; }
            // Items listed once are skipped in every later pass.
            HashSet<int> seen = new HashSet<int>();
            // The recursion from the target adds most of the tree; the loops below only add items
            // it did not reach.
            EmitTreeLine(tree, cfg, target, RoleTarget, lines, seen, 0);
            // Intermediates missed by the recursion, for example behind an overflow item, are
            // still listed here.
            for (int i = 0; i < tree.ConsIds.Length; i++) { EmitTreeLine(tree, cfg, tree.ConsIds[i], RoleCrafted, lines, seen, 0); }
            for (int i = 0; i < tree.RawIds.Length; i++) { EmitTreeLine(tree, cfg, tree.RawIds[i], RoleRaw, lines, seen, 0); }
            for (int i = 0; i < tree.ByIds.Length; i++) { EmitTreeLine(tree, cfg, tree.ByIds[i], RoleByproduct, lines, seen, 0); }
            return lines;
        }

        /// <summary>
        /// Adds one line and, for the target or a crafted item that is neither forced raw nor
        /// blocked, recurses into the inputs of its chosen producer. The depth limit of 64 and the
        /// seen set keep cycles from recursing without end.
        /// </summary>
        private static void EmitTreeLine(BlackboxTree t, BlackboxSettings cfg, int itemId, int hintRole, List<BlackboxLine> lines, HashSet<int> seen, int depth)
        {
            // seen.Add doubles as the duplicate check: it returns false when the item was already
            // listed.
            if (itemId <= 0 || depth > 64 || !seen.Add(itemId)) { return; }
            List<RecipeProto> producers = Producers(itemId);
            // Forced means the player marked an item raw although a recipe exists; items with no
            // recipe are never counted as forced.
            bool forced = producers.Count > 0 && cfg != null && cfg.Raw.Contains(itemId);
            int blocked = OverflowOf(t, itemId);
            int role = hintRole;
            // Example: an item with producers that is in ByIds and consumed nowhere in the tree
            // becomes a byproduct even when reached as crafted, while an item without producers
            // always becomes raw.
            if (itemId == t.Target) { role = RoleTarget; }
            else if (hintRole == RoleByproduct) { role = RoleByproduct; }
            else if (producers.Count == 0) { role = RoleRaw; }
            else if (Contains(t.ByIds, itemId) && TreeConsume(t, itemId) == 0) { role = RoleByproduct; }
            // The target shows its output per batch; byproducts show their output count;
            // everything else shows the larger of consumed and produced.
            int cons, prod, count;
            // The target shows how much the tree consumes of it, if anything, next to its output.
            if (role == RoleTarget) { cons = TreeConsume(t, itemId); prod = t.OutCounts.Length > 0 ? t.OutCounts[0] : 0; count = prod; }
            else if (role == RoleByproduct) { cons = 0; prod = TreeByCount(t, itemId); count = prod; }
            else { cons = TreeConsume(t, itemId); prod = TreeProduce(t, itemId); count = Math.Max(cons, prod); if (count <= 0) { count = cons; } }
            // The producer list is stored as the solver returned it, so the UI can offer the same
            // indices RecipeChoice uses.
            lines.Add(new BlackboxLine
            {
                ItemId = itemId,
                Consume = cons,
                Produce = prod,
                Count = count,
                Role = role,
                Producers = producers,
                Chosen = ChosenIndex(itemId, cfg),
                IsRaw = producers.Count > 0 && forced,
                Blocked = blocked
            });
            // Raw and byproduct lines are leaves; only the target and crafted items expand.
            if (role != RoleTarget && role != RoleCrafted) { return; }
            // Only walk through an explicitly expanded item. Forced raw and over-capacity are sinks.
            if (forced || blocked != 0) { return; }
            int outx, per;
            // Uses the same choice rules as the solver, so the displayed inputs follow the stored
            // choice.
            RecipeProto rp = ChooseProducer(itemId, cfg, out outx, out per);
            if (rp == null || rp.Items == null) { return; }
            for (int i = 0; i < rp.Items.Length; i++)
            {
                // Inputs are passed down as crafted; the role logic above turns those without
                // producers into raw lines.
                EmitTreeLine(t, cfg, rp.Items[i], RoleCrafted, lines, seen, depth + 1);
            }
        }

        /// <summary>
        /// -1 means no stored choice, in which case the policy uses producer 0.
        /// </summary>
        private static int ChosenIndex(int itemId, BlackboxSettings cfg)
        {
            int idx;
            return cfg != null && cfg.RecipeChoice.TryGetValue(itemId, out idx) ? idx : -1;
        }

        /// <summary>
        /// Returns BlockedCapacity when the item is in the tree's overflow list, otherwise 0.
        /// </summary>
        private static int OverflowOf(BlackboxTree t, int itemId)
        {
            if (t.OverflowIds == null) { return 0; }
            for (int i = 0; i < t.OverflowIds.Length; i++) { if (t.OverflowIds[i] == itemId) { return BlockedCapacity; } }
            return 0;
        }

        /// <summary>
        /// Looks in the consumed intermediates first, then falls back to the raw counts, so raws
        /// also report a consumption.
        /// </summary>
        private static int TreeConsume(BlackboxTree t, int itemId)
        {
            for (int i = 0; i < t.ConsIds.Length; i++) { if (t.ConsIds[i] == itemId) { return t.ConsCounts[i]; } }
            // Raw inputs are kept apart from the crafted ones.
            int raw = RawIndex(t, itemId);
            return raw >= 0 ? t.RawCounts[raw] : 0;
        }

        /// <summary>
        /// Returns 0 for items the plan never produces.
        /// </summary>
        private static int TreeProduce(BlackboxTree t, int itemId)
        {
            for (int i = 0; i < t.ProdIds.Length; i++) { if (t.ProdIds[i] == itemId) { return t.ProdCounts[i]; } }
            return 0;
        }

        /// <summary>
        /// Returns 0 for items that are not byproducts.
        /// </summary>
        private static int TreeByCount(BlackboxTree t, int itemId)
        {
            for (int i = 0; i < t.ByIds.Length; i++) { if (t.ByIds[i] == itemId) { return t.ByCounts[i]; } }
            return 0;
        }

        /// <summary>
        /// Writes fresh defaults: no recipe choices, no raw marks, work on and logistics off.
        /// </summary>
        public static void ResetSettings(PlanetFactory f, int entityId)
        {
            if (!IsBlackbox(f, entityId)) { return; }
            BlackboxSettings s = new BlackboxSettings();
            s.Rehash();
            WriteSettings(f, entityId, s);
        }

        /// <summary>
        /// Shared default returned by GetSettings; every edit path in this class clones it before
        /// changing anything.
        /// </summary>
        private static readonly BlackboxSettings DefaultBlackboxSettings = new BlackboxSettings();
        /// <summary>
        /// Last target seen per entity, used by TickBlackbox to detect a change. It is
        /// runtime-only, so after ResetRuntimeCaches the first tick only records the target and
        /// does not switch.
        /// </summary>
        private static readonly Dictionary<long, int> BlackboxLastTarget = new Dictionary<long, int>();

        /// <summary>
        /// Uses the first entry holding the item; an unset or non-positive max and a missing entry
        /// both give the fallback.
        /// </summary>
        private static int SlotCap(StationComponent st, int itemId, int fallback)
        {
            for (int i = 0; i < st.storage.Length; i++)
            {
                if (st.storage[i].itemId != itemId) { continue; }
                return st.storage[i].max <= 0 ? fallback : st.storage[i].max;
            }
            return fallback;
        }

        /// <summary>
        /// Sums every entry holding the item, in case more than one does.
        /// </summary>
        private static int StoreCount(StationComponent st, int itemId)
        {
            int sum = 0;
            for (int i = 0; i < st.storage.Length; i++)
            {
                if (st.storage[i].itemId == itemId) { sum += st.storage[i].count; }
            }
            return sum;
        }

        /// <summary>
        /// Per-tick driver for one black box. It detects a target change, resolves the tree,
        /// maintains the storage entries every 30 ticks, refills station energy, discards runs made
        /// under other settings, and then starts or advances a round.
        /// </summary>
        private static void TickBlackbox(PlanetFactory f, ref EntityData e)
        {
            int target = GetBlackboxTarget(f, e.id);
            if (target <= 0) { return; }
            if (e.stationId <= 0) { return; }
            PlanetTransport tr = f.transport;
            if (tr == null || tr.stationPool == null) { return; }
            StationComponent st = tr.stationPool[e.stationId];
            if (st == null || st.id != e.stationId || st.storage == null) { return; }
            long key = GameState.Key(f, e.id);
            int prevTarget;
            // The switch runs before the settings are read below, so cfg already reflects the work
            // and logistics flags the switch turned off.
            if (BlackboxLastTarget.TryGetValue(key, out prevTarget) && prevTarget != target) { SwitchBlackboxTarget(f, ref e, st, key, target); }
            BlackboxLastTarget[key] = target;
            // Read after any switch so the flags and signature below are current.
            BlackboxSettings cfg = GetSettings(f, e.id);
            // May return a tree limited to fewer kinds when parked goods fill entries; it is
            // cached under its own key, so the batch profile follows it.
            BlackboxTree tree = GetTreeForSlots(f, target, cfg, st);
            if (tree == null) { return; }
            // Slot maintenance runs only every BlackboxMaintTicks ticks per entity.
            if ((GameMain.gameTick + e.id) % BlackboxMaintTicks == 0) { RequestTrafficRefresh(st); EnsureSlots(st, tree, cfg.LogisticsOn); }
            // Runs every tick, so the station's energy is topped up even between maintenance
            // passes.
            EnsureStationEnergy(f, ref e, st);
            FlushStationSlotChanges(f);
            // A round started for another target or other settings is refunded and dropped.
            BlackboxRunState run;
            // A missing entry leaves run null, which leads to StartBlackboxRound below.
            GameState.BlackboxRuns.TryGetValue(key, out run);
            if (run != null)
            {
                // Editing recipe choices or raw marks changes the signature, so the old round is
                // refunded and dropped here.
                if (run.Target != target || run.Signature != cfg.Signature)
                {
                    RefundBlackboxRound(st, run);
                    GameState.BlackboxRuns.Remove(key);
                    run = null;
                    FlushStationSlotChanges(f);
                }
            }
            // Rounds that still hold reserved raws are refunded and continue without a reservation.
            if (run != null && run.RawIds != null && run.RawIds.Length > 0)
            {
                // The run stays active with its work intact; only its reservation is returned and
                // cleared, so it is refunded only once.
                RefundBlackboxRound(st, run);
                run.Batches = 0;
                run.RawIds = null;
                run.RawCounts = null;
                FlushStationSlotChanges(f);
            }
            // With work off the run is kept with its work unchanged, so switching back on
            // continues it.
            if (!cfg.WorkOn) { SetBlackboxPower(f, ref e, 2000000L); return; }
            int machines; float ms;
            // Machine speed is read each tick, so adding machines speeds up a round already in
            // progress.
            MachineBoost(f, e.id, out machines, out ms);
            float speed = BlackboxSpeed(ms);
            // The profile only changes when the tree instance does, so this is normally a
            // dictionary hit.
            BlackboxBatchProfile p = GetBatchProfile(f, e.id, tree);
            // A round accumulates work each tick; ingredients are taken when it completes.
            if (run == null) { StartBlackboxRound(f, ref e, st, tree, p, cfg, key, machines); return; }
            // A stored run advances; without one, the line above tried to start one and returned.
            AdvanceBlackboxRound(f, ref e, st, tree, p, key, run, speed, machines);
        }

        /// <summary>
        /// Example: a machine speedSum of 30 gives 5 + 3 = 8 work units per tick.
        /// </summary>
        private static float BlackboxSpeed(float machineSpeed)
        {
            float power = 5 + 0.1f * machineSpeed;
            // The lower bound of 1 only matters for a negative machine speed; any non-negative sum
            // already yields at least 5.
            return power < 1f ? 1f : power;
        }

        // Work units per batch: the tree's base ticks at the default 5x speed.
        private static float BlackboxWorkTotal(BlackboxTree tree)
        {
            // The floor of 1 keeps a round from completing with zero work.
            return Math.Max(1f, tree.Ticks * 5);
        }

        // Whole batches the stock can feed (raw only), capped by the concurrency.
        private static int BlackboxStockBatches(StationComponent st, BlackboxBatchProfile p, int machines)
        {
            // Example: 3 machines allow 4 batches; raws needing 10 and 25 per batch with 55 and 60
            // in stock allow 5 and 2, so the result is min(4, 5, 2) = 2.
            int cap = 1 + machines;
            for (int i = 0; i < p.RawIds.Length; i++)
            {
                int need = p.RawCounts[i];
                if (need <= 0) { continue; }
                // Integer division counts whole batches only; stock for part of a batch does not
                // count.
                cap = Math.Min(cap, StoreCount(st, p.RawIds[i]) / need);
            }
            return Math.Max(0, cap);
        }

        /// <summary>
        /// Divides the given value by 60 before storing it as the consumer's required energy per
        /// tick.
        /// </summary>
        private static void SetBlackboxPower(PlanetFactory f, ref EntityData e, long energy)
        {
            if (e.powerConId <= 0) { return; }
            PowerSystem ps = f.powerSystem;
            if (ps == null || ps.consumerPool == null || e.powerConId >= ps.consumerPool.Length) { return; }
            // Example: 90,000,000 becomes 1,500,000 and 2,000,000 becomes 33,333.
            ps.consumerPool[e.powerConId].requiredEnergy = energy / 60L;
        }

        /// <summary>
        /// Raises the charger node's request by whatever the network has spare, up to the free room
        /// in the mecha core, but only while the player is on this planet within 150 units of the
        /// node. In every other case the request is left as it was.
        /// </summary>
        private static void TickCharger(PlanetFactory f, ref EntityData e)
        {
            if (e.powerNodeId <= 0) { return; }
            PowerSystem ps = f.powerSystem;
            if (ps == null || ps.nodePool == null || ps.netPool == null) { return; }
            ref PowerNodeComponent n = ref ps.nodePool[e.powerNodeId];
            if (n.id != e.powerNodeId || !n.isCharger) { return; }
            int net = n.networkId;
            if (net <= 0 || net >= ps.netCursor) { return; }
            PowerNetwork g = ps.netPool[net];
            if (g == null || g.id != net) { return; }
            // Request what the network can spare, capped at the mecha core's free capacity,
            // while the player is on the charger's planet and within range of it.
            long need = g.energyCapacity - g.energyServed;
            if (need <= 0L) { return; }
            Player mainPlayer = GameMain.mainPlayer;
            Mecha mecha = mainPlayer != null ? mainPlayer.mecha : null;
            // The player must be on the charger's own planet; planetId is compared with the
            // factory's planet.
            if (mecha == null || mainPlayer == null || mainPlayer.planetId != f.planetId) { return; }
            Vector3 dist = mainPlayer.position - n.powerPoint;
            float rng = 150f;
            // Compares squared distances, so 150 units means 22,500 squared.
            if (dist.sqrMagnitude > rng * rng) { return; }
            double space = mecha.coreEnergyCap - mecha.coreEnergy;
            if (space <= 0.5) { return; }
            // Example: 5,000,000 spare and 2,000,000 free in the core gives 2,000,000.
            long give = (long)Math.Min(need, space);
            // The node's idle draw is kept and the transfer is added on top of it.
            long perTick = n.idleEnergyPerTick + give;
            if (perTick < 1L) { perTick = 1L; }
            // The field is an int, so larger requests are clamped to int.MaxValue.
            n.requiredEnergy = perTick > int.MaxValue ? int.MaxValue : (int)perTick;
        }

        /// <summary>
        /// Only sets the flag; Tick performs the rebuild, throttled to once per 60 ticks.
        /// </summary>
        private static void RequestTrafficRefresh(StationComponent st)
        {
            // Request a traffic rebuild only when drones are idle and no local pair exists yet.
            if (st == null || st.idleDroneCount <= 0) { return; }
            // A station that already has local pairs does not need a rebuild.
            if (st.localPairCount > 0) { return; }
            NeedTrafficRefresh = true;
        }

        /// <summary>
        /// Raises the station's energyMax to at least 4,000,000, then fills its energy whenever the
        /// entity's network is served at 5% or more.
        /// </summary>
        private static void EnsureStationEnergy(PlanetFactory f, ref EntityData e, StationComponent st)
        {
            // Keep the station's drone energy full while the entity's power network is served.
            if (st == null) { return; }
            // Raised once and never lowered again.
            if (st.energyMax < 4000000L) { st.energyMax = 4000000L; }
            if (st.energy >= st.energyMax) { return; }
            PowerSystem ps = f.powerSystem;
            if (ps == null || ps.consumerPool == null || ps.networkServes == null) { return; }
            if (e.powerConId <= 0 || e.powerConId >= ps.consumerPool.Length) { return; }
            PowerConsumerComponent pc = ps.consumerPool[e.powerConId];
            if (pc.networkId <= 0 || pc.networkId >= ps.networkServes.Length) { return; }
            // Below a 5% serve ratio the energy is left as it is and drains normally.
            if (ps.networkServes[pc.networkId] < 0.05f) { return; }
            st.energy = st.energyMax;
        }

        /// <summary>
        /// Logs one line per miner or black box that has a valid station, listing its pairs,
        /// drones, energy and assigned entries. DiagLogs is static, so the three-line limit covers
        /// the whole session.
        /// </summary>
        private static void DiagnoseTransport(PlanetFactory f)
        {
            if (f.transport == null || f.transport.stationPool == null) { return; }
            // Walks entity indices up to entityCursor and skips dead entries whose id differs from
            // their index.
            for (int i = 1; i < f.entityCursor; i++)
            {
                ref EntityData e = ref f.entityPool[i];
                if (e.id != i) { continue; }
                if (e.protoId != ProtoInjector.SuperMiner && e.protoId != ProtoInjector.SuperBlackbox) { continue; }
                if (e.stationId <= 0 || e.stationId >= f.transport.stationPool.Length) { continue; }
                StationComponent st = f.transport.stationPool[e.stationId];
                if (st == null || st.id != e.stationId) { continue; }
                StringBuilder sb = new StringBuilder();
                sb.Append("[EasyBuildings] 物流诊断 id=").Append(e.id)
                  .Append(" station=").Append(st.id)
                  .Append(" pairs=").Append(st.localPairCount)
                  .Append(" idle=").Append(st.idleDroneCount)
                  .Append(" work=").Append(st.workDroneCount)
                  .Append(" energy=").Append(st.energy).Append('/').Append(st.energyMax)
                  .Append(" et=").Append(st.energyPerTick)
                  .Append(" rangeDrones=").Append(st.tripRangeDrones)
                  .Append(" dock=").Append(st.droneDock.ToString("0.0"))
                  .Append(" slots=");
                for (int j = 0; j < st.storage.Length; j++)
                {
                    if (st.storage[j].itemId <= 0) { continue; }
                    sb.Append('[').Append(st.storage[j].itemId).Append(':').Append(st.storage[j].localLogic)
                      .Append(':').Append(st.storage[j].count).Append('/').Append(st.storage[j].max)
                      .Append(":o").Append(st.storage[j].localOrder).Append(']');
                }
                Plugin.Log.LogInfo(sb.ToString());
                DiagLogs++;
                // Stops as soon as the session total reaches three lines, even partway through a
                // factory.
                if (DiagLogs >= 3) { return; }
            }
        }

        /// <summary>
        /// The set of proto ids Tick registers in the roster and dispatches.
        /// </summary>
        private static bool IsOursProto(int protoId)
        {
            return protoId == ProtoInjector.SuperMiner || protoId == ProtoInjector.RemoteCharger || protoId == ProtoInjector.SuperGenerator
                || protoId == ProtoInjector.SuperTurret || protoId == ProtoInjector.SuperDefenseStation || protoId == ProtoInjector.SuperSorter
                || protoId == ProtoInjector.SuperLab || protoId == ProtoInjector.SuperBlackbox || protoId == ProtoInjector.SuperEjector;
        }

        /// <summary>
        /// Shared counter; each catch block here logs only while it is below 5, so at most five
        /// warnings are logged overall.
        /// </summary>
        public static int ErrorLogged;

        /// <summary>
        /// Base amounts for one miner output step, run every 10 ticks; AmountOf scales them by
        /// rate, power serve ratio and speed factor.
        /// </summary>
        private const int GasPerTick = 1;
        private const int WaterPerTick = 1;
        private const int VeinPerTick = 3;

        /// <summary>
        /// Removes in constant time by moving the last element into the gap; the caller decrements
        /// its index so the moved element is visited next.
        /// </summary>
        private static void SwapRemove(List<int> list, int index)
        {
            int last = list.Count - 1;
            list[index] = list[last];
            list.RemoveAt(last);
        }

        /// <summary>
        /// Scanned is the next entity index to examine, Cursor and Count are the entityCursor and
        /// entityCount seen at the last update, and Ids lists the entities of ours found so far.
        /// </summary>
        private sealed class PlanetRoster
        {
            public int Scanned;
            public int Cursor;
            public int Count;
            public long RebuiltTick;
            public readonly List<int> Ids = new List<int>();
        }

        /// <summary>
        /// Keyed by planet id, so each factory keeps its own roster.
        /// </summary>
        private static readonly Dictionary<int, PlanetRoster> Rosters = new Dictionary<int, PlanetRoster>();
        /// <summary>
        /// Per miner: product id to the vein index where the next search starts.
        /// </summary>
        private static readonly Dictionary<long, Dictionary<int, int>> VeinCursor = new Dictionary<long, Dictionary<int, int>>();
        /// <summary>
        /// Per miner: the fractional amount of vein depletion carried between steps, shared by all
        /// of that miner's products.
        /// </summary>
        private static readonly Dictionary<long, float> CostAcc = new Dictionary<long, float>();

        /// <summary>
        /// Brings the roster up to date, dispatches every listed entity to its handler, then
        /// performs a pending traffic rebuild and the periodic diagnostics.
        /// </summary>
        public static void Tick(PlanetFactory factory)
        {
            if (!ProtoInjector.Injected || factory == null || factory.entityPool == null) { return; }
            EntityData[] pool = factory.entityPool;
            int cursor = factory.entityCursor;
            int ourCount = factory.entityCount;
            PlanetRoster r;
            // A new roster starts at index 1; index 0 is never an entity.
            if (!Rosters.TryGetValue(factory.planetId, out r)) { r = new PlanetRoster { Scanned = 1 }; Rosters[factory.planetId] = r; }
            // Any change in the entity cursor or count since the last tick counts as a change.
            bool countChanged = cursor != r.Cursor || ourCount != r.Count;
            // Example: cursor 100 → 103 and count 50 → 53 is a pure append, so only indices
            // 100–102 need scanning; a removal or a reused index shows up as mismatched deltas and
            // forces a rebuild.
            bool appended = countChanged && cursor > r.Cursor && ourCount > r.Count && (cursor - r.Cursor) == (ourCount - r.Count);
            // The periodic rebuild catches changes the append test cannot see, such as an index
            // reused without any change in cursor or count.
            if (r.Scanned > cursor || (countChanged && !appended) || GameMain.gameTick - r.RebuiltTick >= RosterRebuildTicks)
            {
                // rebuild the compact index
                r.Ids.Clear(); r.Scanned = 1; r.Cursor = cursor; r.Count = ourCount; r.RebuiltTick = GameMain.gameTick;
            }
            // Never reads past the pool's length, even if the cursor is larger.
            int limit = Math.Min(cursor, pool.Length);
            for (int i = r.Scanned; i < limit; i++)
            {
                if (pool[i].id == i && IsOursProto(pool[i].protoId)) { r.Ids.Add(i); }
            }
            // After this, the next tick only scans entities appended beyond the limit.
            r.Scanned = limit;
            r.Cursor = cursor;
            r.Count = ourCount;
            List<int> ids = r.Ids;
            // Ids are checked again each tick, because entities can be removed between rebuilds.
            for (int i = 0; i < ids.Count; i++)
            {
                int idx = ids[i];
                // The index is decremented after SwapRemove so the element moved into this
                // position is checked too.
                if (idx < 0 || idx >= pool.Length) { SwapRemove(ids, i--); continue; }
                ref EntityData e = ref pool[idx];
                // A reused index holding a proto that is not ours is dropped here, as is an entity
                // that died.
                if (e.id != idx || !IsOursProto(e.protoId)) { SwapRemove(ids, i--); continue; }
                // Each handler gets the entity by ref and may change it in the pool.
                int pp = e.protoId;
                if (pp == ProtoInjector.SuperMiner) { TickMiner(factory, ref e); }
                else if (pp == ProtoInjector.RemoteCharger) { TickCharger(factory, ref e); }
                else if (pp == ProtoInjector.SuperGenerator) { TickGenerator(factory, ref e); }
                else if (pp == ProtoInjector.SuperTurret) { TickTurret(factory, ref e); }
                else if (pp == ProtoInjector.SuperDefenseStation) { TickDefenseStation(factory, ref e); }
                else if (pp == ProtoInjector.SuperSorter) { EnsureSorter(factory, ref e); }
                else if (pp == ProtoInjector.SuperLab) { TickLab(factory, ref e); }
                else if (pp == ProtoInjector.SuperBlackbox) { TickBlackbox(factory, ref e); }
                else if (pp == ProtoInjector.SuperEjector) { TickEjector(factory, ref e); }
            }
            // The flag is cleared even when the throttle skips the rebuild, so a request inside
            // the 60-tick window is dropped until a later tick sets it again.
            if (NeedTrafficRefresh)
            {
                NeedTrafficRefresh = false;
                // Rebuilds run at most once per 60 ticks across all factories, because
                // LastTrafficRefreshTick is a single static.
                if (GameMain.gameTick - LastTrafficRefreshTick > 60L)
                {
                    // Stored as int; the comparison above widens it back to long.
                    LastTrafficRefreshTick = (int)GameMain.gameTick;
                    try { factory.transport.RefreshStationTraffic(0); }
                    catch (Exception ex) { if (ErrorLogged++ < 5) { Plugin.Log.LogWarning("[EasyBuildings] 重建物流配对失败：" + ex.Message); } }
                }
            }
            // Runs on every 600th game tick until three diagnostic lines have been logged.
            if (DiagLogs < 3 && (GameMain.gameTick % 600L) == 0L) { DiagnoseTransport(factory); }
        }

        /// <summary>
        /// Clears runtime-only caches and per-entity state; the persistent GameState dictionaries
        /// are not touched.
        /// </summary>
        internal static void ResetRuntimeCaches()
        {
            Rosters.Clear();
            VeinCursor.Clear();
            CostAcc.Clear();
            TreeCache.Clear();
            BatchProfiles.Clear();
            BlackboxLastTarget.Clear();
            EnemyCaches.Clear();
            DefenseWindows.Clear();
            EnemyCensusStarTick.Clear();
            DefenseNextPoll.Clear();
            DefenseIdleSince.Clear();
            DefenseLastDeploy.Clear();
            DefenseLastLog.Clear();
            DefenseDeployedEnemies.Clear();
            TurretIdleSince.Clear();
            TurretNextPoll.Clear();
            TurretStickyStates.Clear();
            MatrixMissUntil.Clear();
            EjectorAutoNode.Clear();
            NeedTrafficRefresh = false;
        }

        /// <summary>
        /// Per entity: the tick before which TickDefenseStation skips its scan.
        /// </summary>
        private static readonly Dictionary<long, long> DefenseNextPoll = new Dictionary<long, long>();
        private static readonly Dictionary<long, long> DefenseIdleSince = new Dictionary<long, long>();
        /// <summary>
        /// Per star index: the tick of the last DeployDormantUnits pass, used for its 300-tick
        /// throttle.
        /// </summary>
        private static readonly Dictionary<int, long> DefenseLastDeploy = new Dictionary<int, long>();
        /// <summary>
        /// Enemy ids activated by DeployDormantUnits; DefenseIsOurs removes stale ids when it meets
        /// them.
        /// </summary>
        private static readonly HashSet<int> DefenseDeployedEnemies = new HashSet<int>();
        private static readonly Dictionary<long, long> DefenseLastLog = new Dictionary<long, long>();

        /// <summary>
        /// Allows at most one log line per id every 6000 ticks and records the time of each allowed
        /// one.
        /// </summary>
        private static bool DefenseWantLog(long entityId, long now)
        {
            long last;
            if (DefenseLastLog.TryGetValue(entityId, out last) && now - last < 6000) { return false; }
            DefenseLastLog[entityId] = now;
            return true;
        }

        // Astro frames belonging to the current star system.
        private static readonly int[] LocalFrames = new int[LocalFrameCapacity];
        /// <summary>
        /// Set view of LocalFrames for constant-time lookups; both are rebuilt together by
        /// CollectLocalFrames.
        /// </summary>
        private static readonly HashSet<int> LocalFrameSet = new HashSet<int>();
        /// <summary>
        /// Hive astros of the current star in link order, filled only from the dfHives list;
        /// LocalHiveAstroSet holds the same ids for lookups.
        /// </summary>
        private static readonly int[] LocalHiveAstros = new int[40];
        private static readonly HashSet<int> LocalHiveAstroSet = new HashSet<int>();

        /// <summary>
        /// Adds the local position to the planet's universe position component by component; no
        /// planet rotation is applied.
        /// </summary>
        internal static VectorLF3 UniversePos(PlanetFactory f, Vector3 pos)
        {
            VectorLF3 wp = f.planet.uPosition;
            wp.x += pos.x; wp.y += pos.y; wp.z += pos.z;
            return wp;
        }
        /// <summary>
        /// Astro ids of zero or below never count as local.
        /// </summary>
        internal static bool IsLocalFrame(int astro)
        {
            return astro > 0 && LocalFrameSet.Contains(astro);
        }
        /// <summary>
        /// While true, frame tests reject positions too far from the reference star;
        /// EnemyNearestAnyFrame turns it off for one measurement.
        /// </summary>
        private static bool GateFrames = true;
        /// <summary>
        /// Always false, so the census logging and the nearest-enemy bookkeeping guarded by it
        /// never run.
        /// </summary>
        private static bool Verbose { get { return false; } }
        /// <summary>
        /// Collects the star, its planets and every hive belonging to it as local frames, up to 40
        /// in total. Only hives found through the dfHives list for this star index become local
        /// hive astros.
        /// </summary>
        private static void CollectLocalFrames(SpaceSector sector, StarData star)
        {
            LocalFrameCount = 0;
            LocalHiveAstroCount = 0;
            LocalFrameSet.Clear();
            LocalHiveAstroSet.Clear();
            // With no star both collections stay empty, and no enemy counts as local.
            if (star == null) { return; }
            // The star itself, its planets, and every hive attached to the star.
            AddLocalFrame(star.astroId);
            // Null entries in the planet array are skipped.
            if (star.planets != null)
            {
                for (int i = 0; i < star.planets.Length; i++)
                {
                    if (star.planets[i] != null) { AddLocalFrame(star.planets[i].astroId); }
                }
            }
            // Finds hives by their starData reference, which can add hives the per-star list below
            // does not hold.
            if (sector.dfHivesByAstro != null)
            {
                for (int i = 0; i < sector.dfHivesByAstro.Length; i++)
                {
                    EnemyDFHiveSystem ah = sector.dfHivesByAstro[i];
                    if (ah != null && ah.starData == star && ah.hiveAstroId > 0) { AddLocalFrame(ah.hiveAstroId); }
                }
            }
            // The per-star hive list is a linked list followed through nextSibling.
            if (sector.dfHives != null && star.index >= 0 && star.index < sector.dfHives.Length)
            {
                for (EnemyDFHiveSystem h = sector.dfHives[star.index]; h != null; h = h.nextSibling)
                {
                    if (h.hiveAstroId <= 0) { continue; }
                    AddLocalFrame(h.hiveAstroId);
                    // The array keeps at most 40 hive astros, while the set records every one.
                    if (LocalHiveAstroCount < LocalHiveAstros.Length) { LocalHiveAstros[LocalHiveAstroCount++] = h.hiveAstroId; }
                    LocalHiveAstroSet.Add(h.hiveAstroId);
                }
            }
        }
        /// <summary>
        /// True only for hive astros of the current star collected by CollectLocalFrames.
        /// </summary>
        private static bool IsLocalHiveAstro(int astro)
        {
            return astro > 0 && LocalHiveAstroSet.Contains(astro);
        }

        /// <summary>
        /// Returns the number of live entries across nine per-hive pools for this star's hives, and
        /// adds formation, dormant and in-pool unit counts into the cache's counters as a side
        /// effect.
        /// </summary>
        private static int CountLocalHiveUnits(SpaceSector sector, StarData star, EnemyCache cache)
        {
            if (sector == null || star == null || sector.dfHives == null) { return 0; }
            if (star.index < 0 || star.index >= sector.dfHives.Length) { return 0; }
            int sum = 0;
            for (EnemyDFHiveSystem h = sector.dfHives[star.index]; h != null; h = h.nextSibling)
            {
                // LiveCount counts entries whose ID equals their index, so freed slots are
                // excluded.
                sum += LiveCount(h.units); sum += LiveCount(h.cores); sum += LiveCount(h.turrets);
                sum += LiveCount(h.gammas); sum += LiveCount(h.nodes); sum += LiveCount(h.connectors);
                sum += LiveCount(h.replicators); sum += LiveCount(h.builders); sum += LiveCount(h.tinders);
                // These counters are added to, not set; GetEnemyCache zeroes them before calling.
                cache.HiveFormUnits += HiveFormUnitCount(h);
                cache.DormantUnits += CountDormantUnits(h);
                cache.HiveUnitsInPool += CountUnitsInPool(sector, h);
            }
            return sum;
        }

        /// <summary>
        /// Counts hive unit entries whose linked enemy is live in the sector's enemy pool.
        /// </summary>
        private static int CountUnitsInPool(SpaceSector sector, EnemyDFHiveSystem hive)
        {
            DataPool<EnemyUnitComponent> up = hive.units;
            if (up == null || up.buffer == null || sector.enemyPool == null) { return 0; }
            int n = 0;
            int max = Math.Min(up.cursor, up.buffer.Length);
            for (int i = 1; i < max; i++)
            {
                // Unit entries are live when their id equals their index.
                if (up.buffer[i].id != i) { continue; }
                int eid = up.buffer[i].enemyId;
                if (eid > 0 && eid < sector.enemyPool.Length && sector.enemyPool[eid].id == eid) { n++; }
            }
            return n;
        }

        /// <summary>
        /// Counts entries from 1 up to the smaller of cursor and buffer length whose ID equals
        /// their index.
        /// </summary>
        private static int LiveCount<T>(DataPool<T> pool) where T : struct, IPoolElement
        {
            if (pool == null || pool.buffer == null) { return 0; }
            int n = 0;
            int max = Math.Min(pool.cursor, pool.buffer.Length);
            for (int i = 1; i < max; i++) { if (pool.buffer[i].ID == i) { n++; } }
            return n;
        }

        /// <summary>
        /// Sums unitCount over the hive's non-null formations.
        /// </summary>
        private static int HiveFormUnitCount(EnemyDFHiveSystem hive)
        {
            if (hive == null || hive.forms == null) { return 0; }
            int n = 0;
            for (int i = 0; i < hive.forms.Length; i++)
            {
                EnemyFormation f = hive.forms[i];
                if (f == null) { continue; }
                n += f.unitCount;
            }
            return n;
        }

        /// <summary>
        /// Counts formation ports 1 through portCount whose unit value is 1, with portCount clamped
        /// to the array's length minus one.
        /// </summary>
        private static int CountDormantUnits(EnemyDFHiveSystem hive)
        {
            if (hive == null || hive.forms == null) { return 0; }
            int n = 0;
            for (int fi = 0; fi < hive.forms.Length; fi++)
            {
                EnemyFormation f = hive.forms[fi];
                if (f == null || f.units == null) { continue; }
                // Clamping the port count keeps the index inside the units array.
                int port = f.portCount;
                if (port > f.units.Length - 1) { port = f.units.Length - 1; }
                for (int p = 1; p <= port; p++)
                {
                    // A value of 1 is what this method counts, and it is the same value
                    // DeployDormantUnits activates.
                    if (f.units[p] == 1) { n++; }
                }
            }
            return n;
        }

        // Activates dormant hive units near this system, at most once per 300 ticks per star.
        private static void DeployDormantUnits(SpaceSector sector, StarData star, ref VectorLF3 selfU, EnemyCache cache)
        {
            // Activates up to DeployPerRebuild dormant units from this star's hives that lie
            // within 540000 units of selfU, skipping hives whose rootEnemyId is positive, and
            // marks each activated unit as one the defense station may always target.
            if (sector == null || star == null || sector.dfHives == null) { return; }
            if (star.index < 0 || star.index >= sector.dfHives.Length) { return; }
            long now = GameMain.gameTick;
            long last;
            // The throttle is per star, so all defense stations in one system share one deployment
            // pass every 300 ticks.
            if (DefenseLastDeploy.TryGetValue(star.index, out last) && now - last < 300) { return; } // ~5s
            DefenseLastDeploy[star.index] = now;
            // Hive positions are compared in universe units; the limit corresponds to 13.5 at
            // 40000 units per AU, the scale the distance helpers here use.
            double maxU = 540000d; // 13.5 AU
            int budget = DeployPerRebuild;
            for (EnemyDFHiveSystem h = sector.dfHives[star.index]; h != null && budget > 0; h = h.nextSibling)
            {
                if (h.forms == null || h.hiveAstroId <= 0) { continue; }
                // Hives with a positive rootEnemyId are left out of deployment entirely.
                if (h.rootEnemyId > 0) { continue; }
                VectorLF3 hu = default(VectorLF3); VectorLF3 pos = default(VectorLF3);
                sector.TransformFromAstro_ref(h.hiveAstroId, ref pos, ref hu);
                // The hive's position is the universe transform of its local origin.
                if ((pos - selfU).magnitude > maxU) { continue; }
                for (int fi = 0; fi < h.forms.Length && budget > 0; fi++)
                {
                    EnemyFormation f = h.forms[fi];
                    if (f == null || f.units == null) { continue; }
                    int port = f.portCount;
                    if (port > f.units.Length - 1) { port = f.units.Length - 1; }
                    for (int p = 1; p <= port && budget > 0; p++)
                    {
                        if (f.units[p] != 1) { continue; }
                        // The activation time passed along is the current game tick.
                        int uid = h.ActivateUnit(fi, p, now);
                        // A failed activation ends this formation's loop; the pass moves on to the
                        // next formation.
                        if (uid <= 0) { break; }
                        budget--;
                        cache.Deployed++;
                        // Remember the activated unit as one the defense station may always target.
                        MarkDeployed(sector, h, uid);
                    }
                }
            }
        }

        /// <summary>
        /// Records an activated unit's enemy id and clears bit 7 of its state flags, but only for
        /// enemies whose proto id lies between 8111 and 8113.
        /// </summary>
        private static void MarkDeployed(SpaceSector sector, EnemyDFHiveSystem hive, int unitId)
        {
            if (sector == null || hive == null || hive.units == null || hive.units.buffer == null) { return; }
            if (unitId <= 0 || unitId >= hive.units.buffer.Length) { return; }
            int eid = hive.units.buffer[unitId].enemyId;
            if (eid <= 0 || eid >= sector.enemyPool.Length) { return; }
            ref EnemyData en = ref sector.enemyPool[eid];
            if (en.id != eid) { return; }
            // Units with any other proto id are neither changed nor recorded.
            if (en.protoId < 8111 || en.protoId > 8113) { return; }
            // The mask 0x7F keeps the lower seven bits and clears only the top bit.
            en.stateFlags = (byte)(en.stateFlags & 0x7F); // clear bit 7, keep the other flags
            DefenseDeployedEnemies.Add(eid);
        }

        /// <summary>
        /// An id counts as ours while it is recorded and its enemy slot still holds a live enemy
        /// with a proto id from 8111 to 8113; failing ids are removed from the set as they are met.
        /// </summary>
        private static bool DefenseIsOurs(int enemyId, ref EnemyData en)
        {
            if (!DefenseDeployedEnemies.Contains(enemyId)) { return false; }
            // The set is cleaned up lazily: a slot freed or reused by another proto drops out the
            // first time it is checked.
            if (en.id != enemyId || en.protoId < 8111 || en.protoId > 8113) { DefenseDeployedEnemies.Remove(enemyId); return false; }
            return true;
        }

        /// <summary>
        /// Ignores non-positive ids, duplicates and anything past LocalFrameCapacity.
        /// </summary>
        private static void AddLocalFrame(int astro)
        {
            if (astro <= 0 || LocalFrameCount >= LocalFrameCapacity) { return; }
            if (!LocalFrameSet.Add(astro)) { return; }
            LocalFrames[LocalFrameCount++] = astro;
        }

        // Nearest distance (AU) over the candidate frames; MaxValue when no frame passes the gate.
        internal static float EnemyDistanceAU(SpaceSector sector, ref EnemyData en, ref VectorLF3 selfU, ref VectorLF3 starU,
            out VectorLF3 upos, out int frame)
        {
            // Tries, in this order, the enemy's astro frame (id 0), its origin frame (1), every
            // other local frame (2 + index) and the raw universe position (99). The nearest result
            // passing the gate wins; MaxValue and frame -1 mean none passed.
            upos = default(VectorLF3); frame = -1;
            float best = float.MaxValue;
            // Frame ids are only labels for logging and for the cache's Frame array; the nearest
            // distance decides.
            TryEnemyFrame(sector, ref en, en.astroId, 0, ref selfU, ref starU, ref best, ref upos, ref frame);
            // The origin frame is skipped when it equals the astro frame, to avoid computing the
            // same transform twice.
            if (en.originAstroId > 0 && en.originAstroId != en.astroId)
            {
                TryEnemyFrame(sector, ref en, en.originAstroId, 1, ref selfU, ref starU, ref best, ref upos, ref frame);
            }
            // Frames equal to the astro or origin id have already been tried above.
            for (int i = 0; i < LocalFrameCount; i++)
            {
                int a = LocalFrames[i];
                if (a == en.astroId || a == en.originAstroId) { continue; }
                TryEnemyFrame(sector, ref en, a, 2 + i, ref selfU, ref starU, ref best, ref upos, ref frame);
            }
            // Treating the stored position as a universe position covers enemies whose position is
            // not relative to any astro.
            TryUniverseFrame(ref en, 99, ref selfU, ref starU, ref best, ref upos, ref frame);
            return best;
        }

        // Closest distance over every candidate frame, with the system gate switched off.
        internal static float EnemyNearestAnyFrame(SpaceSector sector, ref EnemyData en, ref VectorLF3 refU, out int frame)
        {
            // Passing refU as the star reference means distances are measured from refU itself
            // while the gate is off.
            GateFrames = false;
            // Copied so the star reference and the self reference can be passed by ref as separate
            // variables.
            VectorLF3 starRef = refU;
            VectorLF3 upos;
            float au = EnemyDistanceAU(sector, ref en, ref refU, ref starRef, out upos, out frame);
            GateFrames = true;
            return au;
        }

        /// <summary>
        /// Resolves the enemy's universe position from its own astro frame only; returns false when
        /// the gate rejects it or the transform fails.
        /// </summary>
        private static bool TryPrimaryFrame(SpaceSector sector, ref EnemyData en, ref VectorLF3 starU, out VectorLF3 upos, out int frame)
        {
            if (en.astroId == 0) // free in space: pos is already a universe position
            {
                upos = en.pos;
                double d = (upos - starU).magnitude / 40000d;
                // Example: a free enemy 2,800,000 units from the star is 70 AU away, beyond 60, so
                // it fails while the gate is on.
                if (GateFrames && d > SystemRadiusAU) { frame = -1; return false; }
                frame = 99; return true;
            }
            // Any positive astro id goes through TryAstroFrame, including hive astros.
            if (!TryAstroFrame(sector, ref en, en.astroId, ref starU, out upos)) { frame = -1; return false; }
            frame = 0; return true;
        }

        /// <summary>
        /// Transforms the enemy's local position from one astro frame; an exception from the
        /// transform counts as failure.
        /// </summary>
        private static bool TryAstroFrame(SpaceSector sector, ref EnemyData en, int astro, ref VectorLF3 starU, out VectorLF3 upos)
        {
            upos = default(VectorLF3);
            if (astro <= 0) { return false; }
            VectorLF3 lp = en.pos;
            // The try block keeps an invalid astro id from aborting the cache build.
            try { sector.TransformFromAstro_ref(astro, ref upos, ref lp); }
            catch (Exception) { return false; }
            // Distances are divided by 40000 throughout to get the AU values the limits use.
            double d = (upos - starU).magnitude / 40000d;
            if (GateFrames && d > SystemRadiusAU) { return false; }
            return true;
        }

        /// <summary>
        /// Offers one frame's position as a candidate and keeps it only if it passes the gate and
        /// is nearer to selfU than the best so far.
        /// </summary>
        private static void TryEnemyFrame(SpaceSector sector, ref EnemyData en, int astro, int frameId,
            ref VectorLF3 selfU, ref VectorLF3 starU, ref float bestAU, ref VectorLF3 bestU, ref int bestFrame)
        {
            if (astro <= 0) { return; }
            VectorLF3 lp = en.pos;
            VectorLF3 u = default;
            // Unlike TryAstroFrame, this transform is not wrapped in a try block.
            sector.TransformFromAstro_ref(astro, ref u, ref lp);
            // Example: 2,400,000 units from the star is exactly 60 AU, which passes, because only
            // values greater than 60 are rejected.
            double d = (u - starU).magnitude / 40000d;
            if (GateFrames && d > SystemRadiusAU) { return; }
            // The candidate distance is measured from selfU, not from the star.
            float au = (float)((u - selfU).magnitude / 40000d);
            if (au < bestAU) { bestAU = au; bestU = u; bestFrame = frameId; }
        }

        /// <summary>
        /// Same test as TryEnemyFrame, but uses the stored position directly as the universe
        /// position.
        /// </summary>
        private static void TryUniverseFrame(ref EnemyData en, int frameId,
            ref VectorLF3 selfU, ref VectorLF3 starU, ref float bestAU, ref VectorLF3 bestU, ref int bestFrame)
        {
            VectorLF3 u = en.pos;
            double d = (u - starU).magnitude / 40000d;
            if (GateFrames && d > SystemRadiusAU) { return; }
            float au = (float)((u - selfU).magnitude / 40000d);
            if (au < bestAU) { bestAU = au; bestU = u; bestFrame = frameId; }
        }

        /// <summary>
        /// Labels for the frame ids used here: 0 astro, 1 origin, 2 and up local frames, 50 the
        /// hive fallback, 99 universe.
        /// </summary>
        private static string FrameName(int frame)
        {
            switch (frame)
            {
                case 0: return "astro";
                case 1: return "hive";
                case 50: return "hiveCenter";
                case 99: return "universe";
                default: return "local#" + (frame - 2).ToString();
            }
        }

        /// <summary>
        /// Derives a star index from the astro id arithmetic alone. Example: 1000017 gives (16) / 8
        /// = 2, and 305 gives 3 − 1 = 2; zero and negative ids give -1.
        /// </summary>
        internal static int EnemyStarIndex(ref EnemyData en)
        {
            int a = en.astroId;
            // Integer division groups eight consecutive ids above 1000000 under one index.
            if (a >= 1000000) { return (a - 1000001) / 8; }
            // Positive ids below 1000000 group by hundreds.
            if (a > 0) { return a / 100 - 1; }
            return -1;
        }

        /// <summary>
        /// Logs one census line per star at most every 6000 ticks, counting enemies in the sector
        /// pool, hives, the planet pools and live crafts.
        /// </summary>
        internal static void LogEnemyCensus(PlanetFactory f)
        {
            int star = f != null && f.planet != null && f.planet.star != null ? f.planet.star.index : -1;
            long lastTick;
            // A stored tick of 0 is treated as never logged.
            if (EnemyCensusStarTick.TryGetValue(star, out lastTick) && lastTick != 0L && GameMain.gameTick - lastTick < 6000L) { return; }
            EnemyCensusStarTick[star] = GameMain.gameTick;
            SpaceSector sector = GameMain.data != null ? GameMain.data.spaceSector : null;
            if (sector == null) { return; }
            int cap = sector.enemyPool != null ? sector.enemyPool.Length : 0;
            int cursor = Math.Min(sector.enemyCursor, cap);
            int live = 0, protoLive = 0;
            int space = 0, hiveAstro = 0, planetAstro = 0, orphan = 0;
            // Scans the whole pool length rather than the cursor, so slots past the cursor are
            // counted too.
            for (int i = 1; i < cap; i++)
            {
                ref EnemyData en = ref sector.enemyPool[i];
                if (en.id == i)
                {
                    live++;
                    if (en.isSpace) { space++; }
                    if (en.astroId >= 1000000) { hiveAstro++; }
                    else if (en.astroId > 0) { planetAstro++; }
                    else { orphan++; }
                }
                else if (en.protoId > 0) { protoLive++; }
            }
            // Hive totals cover the whole galaxy, while formation and dormant counts cover only
            // this star.
            int hSum = 0, hThis = 0, hUnits = 0, hFormUnits = 0, hDormant = 0;
            if (sector.dfHives != null)
            {
                for (int s = 0; s < sector.dfHives.Length; s++)
                {
                    for (EnemyDFHiveSystem hive = sector.dfHives[s]; hive != null; hive = hive.nextSibling)
                    {
                        hSum++;
                        hUnits += LiveCount(hive.units);
                    }
                }
                if (star >= 0 && star < sector.dfHives.Length)
                {
                    for (EnemyDFHiveSystem hive = sector.dfHives[star]; hive != null; hive = hive.nextSibling)
                    {
                        hThis++;
                        hFormUnits += HiveFormUnitCount(hive);
                        hDormant += CountDormantUnits(hive);
                    }
                }
            }
            // Live enemies on this factory's own planet pool.
            int pl = 0;
            if (f != null && f.enemyPool != null)
            {
                int m2 = Math.Min(f.enemyCursor, f.enemyPool.Length);
                for (int i = 1; i < m2; i++) { if (f.enemyPool[i].id == i) { pl++; } }
            }
            // Live crafts in the sector, counted over the whole pool length.
            int crLive = 0;
            if (sector.craftPool != null)
            {
                for (int i = 1; i < sector.craftPool.Length; i++) { if (sector.craftPool[i].id == i) { crLive++; } }
            }
            // Builds a list of this star's planets that have live surface enemies, or "-" when
            // none do.
            string planetsWith = "-";
            StarData st = f != null && f.planet != null ? f.planet.star : null;
            if (st != null && st.planets != null)
            {
                for (int i = 0; i < st.planetCount; i++)
                {
                    PlanetData pd = st.planets[i];
                    PlanetFactory pf = pd != null ? pd.factory : null;
                    if (pf == null || pf.enemyPool == null) { continue; }
                    int n = 0;
                    int m = Math.Min(pf.enemyCursor, pf.enemyPool.Length);
                    for (int j = 1; j < m; j++) { if (pf.enemyPool[j].id == j) { n++; } }
                    if (n > 0)
                    {
                        planetsWith = planetsWith == "-" ? string.Format("{0}({1})={2}", pd.name, pd.astroId, n)
                            : string.Format("{0} {1}({2})={3}", planetsWith, pd.name, pd.astroId, n);
                    }
                }
            }
            // All values go into one formatted line; the format indices are not in argument order.
            Plugin.Log.LogInfo(string.Format(
                "[EasyBuildings] 黑雾普查：太空池 游标={0} 槽={1} 存活={2}（isSpace={3} 巢穴astro={4} 行星astro={5} 自由={6} 僵尸槽={7} proto>0={13}）｜巢穴 全银河={8} 本系={9} 巢穴单位总数={14} 编队单位={16} 休眠兵={17}｜本站行星池存活={10}｜太空craft存活={15}｜表面黑雾：{12}｜星={11}",
                cursor, cap, live, space, hiveAstro, planetAstro, orphan, protoLive, hSum, hThis, pl,
                star, planetsWith, live + protoLive,
                hUnits, crLive, hFormUnits, hDormant));
        }

        // Per-star cache of targetable enemies with their universe positions, rebuilt every
        // EnemyCacheTicks ticks, and on each call that deploys, so hives wake before the scan.
        private static EnemyCache GetEnemyCache(SpaceSector sector, PlanetFactory f, ref VectorLF3 selfU, long now, bool deploy = true)
        {
            // The cache is per star index, and planets without a star share key -1. A call with
            // deploy true always rebuilds; one with deploy false reuses a cache built within
            // EnemyCacheTicks.
            StarData star = f.planet != null ? f.planet.star : null;
            int key = star != null ? star.index : -1;
            EnemyCache cache;
            if (!EnemyCaches.TryGetValue(key, out cache)) { cache = new EnemyCache(); EnemyCaches[key] = cache; }
            // The -1 initial BuiltTick forces the first build even for a non-deploying call.
            if (!deploy && cache.BuiltTick >= 0L && now - cache.BuiltTick < EnemyCacheTicks) { return cache; }
            cache.BuiltTick = now;
            // Every counter restarts at zero, so the cache describes only the latest build.
            cache.Count = 0; cache.Skipped = 0; cache.ClaimedNoFrame = 0; cache.Truncated = 0; cache.PoolLive = 0; cache.SurfaceSkipped = 0;
            cache.HiveOwned = 0; cache.HiveFallback = 0; cache.HiveUnits = 0;
            cache.HiveUnitsInPool = 0;
            cache.HiveUnitAdded = 0;
            cache.HiveFormUnits = 0;
            cache.DormantUnits = 0;
            cache.Deployed = 0;
            cache.RelayCount = 0; cache.NearCount = 0;
            // The nearest-five arrays are reset even though only the Verbose branch fills them.
            for (int i = 0; i < 5; i++) { cache.NearAU[i] = float.MaxValue; cache.NearInfo[i] = "-"; }
            // Without a star or an enemy pool the cache stays empty but still counts as freshly
            // built.
            if (star == null || sector.enemyPool == null) { return cache; }
            VectorLF3 starU = star.uPosition;
            // Local frames must be collected before deployment and scanning, because both rely on
            // them.
            CollectLocalFrames(sector, star);
            // Deploying before the scan lets newly activated units appear in this same build.
            if (deploy)
            {
                DeployDormantUnits(sector, star, ref selfU, cache);
            }
            // Counts units per hive and fills the formation, dormant and in-pool counters of the
            // fresh cache.
            cache.HiveUnits = CountLocalHiveUnits(sector, star, cache);

            int total = sector.enemyPool.Length;
            // Scans the full pool length, not the enemy cursor.
            for (int i = 1; i < total; i++)
            {
                ref EnemyData en = ref sector.enemyPool[i];
                if (en.id != i) { continue; }
                cache.PoolLive++;
                // Invincible enemies are left out of the cache entirely, so neither turrets nor
                // defense stations ever see them.
                if (en.isInvincible) { continue; }
                VectorLF3 upos;
                int frame;
                // An enemy counts as hive-owned when either its origin or its current astro is one
                // of this star's hive astros.
                bool hiveOwned = IsLocalHiveAstro(en.originAstroId) || IsLocalHiveAstro(en.astroId);
                if (hiveOwned) { cache.HiveOwned++; }
                // Never runs while Verbose is false.
                if (Verbose)
                {
                    int af; float ndist = EnemyNearestAnyFrame(sector, ref en, ref starU, out af);
                    if (cache.NearCount < 5 || ndist < cache.NearAU[4])
                    {
                        int slot = cache.NearCount < 5 ? cache.NearCount++ : 4;
                        for (; slot > 0 && ndist < cache.NearAU[slot - 1]; slot--)
                        {
                            cache.NearAU[slot] = cache.NearAU[slot - 1]; cache.NearInfo[slot] = cache.NearInfo[slot - 1];
                        }
                        cache.NearAU[slot] = ndist;
                        cache.NearInfo[slot] = string.Format("id={0} proto={1} astro={2} origin={3} isSpace={4} relay={5} 帧={6} 距星={7:0.000}AU |pos|={8:0.0}",
                            i, en.protoId, en.astroId, en.originAstroId, en.isSpace, en.dfRelayId, FrameName(af), ndist, en.pos.magnitude);
                    }
                }
                // Surface units count only when hive-owned or standing on a local hive astro.
                if (!en.isSpace && en.dfRelayId <= 0 && !hiveOwned)
                {
                    // Example: a ground enemy that is not in space, has no relay and is not
                    // hive-owned, standing on astro 305, is skipped, since only positions at or
                    // above 1000000 can pass here.
                    if (en.astroId < 1000000 || !IsLocalFrame(en.astroId)) { cache.SurfaceSkipped++; continue; }
                }
                // The primary frame is tried first; the origin frame is used as a fallback and
                // labelled 1.
                bool found = TryPrimaryFrame(sector, ref en, ref starU, out upos, out frame);
                // An origin frame is only tried when it differs from the astro frame.
                if (!found && en.originAstroId > 0 && en.originAstroId != en.astroId && TryAstroFrame(sector, ref en, en.originAstroId, ref starU, out upos))
                {
                    found = true;
                    frame = 1;
                }
                // Enemies without any frame take one of two paths depending on whether a local
                // hive owns them.
                if (!found)
                {
                    // Foreign enemies are counted as skipped, and are kept only when one of their
                    // astros is a local frame and some candidate frame passes the gate.
                    if (!hiveOwned)
                    {
                        cache.Skipped++;
                        // Enemies whose astro and origin are both outside this system are dropped
                        // here.
                        if (!IsLocalFrame(en.astroId) && !IsLocalFrame(en.originAstroId)) { continue; }
                        // Here both references are the star, so the nearest candidate frame to the
                        // star is taken.
                        EnemyDistanceAU(sector, ref en, ref starU, ref starU, out upos, out frame);
                        cache.ClaimedNoFrame++;
                        if (frame < 0) { continue; }
                    }
                    else
                    {
                        // Hive-owned unit without a usable frame: place it at its hive's origin.
                        int astro = IsLocalHiveAstro(en.originAstroId) ? en.originAstroId : en.astroId;
                        VectorLF3 lp = default(VectorLF3);
                        sector.TransformFromAstro_ref(astro, ref upos, ref lp);
                        // Hive-owned units always get a position, the hive origin, so they never
                        // drop out for lack of a frame.
                        frame = 50;
                        cache.HiveFallback++;
                    }
                }
                // Entries past the fixed capacity are counted in Truncated and dropped.
                if (cache.Count >= EnemyCacheCapacity) { cache.Truncated++; continue; }
                cache.Ids[cache.Count] = i; cache.Pos[cache.Count] = upos;
                // Stores the astro damage should be applied in, preferring a hive astro.
                cache.DmgAstro[cache.Count] = DamageAstro(sector, ref en);
                cache.Frame[cache.Count] = (byte)frame;
                cache.Count++;
                // RelayCount lets turrets skip the relay loop when the cache holds no relay
                // enemies.
                if (en.dfRelayId > 0) { cache.RelayCount++; }
            }
            // Add hive units the pool scan did not already include.
            AddHiveUnitCandidates(sector, star, ref starU, cache);
            return cache;
        }

        /// <summary>
        /// Adds live units of this star's hives that the pool scan left out, for example units
        /// whose frame failed there. The Seen set holds the ids already cached, so no enemy is
        /// added twice.
        /// </summary>
        private static void AddHiveUnitCandidates(SpaceSector sector, StarData star, ref VectorLF3 starU, EnemyCache cache)
        {
            if (sector == null || star == null || sector.enemyPool == null) { return; }
            if (sector.dfHives == null || star.index < 0 || star.index >= sector.dfHives.Length) { return; }
            // Seen is rebuilt from the current Ids on every call, so entries from an older build
            // do not linger.
            cache.Seen.Clear();
            for (int k = 0; k < cache.Count; k++) { cache.Seen.Add(cache.Ids[k]); }
            int total = sector.enemyPool.Length;
            for (EnemyDFHiveSystem hive = sector.dfHives[star.index]; hive != null; hive = hive.nextSibling)
            {
                DataPool<EnemyUnitComponent> up = hive.units;
                if (up == null || up.buffer == null) { continue; }
                int max = Math.Min(up.cursor, up.buffer.Length);
                for (int u = 1; u < max; u++)
                {
                    if (up.buffer[u].id != u) { continue; }
                    int eid = up.buffer[u].enemyId;
                    // Units whose enemy id is out of range or already cached are skipped.
                    if (eid <= 0 || eid >= total || cache.Seen.Contains(eid)) { continue; }
                    ref EnemyData en = ref sector.enemyPool[eid];
                    // Only a positive protoId is required; the enemy slot's id is not compared
                    // with eid here.
                    if (en.protoId <= 0 || en.isInvincible) { continue; }
                    VectorLF3 upos;
                    int frame;
                    // When the primary frame fails, the nearest candidate frame to the star is
                    // used; units with no passing frame at all are dropped.
                    if (!TryPrimaryFrame(sector, ref en, ref starU, out upos, out frame))
                    {
                        EnemyDistanceAU(sector, ref en, ref starU, ref starU, out upos, out frame);
                        if (frame < 0) { continue; }
                    }
                    if (cache.Count >= EnemyCacheCapacity) { cache.Truncated++; continue; }
                    cache.Seen.Add(eid);
                    cache.Ids[cache.Count] = eid;
                    cache.Pos[cache.Count] = upos;
                    cache.DmgAstro[cache.Count] = DamageAstro(sector, ref en);
                    cache.Frame[cache.Count] = (byte)frame;
                    cache.Count++;
                    cache.HiveUnitAdded++;
                    if (en.dfRelayId > 0) { cache.RelayCount++; }
                }
            }
        }

        /// <summary>
        /// Both switches default to on. A stored config with both switches off is overwritten with
        /// the defaults and the defaults are returned, so a station never ends up with both off.
        /// </summary>
        public static DefenseConfig GetDefenseConfig(PlanetFactory f, int entityId)
        {
            DefenseConfig cfg = new DefenseConfig();
            cfg.AttackRelay = true; cfg.AttackSpace = true; // defaults: both on
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length) { return cfg; }
            DefenseConfig s;
            long gameKey = GameState.Key(f, entityId);
            if (!GameState.Defenses.TryGetValue(gameKey, out s)) { return cfg; }
            // Writing the defaults back means the next call finds them stored.
            if (!s.AttackRelay && !s.AttackSpace) { GameState.Defenses[gameKey] = cfg; return cfg; } // both off falls back to defaults
            return s;
        }

        /// <summary>
        /// Storing a new config clears the station's polling state, so a long idle backoff does not
        /// delay the new settings.
        /// </summary>
        public static void SetDefenseConfig(PlanetFactory f, int entityId, DefenseConfig cfg)
        {
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length) { return; }
            GameState.Defenses[GameState.Key(f, entityId)] = cfg;
            // The planet's window is keyed by the config bits, so a different config also gets its
            // own window.
            ForgetDefenseState(f, entityId);
        }

        /// <summary>
        /// Requires a live entity whose proto is the defense station.
        /// </summary>
        public static bool IsDefenseStation(PlanetFactory f, int entityId)
        {
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length) { return false; }
            return f.entityPool[entityId].id == entityId && f.entityPool[entityId].protoId == ProtoInjector.SuperDefenseStation;
        }

        /// <summary>
        /// Builds or reuses the per-planet target window: cached enemies that are alive, allowed by
        /// the switches (or deployed by us) and damageable, within 15 AU. It picks the nearest as
        /// the target and collects the splash group within one AU of it. Windows are rebuilt at
        /// most every 300 ticks.
        /// </summary>
        private static DefenseWindow GetDefenseWindow(PlanetFactory f, SpaceSector sector, SkillSystem ss,
            bool wantRelay, bool wantSpace, long now)
        {
            // Two bits encode the switches, so each planet has up to three distinct windows in
            // use.
            int ck = (wantRelay ? 1 : 0) | (wantSpace ? 2 : 0);
            // Example: planet 103 with both switches on gives (103 << 2) | 3 = 415.
            long key = ((long)f.planetId << 2) | (uint)ck; // config change forces rebuild
            DefenseWindow w;
            if (!DefenseWindows.TryGetValue(key, out w)) { w = new DefenseWindow(); DefenseWindows[key] = w; }
            // All defense stations on the same planet with the same config share one window and
            // one rebuild.
            if (w.BuiltTick >= 0L && now - w.BuiltTick < 300L) { return w; }
            VectorLF3 selfU = f.planet.uPosition;
            EnemyCache cache = GetEnemyCache(sector, f, ref selfU, now);
            w.Cache = cache; w.BuiltTick = now;
            w.Scanned = cache.Count; w.Near10 = 0; w.Near20 = 0; w.Near60 = 0;
            w.SwitchBlocked = 0; w.InvincibleBlocked = 0; w.CantDamage = 0;
            w.NearestAU = float.MaxValue; w.TargetId = 0; w.TargetAU = float.MaxValue;
            w.TargetU = default(VectorLF3);
            w.Ids.Clear(); w.Pos.Clear(); w.DmgAstro.Clear(); w.SplashOk.Clear(); w.SplashIdx.Clear();
            w.Count = 0; w.SplashCount = 0;
            // Squared splash radius: 40000 units, the same amount the code divides by to get one
            // AU.
            double r2 = 40000d * 40000d;
            int tIdx = -1;
            for (int k = 0; k < cache.Count; k++)
            {
                int id = cache.Ids[k];
                if (id <= 0 || id >= sector.enemyPool.Length) { continue; }
                ref EnemyData en = ref sector.enemyPool[id];
                if (en.id != id) { continue; }
                VectorLF3 up = cache.Pos[k];
                float au = (float)((up - selfU).magnitude / 40000d);
                // Enemies with no valid combat stat report int.MaxValue hp and never count as
                // dead; those with hp at or below 0 are finalised here and left out of the window.
                bool lethal = EnemyHp(ss, sector, id) <= 0 && FinalizeDeadEnemy(ss, sector, id);
                if (!lethal)
                {
                    // The near counters only record how many live enemies lie within 10, 20 and 60
                    // AU.
                    if (au <= 10f) { w.Near10++; } else if (au <= 20f) { w.Near20++; } else if (au <= 60f) { w.Near60++; }
                    // Whether the switches allow this enemy; it also decides whether it may be
                    // splashed.
                    bool switchOn = DefenseTargetAllowed(ref en, wantRelay, wantSpace);
                    bool ourHive = DefenseIsOurs(id, ref en);
                    // Units deployed by us pass even when invincible or when the switches do not
                    // allow them.
                    bool owned = ourHive || (!en.isInvincible && switchOn);
                    int dmg = cache.DmgAstro[k];
                    // Damage also requires a target astro this factory can reach, see
                    // CanDamageAstro.
                    bool canDmg = owned && CanDamageAstro(f, dmg);
                    if (!owned)
                    {
                        if (en.isInvincible) { w.InvincibleBlocked++; } else { w.SwitchBlocked++; }
                    }
                    else if (!canDmg) { w.CantDamage++; }
                    else
                    {
                        if (au < w.NearestAU) { w.NearestAU = au; }
                        // NearestAU is updated before this check, so it can report enemies beyond
                        // 15 AU that are not in the window.
                        if (au > 15f) { continue; }
                        // Records the index the nearest enemy will have once it is added just
                        // below.
                        if (au < w.TargetAU) { w.TargetAU = au; tIdx = w.Ids.Count; }
                        w.Ids.Add(id); w.Pos.Add(up); w.DmgAstro.Add(dmg); w.SplashOk.Add(switchOn ? (byte)1 : (byte)0);
                    }
                }
            }
            w.Count = w.Ids.Count;
            // With no target the window stays empty of splash entries, and TickDefenseStation goes
            // idle.
            if (tIdx >= 0)
            {
                w.TargetId = w.Ids[tIdx]; w.TargetU = w.Pos[tIdx];
                w.SplashCount = 0;
                for (int k = 0; k < w.Count; k++)
                {
                    // Entries the switches do not allow, that is units deployed by us, are
                    // splashed only when they are the target itself.
                    if (w.SplashOk[k] == 0 && k != tIdx) { continue; } // switch off: only the target itself
                    // Distances here are measured in universe units against the squared radius.
                    if ((w.Pos[k] - w.TargetU).sqrMagnitude > r2) { continue; }
                    w.SplashIdx.Add(k); w.SplashCount++;
                }
            }
            return w;
        }

        /// <summary>
        /// Runs every 300 ticks, staggered by entity id. With no target in range it draws idle
        /// power, and after 900 idle ticks it backs off for 27000 ticks; with a target it draws
        /// full power and damages the splash group only when the network is served above 90%.
        /// </summary>
        private static void TickDefenseStation(PlanetFactory f, ref EntityData e)
        {
            // Example: entity 7 acts on ticks 293, 593, 893 and so on.
            if (((GameMain.gameTick + e.id) % 300L) != 0L) { return; }
            if (e.powerConId <= 0) { return; }
            PowerSystem ps = f.powerSystem;
            if (ps == null || ps.consumerPool == null || ps.networkServes == null) { return; }
            if (e.powerConId >= ps.consumerPool.Length) { return; }
            ref PowerConsumerComponent pc = ref ps.consumerPool[e.powerConId];
            if (pc.id != e.powerConId) { return; }
            SkillSystem ss = f.skillSystem;
            SpaceSector sector = GameMain.data != null ? GameMain.data.spaceSector : null;
            if (ss == null || f.planet == null || sector == null || sector.enemyPool == null) { return; }

            if (Verbose) { LogEnemyCensus(f); }

            // Never returns both switches off, so the branch below only covers a config changed
            // elsewhere.
            DefenseConfig cfg = GetDefenseConfig(f, e.id);
            long key = GameState.Key(f, e.id);
            long now = GameMain.gameTick;
            bool wantSpace = cfg.AttackSpace, wantRelay = cfg.AttackRelay;
            // With both switches off the backoff state is dropped and the station draws idle
            // power.
            if (!wantSpace && !wantRelay)
            {
                DefenseNextPoll.Remove(key); DefenseIdleSince.Remove(key);
                SetDefensePower(ref pc, false); return;
            }
            long nextPoll;
            // While backing off, only idle power is drawn and no window is built.
            if (DefenseNextPoll.TryGetValue(key, out nextPoll) && now < nextPoll)
            {
                SetDefensePower(ref pc, false); return;
            }

            // The window may be up to 300 ticks old and shared with other stations on the planet.
            DefenseWindow w = GetDefenseWindow(f, sector, ss, wantRelay, wantSpace, now);
            // A window younger than DefenseWindowMinAge is trusted as is; an older one whose
            // target has died is rebuilt at once.
            if (w.TargetId > 0 && now - w.BuiltTick >= DefenseWindowMinAge)
            {
                int tid = w.TargetId;
                if (tid >= sector.enemyPool.Length || sector.enemyPool[tid].id != tid)
                {
                    // Setting BuiltTick to -1 bypasses the 300-tick reuse check in
                    // GetDefenseWindow.
                    w.BuiltTick = -1L;
                    w = GetDefenseWindow(f, sector, ss, wantRelay, wantSpace, now);
                }
            }

            // The idle timer starts on the first check without a target; three such checks at 300
            // ticks apart reach the 900-tick grace limit.
            if (w.TargetId <= 0)
            {
                long idleSince;
                if (!DefenseIdleSince.TryGetValue(key, out idleSince)) { idleSince = now; DefenseIdleSince[key] = now; }
                // Example: idle since tick 1000 and checked at tick 1900, so scanning pauses until
                // tick 28900.
                if (now - idleSince >= 900L) { DefenseNextPoll[key] = now + 27000L; }
                SetDefensePower(ref pc, false);
                return; // nothing in range: poll less often after a grace period
            }
            // A target clears both the backoff and the idle timer.
            DefenseNextPoll.Remove(key); DefenseIdleSince.Remove(key);
            SetDefensePower(ref pc, true);

            int net = pc.networkId;
            // A network id out of range gives a serve ratio of 0, so no damage is dealt.
            float srv = (net > 0 && net < ps.networkServes.Length) ? ps.networkServes[net] : 0f;
            // Power is requested first, so a later tick can fire once the network catches up.
            if (srv <= 0.9f) { return; } // not fully powered: deal nothing

            GameHistoryData h = GameMain.history;
            // Both upgrade factors are floored at 1, so an upgrade can only raise damage.
            float blast = h != null ? Math.Max(1f, h.energyDamageScale) : 1f;
            float combat = h != null ? Math.Max(1f, h.combatShipDamageRatio) : 1f;
            // Fixed base damage scaled by the energy damage and combat ship damage upgrades.
            int dmg = (int)(25000d * blast * combat + 0.5);
            // Example: 25000 × 1.5 × 1.2 gives 45000 damage per hit.
            if (dmg < 1) { dmg = 1; }

            // The caster is the station entity on this planet's astro, with no target type of its
            // own.
            SkillTarget caster = new SkillTarget { type = ETargetType.None, id = e.id, astroId = f.planet.astroId };
            for (int si = 0; si < w.SplashCount; si++)
            {
                int wk = w.SplashIdx[si];
                int tid = w.Ids[wk];
                ref EnemyData ten = ref sector.enemyPool[tid];
                // Enemies that died or became invincible since the window was built are skipped.
                if (ten.id != tid || ten.isInvincible) { continue; }
                int dmgAstro = w.DmgAstro[wk];
                // The damage astro was chosen by DamageAstro when the cache was built.
                SkillTarget target = new SkillTarget { type = ETargetType.Enemy, id = tid, astroId = dmgAstro };
                TryDamage(ss, dmg, ref target, ref caster);
                // Finalising right after each hit kills any enemy whose hp this hit brought to
                // zero.
                FinalizeDeadEnemy(ss, sector, tid);
            }
        }

        /// <summary>
        /// Relay enemies follow the relay switch; space enemies and ground units at a hive astro
        /// follow the space switch; every other ground unit is refused.
        /// </summary>
        private static bool DefenseTargetAllowed(ref EnemyData en, bool wantRelay, bool wantSpace)
        {
            if (en.dfRelayId > 0) { return wantRelay; }
            if (en.isSpace) { return wantSpace; }
            // Astro ids at or above 1000000 are the ones EnemyStarIndex and the cache treat as
            // hive astros.
            if (en.astroId >= 1000000) { return wantSpace; } // ground unit at a hive astro
            if (en.originAstroId >= 1000000) { return wantSpace; }
            return false;
        }

        /// <summary>
        /// Returns the enemy's combat stat index when both the enemy and the stat entry are live;
        /// otherwise 0.
        /// </summary>
        private static int PrimaryCombatStat(SkillSystem ss, SpaceSector sector, int enemyId)
        {
            if (ss == null || sector == null || enemyId <= 0 || enemyId >= sector.enemyPool.Length) { return 0; }
            ref EnemyData en = ref sector.enemyPool[enemyId];
            if (en.id != enemyId) { return 0; }
            int stat = en.combatStatId;
            if (stat <= 0 || ss.combatStats.buffer == null || stat >= ss.combatStats.buffer.Length) { return 0; }
            if (ss.combatStats.buffer[stat].id != stat) { return 0; }
            return stat;
        }

        /// <summary>
        /// A missing stat reports int.MaxValue, so callers never treat such an enemy as dead.
        /// </summary>
        private static int EnemyHp(SkillSystem ss, SpaceSector sector, int enemyId)
        {
            int stat = PrimaryCombatStat(ss, sector, enemyId);
            return stat > 0 ? ss.combatStats.buffer[stat].hp : int.MaxValue;
        }

        // Kills an enemy whose combat stat has no hp left.
        private static bool FinalizeDeadEnemy(SkillSystem ss, SpaceSector sector, int enemyId)
        {
            // Returns true only when it killed the enemy itself; dead slots and invalid ids return
            // false.
            if (ss == null || sector == null || enemyId <= 0 || enemyId >= sector.enemyPool.Length) { return false; }
            ref EnemyData en = ref sector.enemyPool[enemyId];
            if (en.id != enemyId) { return false; }
            int stat = en.combatStatId;
            if (stat <= 0 || ss.combatStats.buffer == null || stat >= ss.combatStats.buffer.Length) { return false; }
            if (ss.combatStats.buffer[stat].id != stat) { return false; }
            // An enemy with hp left is not touched.
            if (ss.combatStats.buffer[stat].hp > 0) { return false; }
            // Clearing the stat id first means a repeated call for the same enemy finds no stat
            // and returns false.
            en.combatStatId = 0;
            // The stat entry is passed by ref directly from the combat stat buffer.
            sector.KillEnemyFinal(enemyId, ref ss.combatStats.buffer[stat]);
            return true;
        }

        /// <summary>
        /// Sets the consumer's per-tick request: 500000 while attacking, 33333 otherwise.
        /// </summary>
        private static void SetDefensePower(ref PowerConsumerComponent pc, bool working)
        {
            // Both values are already per tick; unlike SetBlackboxPower nothing is divided by 60.
            long perTick = working ? 500000L : 33333L;
            pc.requiredEnergy = perTick < 1L ? 1L : perTick;
        }

        /// <summary>
        /// Drops only the polling and idle timers; the stored config is kept.
        /// </summary>
        public static void ForgetDefenseState(PlanetFactory f, int entityId)
        {
            if (f == null || entityId <= 0) { return; }
            long key = GameState.Key(f, entityId);
            DefenseNextPoll.Remove(key);
            DefenseIdleSince.Remove(key);
        }

        /// <summary>
        /// Requires a live entity whose proto is the ejector.
        /// </summary>
        public static bool IsEjector(PlanetFactory f, int entityId)
        {
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length) { return false; }
            return f.entityPool[entityId].id == entityId && f.entityPool[entityId].protoId == ProtoInjector.SuperEjector;
        }

        /// <summary>
        /// Non-ejectors and ejectors without a stored value report both sails and rockets as
        /// enabled.
        /// </summary>
        public static int GetEjectorSwitches(PlanetFactory f, int entityId)
        {
            if (!IsEjector(f, entityId)) { return EjectSail | EjectRocket; }
            int v;
            if (!GameState.Ejectors.TryGetValue(GameState.Key(f, entityId), out v)) { return EjectSail | EjectRocket; }
            // Masking keeps stray bits in stored values from reading as switches.
            return v & (EjectSail | EjectRocket);
        }

        /// <summary>
        /// Stores only the two known bits; a mask of 0 turns both launches off.
        /// </summary>
        public static void SetEjectorSwitches(PlanetFactory f, int entityId, int mask)
        {
            if (!IsEjector(f, entityId)) { return; }
            GameState.Ejectors[GameState.Key(f, entityId)] = mask & (EjectSail | EjectRocket);
        }

        /// <summary>
        /// Returns the lowest live, enabled orbit index from 1 upward, or 0 when there is none.
        /// </summary>
        private static int FirstEnabledOrbit(DysonSwarm swarm)
        {
            if (swarm == null || swarm.orbits == null) { return 0; }
            int max = Math.Min(swarm.orbitCursor, swarm.orbits.Length);
            for (int i = 1; i < max; i++)
            {
                if (swarm.orbits[i].id != i || !swarm.orbits[i].enabled) { continue; }
                return i;
            }
            return 0;
        }

        /// <summary>
        /// Per ejector, keyed by planet id in the high 32 bits and entity id in the low: the next
        /// node index to ask GetAutoDysonNode for.
        /// </summary>
        private static readonly Dictionary<long, int> EjectorAutoNode = new Dictionary<long, int>();

        /// <summary>
        /// Launches one sail every 30 ticks and one rocket every 60 ticks, each only when enabled,
        /// in stock, with somewhere to go and with the network served above 10%. Stock is taken
        /// only after a launch succeeds.
        /// </summary>
        private static void TickEjector(PlanetFactory f, ref EntityData e)
        {
            if (e.stationId <= 0 || e.powerConId <= 0) { return; }
            PlanetTransport tr = f.transport;
            if (tr == null || tr.stationPool == null || e.stationId >= tr.stationPool.Length) { return; }
            StationComponent st = tr.stationPool[e.stationId];
            if (st == null || st.id != e.stationId || st.storage == null) { return; }
            int sw = GetEjectorSwitches(f, e.id);
            long gt = GameMain.gameTick;
            // One sail every 30 ticks, one rocket every 60 ticks.
            int sailPer = Math.Max(1, 3600 / 120);
            // The tick tests use the global game tick without any entity offset, so every ejector
            // launches on the same ticks.
            int rocketPer = Math.Max(1, 3600 / 60);
            // Example: at tick 120 both conditions hold; at tick 90 only the sail does.
            bool wantSail = (sw & EjectSail) != 0 && (gt % sailPer) == 0;
            bool wantRocket = (sw & EjectRocket) != 0 && (gt % rocketPer) == 0;
            // Off ticks only draw idle power; storage is not touched.
            if (!wantSail && !wantRocket) { SetEjectorPower(f, ref e, false); return; }
            // Demand entries for sails and rockets are created only when missing; existing entries
            // are left as they are.
            EnsureEjectorSlots(st);
            FlushStationSlotChanges(f);
            // An item id of 0 or below counts as no stock.
            int sailHave = ProtoInjector.SailItemId > 0 ? StoreCount(st, ProtoInjector.SailItemId) : 0;
            int rocketHave = ProtoInjector.RocketItemId > 0 ? StoreCount(st, ProtoInjector.RocketItemId) : 0;
            bool useSail = wantSail && sailHave > 0;
            bool useRocket = wantRocket && rocketHave > 0;
            if (!useSail && !useRocket) { SetEjectorPower(f, ref e, false); return; }
            DysonSphere sphere = f.dysonSphere;
            // Only attempted when a launch is both due and stocked.
            if (sphere == null)
            {
                // Create the star's sphere on demand.
                try { sphere = f.CheckOrCreateDysonSphere(); }
                catch (Exception ex) { if (ErrorLogged++ < 5) { Plugin.Log.LogWarning("[EasyBuildings] 创建戴森球失败：" + ex.Message); } }
            }
            // Without a sphere nothing can launch this tick.
            if (sphere == null) { SetEjectorPower(f, ref e, false); return; }
            DysonSwarm swarm = sphere.swarm;
            // The orbit is only looked up when a sail is due.
            int orbit = useSail ? FirstEnabledOrbit(swarm) : 0;
            bool canSail = orbit > 0;
            int nodes = 0;
            if (useRocket)
            {
                // Rockets need at least one node that still accepts construction.
                try { nodes = sphere.GetAutoNodeCount(); } catch { nodes = 0; }
            }
            bool canRocket = nodes > 0;
            if (!canSail && !canRocket) { SetEjectorPower(f, ref e, false); return; }
            // Power is requested before launching; an underserved network stops the launch but
            // keeps the request in place.
            if (!SetEjectorPower(f, ref e, true)) { return; }
            GalaxyData galaxy = GameMain.data != null ? GameMain.data.galaxy : null;
            AstroData[] astros = galaxy != null ? galaxy.astrosData : null;
            int planetId = f.planet != null ? f.planet.id : 0;
            if (astros == null || planetId <= 0 || planetId >= astros.Length) { return; }
            // Raises the launch point 2 units along the local up axis, then rotates it by the
            // planet's universe rotation and offsets it by the planet's universe position.
            Vector3 local = e.pos + Vector3.up * 2f;
            // The planet's astro entry is indexed by its planet id.
            VectorLF3 upos = astros[planetId].uPos + Maths.QRotateLF(astros[planetId].uRot, (VectorLF3)local);
            // Each launch path takes one item and records one consumption only on success.
            if (canSail && TryLaunchSail(swarm, orbit, astros, planetId, local, upos))
            {
                StoreTake(st, ProtoInjector.SailItemId, 1);
                RegisterConsume(f, ProtoInjector.SailItemId, 1);
            }
            if (canRocket && TryLaunchRocket(sphere, f, ref e, astros, planetId, local, upos))
            {
                StoreTake(st, ProtoInjector.RocketItemId, 1);
                RegisterConsume(f, ProtoInjector.RocketItemId, 1);
            }
        }

        /// <summary>
        /// Makes sure both launch items have a local demand entry, so logistics can deliver them.
        /// </summary>
        private static void EnsureEjectorSlots(StationComponent st)
        {
            EnsureDemandSlot(st, ProtoInjector.SailItemId);
            EnsureDemandSlot(st, ProtoInjector.RocketItemId);
        }

        /// <summary>
        /// Opens the first empty entry for the item with a max of min(1000, 10000) = 1000 and local
        /// demand, unless an entry for it already exists; the count is left as it was.
        /// </summary>
        private static void EnsureDemandSlot(StationComponent st, int itemId)
        {
            if (itemId <= 0 || st.storage == null) { return; }
            for (int i = 0; i < st.storage.Length; i++)
            {
                if (st.storage[i].itemId == itemId) { return; }
            }
            for (int i = 0; i < st.storage.Length; i++)
            {
                if (st.storage[i].itemId != 0) { continue; }
                st.storage[i].itemId = itemId;
                // BlackboxByproductCap is 1000, so the min always gives 1000.
                st.storage[i].max = Math.Min(BlackboxByproductCap, 10000);
                st.storage[i].localLogic = ELogisticStorage.Demand;
                st.storage[i].remoteLogic = ELogisticStorage.None;
                SlotWrote = true;
                return;
            }
        }

        /// <summary>
        /// Requests 500000 per tick while working and 33333 while idle. Returns true only when
        /// working was asked for and the network serve ratio is above 0.1, so an idle request
        /// always returns false.
        /// </summary>
        private static bool SetEjectorPower(PlanetFactory f, ref EntityData e, bool working)
        {
            PowerSystem ps = f.powerSystem;
            if (ps == null || ps.consumerPool == null || ps.networkServes == null) { return false; }
            if (e.powerConId >= ps.consumerPool.Length) { return false; }
            ref PowerConsumerComponent pc = ref ps.consumerPool[e.powerConId];
            if (pc.id != e.powerConId) { return false; }
            // Divided by 60 below: 30,000,000 becomes 500000 and 2,000,000 becomes 33333.
            long demand = working ? 30000000L : 2000000L;
            pc.requiredEnergy = demand / 60L;
            // An idle request still sets the consumer's power, but always reports false.
            if (!working) { return false; }
            int net = pc.networkId;
            return (net > 0 && net < ps.networkServes.Length ? ps.networkServes[net] : 0f) > 0.1f;
        }

        /// <summary>
        /// Aims the sail at a point on the orbit: the star centre plus the radius along the
        /// direction cross(orbit up, centre − launch point), with a tangential end velocity of
        /// magnitude sqrt(gravity / radius). Flight time is distance / 5000.
        /// </summary>
        private static bool TryLaunchSail(DysonSwarm swarm, int orbit, AstroData[] astros, int planetId, Vector3 local, VectorLF3 upos)
        {
            if (swarm == null || swarm.orbits == null || orbit <= 0 || orbit >= swarm.orbits.Length) { return false; }
            SailOrbit o = swarm.orbits[orbit];
            if (o.radius <= 0f) { return false; }
            // The star's astro index is the planet id rounded down to hundreds, so planet 305 uses
            // astro 300.
            VectorLF3 center = astros[planetId / 100 * 100].uPos;
            VectorLF3 f = center - upos;
            VectorLF3 to = center;
            // The cross product is perpendicular to both the orbit's up axis and the line to the
            // star, which puts the end point on the orbit's plane.
            VectorLF3 axis = VectorLF3.Cross((VectorLF3)o.up, f);
            // The end point lies exactly one orbit radius from the star centre.
            VectorLF3 end = to + axis.normalized * o.radius;
            VectorLF3 d = end - upos;
            double dist = d.magnitude;
            if (dist <= 0d) { return false; }
            VectorLF3 side = VectorLF3.Cross(end - center, (VectorLF3)o.up);
            // Velocity is tangential to the orbit, perpendicular to the radius and the up axis.
            VectorLF3 vel = side.normalized * Math.Sqrt(swarm.dysonSphere.gravity / o.radius);
            var b = new SailBullet
            {
                maxt = (float)(dist / 5000d),
                lBegin = local,
                uBegin = upos,
                uEnd = end,
                uEndVel = (Vector3)vel
            };
            // AddBullet returning a positive id counts as a successful launch.
            return swarm.AddBullet(b, orbit) > 0;
        }

        /// <summary>
        /// Asks for an auto-construction node up to eight times, advancing the stored cursor each
        /// time, so consecutive launches rotate through the nodes. The rocket starts at rest,
        /// pitched -90 degrees around x from the ejector's universe rotation.
        /// </summary>
        private static bool TryLaunchRocket(DysonSphere sphere, PlanetFactory f, ref EntityData e, AstroData[] astros, int planetId, Vector3 local, VectorLF3 upos)
        {
            // Same layout as other long keys: planet id in the high 32 bits, entity id in the low.
            long key = ((long)planetId << 32) | (uint)e.id;
            int cursor;
            if (!EjectorAutoNode.TryGetValue(key, out cursor)) { cursor = 0; }
            DysonNode best = null;
            // The cursor advances even on failure, so the next call continues from where this one
            // stopped.
            for (int k = 0; k < 8; k++)
            {
                try { best = sphere.GetAutoDysonNode(cursor); }
                catch { best = null; }
                cursor++;
                if (best != null) { break; }
            }
            // Saved before the null check, so eight failed attempts still move the cursor on.
            EjectorAutoNode[key] = cursor;
            if (best == null) { return false; }
            // The ejector's own rotation is combined with the planet's universe rotation to get
            // its universe orientation.
            Quaternion urot = astros[planetId].uRot * e.rot;
            var r = new DysonRocket
            {
                planetId = planetId,
                uPos = upos,
                uRot = urot * Quaternion.Euler(-90f, 0f, 0f),
                uSpeed = 0f,
                launch = local.normalized
            };
            // The initial velocity is the unit forward vector of the rocket's rotation.
            r.uVel = r.uRot * Vector3.forward;
            // A return of 0 from AddDysonRocket means the rocket was not added.
            return sphere.AddDysonRocket(r, best) != 0;
        }

        /// <summary>
        /// Every tick this overwrites the generator's geothermal strength and warmup fields, so it
        /// always runs at full strength from the moment it is built.
        /// </summary>
        private static void TickGenerator(PlanetFactory f, ref EntityData e)
        {
            if (e.powerGenId <= 0) { return; }
            PowerSystem ps = f.powerSystem;
            if (ps == null || ps.genPool == null) { return; }
            ref PowerGeneratorComponent g = ref ps.genPool[e.powerGenId];
            if (g.id != e.powerGenId) { return; }
            // Rewritten every tick, so any value computed from the site is replaced again.
            g.gthStrength = 1f; // full geothermal strength regardless of the site
            g.gthAffectStrength = 1f;
            // Warmup is held at 1 with no warmup speed, so the generator never ramps up or down.
            g.warmup = 1f;
            g.warmupSpeed = 0f;
        }

        /// <summary>
        /// Requires a live entity whose proto is the super lab.
        /// </summary>
        public static bool IsLab(PlanetFactory f, int entityId)
        {
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length) { return false; }
            return f.entityPool[entityId].id == entityId && f.entityPool[entityId].protoId == ProtoInjector.SuperLab;
        }

        /// <summary>
        /// A lab with no valid next lab counts as the sink; otherwise it is the sink when its next
        /// lab has a higher entity id. Example: entity 40 whose next lab is entity 55 counts as the
        /// sink.
        /// </summary>
        private static bool IsLabSink(PlanetFactory f, int entityId, int nextLabId)
        {
            if (nextLabId <= 0) { return true; }
            LabComponent[] pool = f.factorySystem.labPool;
            if (nextLabId >= pool.Length || pool[nextLabId].id != nextLabId) { return true; }
            // Compares entity ids, not lab ids.
            return pool[nextLabId].entityId > entityId;
        }

        /// <summary>
        /// Every 60 ticks, in research mode only, the sink lab of a stack tops each matrix up
        /// toward LockedDrones whole matrices, pulling from storage anywhere on the planet.
        /// matrixServed counts 3600 per whole matrix.
        /// </summary>
        private static void TickLab(PlanetFactory f, ref EntityData e)
        {
            if (e.labId <= 0) { return; }
            LabComponent[] pool = f.factorySystem.labPool;
            if (pool == null || e.labId >= pool.Length) { return; }
            ref LabComponent L = ref pool[e.labId];
            if (L.id != e.labId || L.entityId != e.id) { return; }
            if (!L.researchMode || L.matrixServed == null) { return; }
            int[] matrices = ProtoInjector.MatrixIds;
            // Uses the global tick, so every super lab acts on the same ticks.
            if (GameMain.gameTick % 60L != 0L) { return; }
            // Only the lab judged the sink of its stack pulls matrices from the planet.
            if (!IsLabSink(f, e.id, L.nextLabId)) { return; }
            // Only matrices with both a known id and a served slot are handled.
            for (int i = 0; i < matrices.Length && i < L.matrixServed.Length; i++)
            {
                // Example: 18000 served is 5 whole matrices.
                int count = L.matrixServed[i] / 3600;
                if (count >= LockedDrones) { continue; }
                // 100 − count is always larger than LockedDrones − count here, so the amount
                // wanted is 20 − count; with 5 held, 15 are requested.
                int want = Math.Min(100 - count, LockedDrones - count);
                if (want <= 0) { continue; }
                int got = TakeMatrixFromPlanet(f, matrices[i], want);
                if (got <= 0) { continue; }
                // The served array is locked while it is updated, and each matrix taken adds 3600.
                lock (L.matrixServed) { L.matrixServed[i] += got * 3600; }
            }
        }

        /// <summary>
        /// Same checks as IsLab.
        /// </summary>
        public static bool IsSuperLabEntity(PlanetFactory f, int entityId)
        {
            return f != null && f.entityPool != null && entityId > 0 && entityId < f.entityPool.Length
                && f.entityPool[entityId].id == entityId && f.entityPool[entityId].protoId == ProtoInjector.SuperLab;
        }

        /// <summary>
        /// Keyed by planet id in the high 32 bits and item id in the low: the tick until which
        /// searching this planet for that matrix is skipped.
        /// </summary>
        private static readonly Dictionary<long, long> MatrixMissUntil = new Dictionary<long, long>();

        /// <summary>
        /// A search that finds nothing pauses searches for that planet and item for
        /// MatrixMissTicks; a successful one clears the pause.
        /// </summary>
        private static int TakeMatrixFromPlanet(PlanetFactory f, int itemId, int want)
        {
            long missKey = ((long)f.planetId << 32) | (uint)itemId;
            long now = GameMain.gameTick;
            // After a scan finds none, skip rescanning this planet for a while.
            long until;
            // While paused, returns 0 without scanning.
            if (MatrixMissUntil.TryGetValue(missKey, out until) && now < until) { return 0; }
            int got = TakeMatrixFromPlanetCore(f, itemId, want);
            // Even a partial result counts as success and clears the pause.
            if (got <= 0) { MatrixMissUntil[missKey] = now + MatrixMissTicks; }
            else { MatrixMissUntil.Remove(missKey); }
            return got;
        }

        /// <summary>
        /// Takes up to want of the item from, in order: storage containers, every station entry
        /// holding it whatever its mode, finished outputs of assemblers and of production labs, and
        /// finally the player's package. Each source is only used while the total is still short.
        /// </summary>
        private static int TakeMatrixFromPlanetCore(PlanetFactory f, int itemId, int want)
        {
            // Running total across all sources; every loop stops as soon as it reaches want.
            int taken = 0;
            // planet storage containers
            if (f.factoryStorage != null && f.factoryStorage.storagePool != null)
            {
                // Starts at index 1 and skips null entries and entries whose id differs from their
                // index.
                StorageComponent[] sp = f.factoryStorage.storagePool;
                for (int i = 1; i < sp.Length && taken < want; i++)
                {
                    StorageComponent s = sp[i];
                    if (s == null || s.id != i) { continue; }
                    taken += TakeFromStorage(s, itemId, want - taken);
                }
            }
            // station-side buffers
            if (f.transport != null && f.transport.stationPool != null)
            {
                // Takes from any station on the planet, including the lab's own suppliers,
                // regardless of supply or demand mode.
                StationComponent[] st = f.transport.stationPool;
                for (int i = 1; i < st.Length && taken < want; i++)
                {
                    StationComponent s = st[i];
                    if (s == null || s.id != i || s.storage == null) { continue; }
                    // Several entries of the same station can contribute.
                    for (int j = 0; j < s.storage.Length && taken < want; j++)
                    {
                        if (s.storage[j].itemId != itemId || s.storage[j].count <= 0) { continue; }
                        int t = Math.Min(want - taken, s.storage[j].count);
                        s.storage[j].count -= t;
                        taken += t;
                    }
                }
            }
            // finished outputs of assemblers and labs
            AssemblyOutput(f.factorySystem.assemblerPool, itemId, want, ref taken);
            // Lab outputs are only taken from labs in production mode; see the overload below.
            AssemblyOutput(f.factorySystem.labPool, itemId, want, ref taken);
            // finally the player's inventory
            Player player = GameMain.mainPlayer;
            // The player's package is the last source, and only used when the others fell short.
            if (taken < want && player != null && player.package != null)
            {
                taken += TakeFromStorage(player.package, itemId, want - taken);
            }
            return taken;
        }

        /// <summary>
        /// Takes at most what GetItemCount reports and returns what TakeItem actually removed.
        /// </summary>
        private static int TakeFromStorage(StorageComponent s, int itemId, int want)
        {
            if (s == null || want <= 0) { return 0; }
            int have = s.GetItemCount(itemId);
            if (have <= 0) { return 0; }
            int take = Math.Min(want, have);
            int inc;
            // The incremental value reported by TakeItem is ignored.
            return s.TakeItem(itemId, take, out inc);
        }

        /// <summary>
        /// Takes from the produced counters of assemblers running a recipe whose products include
        /// the item; product j corresponds to produced[j].
        /// </summary>
        private static void AssemblyOutput(AssemblerComponent[] pool, int itemId, int want, ref int taken)
        {
            if (pool == null) { return; }
            for (int i = 1; i < pool.Length && taken < want; i++)
            {
                ref AssemblerComponent a = ref pool[i];
                // Assemblers without a recipe or without execute data are skipped.
                if (a.id != i || a.recipeId <= 0 || a.recipeExecuteData == null || a.produced == null) { continue; }
                int[] prod = a.recipeExecuteData.products;
                if (prod == null) { continue; }
                for (int j = 0; j < prod.Length && j < a.produced.Length; j++)
                {
                    if (prod[j] != itemId || a.produced[j] <= 0) { continue; }
                    int t = Math.Min(want - taken, a.produced[j]);
                    // Only the counter is lowered; nothing else about the assembler changes.
                    a.produced[j] -= t;
                    taken += t;
                }
            }
        }

        /// <summary>
        /// Same as the assembler overload, for labs.
        /// </summary>
        private static void AssemblyOutput(LabComponent[] pool, int itemId, int want, ref int taken)
        {
            if (pool == null) { return; }
            for (int i = 1; i < pool.Length && taken < want; i++)
            {
                ref LabComponent a = ref pool[i];
                // Only production-mode labs hold finished matrices.
                if (a.id != i || a.researchMode || a.recipeId <= 0 || a.recipeExecuteData == null || a.produced == null) { continue; }
                // Reads the products of the lab's current recipe.
                int[] prod = a.recipeExecuteData.products;
                if (prod == null) { continue; }
                for (int j = 0; j < prod.Length && j < a.produced.Length; j++)
                {
                    if (prod[j] != itemId || a.produced[j] <= 0) { continue; }
                    int t = Math.Min(want - taken, a.produced[j]);
                    a.produced[j] -= t;
                    taken += t;
                }
            }
        }

        /// <summary>
        /// Sets power from the rate every tick. Every 10 ticks it adds the orbited planet's gases,
        /// this planet's water and one batch per selected vein product, scaled by rate × power
        /// serve ratio × speed factor, to the station's existing entries.
        /// </summary>
        private static void TickMiner(PlanetFactory f, ref EntityData e)
        {
            // Example: a rate of 150% gives 1.5.
            float rate = GetMinerRate(f, e.id) / 100f;
            // Power follows the rate even on ticks without output.
            ApplyMinerPower(f, ref e, rate);
            // Output runs every 10 ticks, scaled by the rate and the network's supply ratio.
            if ((GameMain.gameTick % 10L) != 0L) { return; }
            // A miner without a station produces nothing.
            if (e.stationId <= 0) { return; }
            // The serve ratio scales the output, so a partly served network gives partial output.
            float power = MinerPowerServe(f, ref e);
            if (power <= 0.01f) { return; }
            // Example: rate 1.5 with a serve ratio of 0.8 gives a factor of 1.2.
            float factor = rate * power;
            PlanetTransport tr = f.transport;
            if (tr == null || tr.stationPool == null) { return; }
            StationComponent st = tr.stationPool[e.stationId];
            if (st == null || st.id != e.stationId || st.storage == null) { return; }
            // Asks for a traffic rebuild while drones sit idle and no local pair exists.
            RequestTrafficRefresh(st);
            EnsureStationEnergy(f, ref e, st);
            // Gases of the planet this one orbits.
            PlanetData pd = f.planet != null ? f.planet.orbitAroundPlanet : null;
            // Gases come from the planet this one orbits, if any; a planet that orbits none gets
            // no gas.
            if (pd != null && pd.gasItems != null)
            {
                for (int gi = 0; gi < pd.gasItems.Length; gi++)
                {
                    int gid = pd.gasItems[gi];
                    if (gid <= 0) { continue; }
                    // AddItemToStation only fills entries that already exist, so a gas is produced
                    // only when the station has an entry for it. Example: factor 1 below 30% fill
                    // gives AmountOf(1, 100) = 100.
                    int got = AddItemToStation(st, gid, AmountOf(GasPerTick, factor * MinerSpeedFactor(st, gid)));
                    if (got > 0) { RegisterProduction(f, gid, got); }
                }
            }
            // This planet's water.
            int waterItem = f.planet != null ? f.planet.waterItemId : 0;
            // Water needs a positive water item on the planet and a non-demand entry for it.
            if (waterItem > 0)
            {
                // Same scaling as gas, with its own base amount.
                int got = AddItemToStation(st, waterItem, AmountOf(WaterPerTick, factor * MinerSpeedFactor(st, waterItem)));
                if (got > 0) { RegisterProduction(f, waterItem, got); }
            }
            // Veins: one batch per selected product, taken from the next vein with that product.
            if (f.veinCursor <= 1) { return; }
            // Cursor and depletion state are per miner entity.
            long key = GameState.Key(f, e.id);
            Dictionary<int, int> cursors;
            if (!VeinCursor.TryGetValue(key, out cursors) || cursors == null)
            {
                cursors = new Dictionary<int, int>(); VeinCursor[key] = cursors;
            }
            // Every storage entry that is not a demand entry picks a product to mine from veins.
            for (int si = 0; si < st.storage.Length; si++)
            {
                int product = st.storage[si].itemId;
                // Demand entries are collection targets for logistics, not products.
                if (product <= 0 || st.storage[si].localLogic == ELogisticStorage.Demand) { continue; }
                // Full entries are skipped, so no vein is scanned for them.
                if (CountOf(st, product) >= CapOf(st, product)) { continue; }
                // Example: factor 1 with low stock gives 3 × 100 = 300 per step, or 30 once the
                // entry is 30% full.
                int batch = AmountOf(VeinPerTick, factor * MinerSpeedFactor(st, product));
                // Each product keeps its own cursor, so mining rotates through matching veins.
                MineProduct(f, st, key, cursors, product, batch);
            }
        }

        /// <summary>
        /// Returns 100 below 30% of the entry's cap and 10 otherwise. Example: cap 10000 with 2999
        /// stored gives 100; with 3000 it gives 10.
        /// </summary>
        private static float MinerSpeedFactor(StationComponent st, int itemId)
        {
            int cap = CapOf(st, itemId);
            // A cap of 0 always gives 10.
            if (cap > 0 && CountOf(st, itemId) < cap * 0.3f) { return 100f; } // boost below 30% for full filling
            return 10f;
        }

        /// <summary>
        /// Starting at the product's cursor, scans at most min(veinCursor − 1, 2048) vein indices,
        /// wrapping to 1, and mines one batch from the first live, non-empty vein of that product.
        /// The next call then starts just after that vein.
        /// </summary>
        private static void MineProduct(PlanetFactory f, StationComponent st, long key,
            Dictionary<int, int> cursors, int product, int batch)
        {
            int cap = f.veinCursor;
            int cur;
            // A missing or out-of-range cursor restarts at index 1.
            if (!cursors.TryGetValue(product, out cur) || cur < 1 || cur >= cap) { cur = 1; }
            int start = cur;
            int scanned = 0;
            // Example: with 5000 veins, at most 2048 are looked at per call, so a far-off matching
            // vein may take several steps to reach.
            int scanLimit = Math.Min(cap - 1, 2048); // at most 2048 veins scanned per call
            while (scanned < scanLimit)
            {
                int i = cur;
                cur++;
                // Wraps to index 1, skipping index 0.
                if (cur >= cap) { cur = 1; }
                scanned++;
                ref VeinData v = ref f.veinPool[i];
                // Dead, empty and non-matching veins are passed over.
                if (v.id != i || v.amount <= 0 || v.productId != product) { continue; }
                int got = AddItemToStation(st, product, batch);
                // On a full station the cursor has already moved past this vein, and the vein
                // itself is not drained.
                if (got <= 0) { break; } // destination full: do not burn the vein for nothing
                RegisterProduction(f, product, got);
                float acc;
                CostAcc.TryGetValue(key, out acc);
                // Example: mining 30 items adds 15 to the accumulator, so the vein loses 15 units;
                // mining 3 adds 1.5, removing 1 and keeping 0.5 for later.
                acc += got * 0.5f; // the vein loses one unit per two items mined
                // A vein never drops below zero; depletion left over once it is empty stays in the
                // accumulator.
                while (acc >= 1f && v.amount > 0) { v.amount--; acc--; }
                CostAcc[key] = acc;
                // Continue from the next vein on the following call.
                cur = i + 1;
                // If the next index would pass the cursor limit, it wraps to 1.
                if (cur < cap) { break; }
                cur = 1;
                break;
            }
            // The product's cursor is saved even when nothing was mined.
            cursors[product] = cur;
        }

        /// <summary>
        /// Requires a live entity whose proto is the super miner.
        /// </summary>
        public static bool IsMiner(PlanetFactory f, int entityId)
        {
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length) { return false; }
            return f.entityPool[entityId].id == entityId && f.entityPool[entityId].protoId == ProtoInjector.SuperMiner;
        }

        public static int GetMinerRate(PlanetFactory f, int entityId)
        {
            // Rate in percent, clamped to 50-300; 100 when unset.
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length) { return 100; }
            int rate;
            // A stored value outside the range is clamped on read as well.
            if (!GameState.MinerRates.TryGetValue(GameState.Key(f, entityId), out rate)) { return 100; }
            if (rate < 50) { rate = 50; }
            if (rate > 300) { rate = 300; }
            return rate;
        }

        /// <summary>
        /// Clamps to 50–300 before storing, so the stored value always lies in range.
        /// </summary>
        public static void SetMinerRate(PlanetFactory f, int entityId, int rate)
        {
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length) { return; }
            if (rate < 50) { rate = 50; }
            if (rate > 300) { rate = 300; }
            GameState.MinerRates[GameState.Key(f, entityId)] = rate;
        }

        /// <summary>
        /// Example: scale 1.5 gives 1.2e7 × 1.5 / 60 = 300000 per tick, and scale 0.5 gives 100000.
        /// </summary>
        private static void ApplyMinerPower(PlanetFactory f, ref EntityData e, float scale)
        {
            if (e.powerConId <= 0) { return; }
            PowerSystem ps = f.powerSystem;
            if (ps == null || ps.consumerPool == null || e.powerConId >= ps.consumerPool.Length) { return; }
            ref PowerConsumerComponent pc = ref ps.consumerPool[e.powerConId];
            if (pc.id != e.powerConId) { return; }
            // The float product is truncated to long before the division by 60.
            long perTick = (long)(1.2e7f * scale) / 60L;
            pc.requiredEnergy = perTick < 1L ? 1L : perTick;
        }

        // The power network's supply ratio for this entity's consumer.
        private static float MinerPowerServe(PlanetFactory f, ref EntityData e)
        {
            // Returns 0 for any missing consumer or network, which makes TickMiner skip its
            // output.
            if (e.powerConId <= 0) { return 0f; }
            PowerSystem ps = f.powerSystem;
            if (ps == null || ps.consumerPool == null || ps.networkServes == null) { return 0f; }
            if (e.powerConId >= ps.consumerPool.Length) { return 0f; }
            int net = ps.consumerPool[e.powerConId].networkId;
            if (net <= 0 || net >= ps.networkServes.Length) { return 0f; }
            return ps.networkServes[net];
        }

        /// <summary>
        /// True when the first entry holding the item is not a demand entry; false when no entry
        /// holds it.
        /// </summary>
        private static bool Selected(StationComponent st, int itemId)
        {
            if (itemId <= 0) { return false; }
            for (int i = 0; i < st.storage.Length; i++)
            {
                if (st.storage[i].itemId != itemId) { continue; }
                // Only the first matching entry decides.
                return st.storage[i].localLogic != ELogisticStorage.Demand;
            }
            return false;
        }

        /// <summary>
        /// Forces the sorter to stack 4 on input and output and sets its delay to 40000, but only
        /// while the stack settings differ; once they match, nothing is rewritten.
        /// </summary>
        private static void EnsureSorter(PlanetFactory f, ref EntityData e)
        {
            if (e.inserterId <= 0) { return; }
            FactorySystem fs = f.factorySystem;
            if (fs == null || fs.inserterPool == null || e.inserterId >= fs.inserterPool.Length) { return; }
            ref InserterComponent ins = ref fs.inserterPool[e.inserterId];
            if (ins.id != e.inserterId) { return; }
            // Force stacking of 4 on both ends.
            if (ins.canStack && ins.stackInput == 4 && ins.stackOutput == 4) { return; }
            // The delay is only written together with the stack settings, so a changed delay is
            // kept while stacking already matches.
            ins.canStack = true;
            ins.stackInput = 4;
            ins.stackOutput = 4;
            ins.delay = 40000;
        }

        /// <summary>
        /// Rounds baseCount × eff and returns at least 1. Example: 3 × 0.25 = 0.75 rounds to 1, and
        /// 2.5 rounds to 2 under Math.Round's default round-half-to-even rule.
        /// </summary>
        private static int AmountOf(int baseCount, float eff)
        {
            // The minimum of 1 means even a tiny factor still yields one item per step.
            int v = (int)Math.Round(baseCount * eff);
            return v < 1 ? 1 : v;
        }

        /// <summary>
        /// Adds to the first entry holding the item, up to its max clamped into 1–10000 (an unset
        /// max counts as 10000). Demand entries refuse, and items without an entry are never added.
        /// </summary>
        private static int AddItemToStation(StationComponent st, int itemId, int count)
        {
            if (itemId <= 0 || count <= 0) { return 0; }
            for (int i = 0; i < st.storage.Length; i++)
            {
                if (st.storage[i].itemId != itemId) { continue; }
                // Demand entries are left to logistics, so mining never fills them.
                if (st.storage[i].localLogic == ELogisticStorage.Demand) { return 0; } // pure collection slot
                int max = st.storage[i].max;
                // An unset max counts as the full 10000.
                if (max <= 0) { max = 10000; }
                // Larger maxes are capped, so mined output never passes 10000 in one entry.
                if (max > 10000) { max = 10000; }
                int add = Math.Min(count, max - st.storage[i].count);
                if (add <= 0) { return 0; }
                st.storage[i].count += add;
                return add;
            }
            return 0; // only items that already have a storage entry are produced
        }

        /// <summary>
        /// Indexes the factory's production register by item id; ids outside the register are
        /// ignored.
        /// </summary>
        private static void RegisterProduction(PlanetFactory f, int itemId, int count)
        {
            // Add to this factory's production statistics.
            if (itemId <= 0 || count <= 0) { return; }
            // Errors are caught and logged through the shared counter, so statistics problems
            // never stop the tick.
            try
            {
                GameStatData stats = GameMain.statistics;
                if (stats == null || stats.production == null) { return; }
                FactoryProductionStat[] sp = stats.production.factoryStatPool;
                if (sp == null || f.index < 0 || f.index >= sp.Length) { return; }
                FactoryProductionStat fs = sp[f.index];
                if (fs == null || fs.productRegister == null) { return; }
                if (itemId >= fs.productRegister.Length) { return; }
                // The register is locked while it is updated.
                lock (fs.productRegister) { fs.productRegister[itemId] += count; }
            }
            catch (Exception ex) { if (ErrorLogged++ < 5) { Plugin.Log.LogWarning("[EasyBuildings] 统计登记失败：" + ex.Message); } }
        }

        /// <summary>
        /// Same as RegisterProduction, for the consumption register.
        /// </summary>
        private static void RegisterConsume(PlanetFactory f, int itemId, int count)
        {
            // Add to this factory's consumption statistics.
            if (itemId <= 0 || count <= 0) { return; }
            try
            {
                GameStatData stats = GameMain.statistics;
                if (stats == null || stats.production == null) { return; }
                FactoryProductionStat[] sp = stats.production.factoryStatPool;
                if (sp == null || f.index < 0 || f.index >= sp.Length) { return; }
                FactoryProductionStat fs = sp[f.index];
                if (fs == null || fs.consumeRegister == null) { return; }
                if (itemId >= fs.consumeRegister.Length) { return; }
                // The register is locked while it is updated.
                lock (fs.consumeRegister) { fs.consumeRegister[itemId] += count; }
            }
            catch (Exception ex) { if (ErrorLogged++ < 5) { Plugin.Log.LogWarning("[EasyBuildings] 消耗登记失败：" + ex.Message); } }
        }

        /// <summary>
        /// Sums every entry holding the item.
        /// </summary>
        private static int CountOf(StationComponent st, int itemId)
        {
            int sum = 0;
            for (int i = 0; i < st.storage.Length; i++)
            {
                if (st.storage[i].itemId == itemId) { sum += st.storage[i].count; }
            }
            return sum;
        }

        /// <summary>
        /// Returns the first matching entry's max clamped to 0–10000, or 10000 when no entry holds
        /// the item. Unlike SlotCap an unset max gives 0, so TickMiner treats such a product as
        /// full and skips it.
        /// </summary>
        private static int CapOf(StationComponent st, int itemId)
        {
            for (int i = 0; i < st.storage.Length; i++)
            {
                if (st.storage[i].itemId != itemId) { continue; }
                int max = st.storage[i].max;
                // A negative max counts as 0.
                if (max < 0) { max = 0; }
                return Math.Min(10000, max);
            }
            return 10000;
        }

        // Start of the current idle spell (see TickTurret).
        private static readonly Dictionary<long, long> TurretIdleSince = new Dictionary<long, long>();
        // Idle shedding: after sustained no-target, poll far less often.
        private static readonly Dictionary<long, long> TurretNextPoll = new Dictionary<long, long>();

        /// <summary>
        /// Remembered planet-scan results for one turret: up to DeployPerRebuild candidate ids
        /// nearest to the turret with their squared distances, the target of the last scan, and how
        /// many shots have used this list.
        /// </summary>
        private sealed class TurretSticky
        {
            /// <summary>
            /// Candidate ids; only the first Count entries are valid.
            /// </summary>
            public readonly int[] Cand = new int[DeployPerRebuild];
            public readonly float[] CandSqr = new float[DeployPerRebuild];
            /// <summary>
            /// The best enemy id found by the last full scan.
            /// </summary>
            public int Target;
            /// <summary>
            /// Shots fired since the last scan; TickTurret rescans once it reaches 5.
            /// </summary>
            public int Shots;
            public int Count;
        }

        /// <summary>
        /// Per turret entity; ForgetTurretState removes an entry.
        /// </summary>
        private static readonly Dictionary<long, TurretSticky> TurretStickyStates = new Dictionary<long, TurretSticky>();

        /// <summary>
        /// Per-star enemy snapshot: Ids, Pos, DmgAstro and Frame are parallel arrays with Count
        /// valid entries, and the other counters record what the last build found, skipped or
        /// added.
        /// </summary>
        private sealed class EnemyCache
        {
            public int Count;
            public int Skipped;
            public int ClaimedNoFrame;
            public int Truncated;
            public int PoolLive;
            public int SurfaceSkipped;
            public int HiveOwned;
            public int HiveFallback;
            public int HiveUnits;
            public int HiveUnitsInPool;
            public int HiveUnitAdded;
            public int HiveFormUnits;
            public int DormantUnits;
            public int Deployed;
            public int RelayCount;
            public int NearCount;
            /// <summary>
            /// -1 marks a cache never built, so the first request always builds it.
            /// </summary>
            public long BuiltTick = -1L;
            /// <summary>
            /// Reused by AddHiveUnitCandidates to avoid adding an enemy twice.
            /// </summary>
            public readonly HashSet<int> Seen = new HashSet<int>();
            public readonly float[] NearAU = new float[5];
            public readonly string[] NearInfo = new string[5];
            /// <summary>
            /// Fixed-size arrays allocated once per cache and refilled on every build.
            /// </summary>
            public readonly int[] Ids = new int[EnemyCacheCapacity];
            public readonly VectorLF3[] Pos = new VectorLF3[EnemyCacheCapacity];
            public readonly int[] DmgAstro = new int[EnemyCacheCapacity];
            public readonly byte[] Frame = new byte[EnemyCacheCapacity];
        }

        /// <summary>
        /// Per-planet, per-config selection taken from an EnemyCache: the window's entries, the
        /// chosen target and the indices of the splash group, plus counters on why enemies were
        /// left out.
        /// </summary>
        private sealed class DefenseWindow
        {
            /// <summary>
            /// The cache this window was built from.
            /// </summary>
            public EnemyCache Cache;
            public int Scanned;
            public int Near10;
            public int Near20;
            public int Near60;
            public int SwitchBlocked;
            public int InvincibleBlocked;
            public int CantDamage;
            public int TargetId;
            public VectorLF3 TargetU;
            public int Count;
            public int SplashCount;
            public long BuiltTick = -1L;
            /// <summary>
            /// Nearest damageable enemy at any distance, including ones beyond the 15 AU window.
            /// </summary>
            public float NearestAU = float.MaxValue;
            public float TargetAU = float.MaxValue;
            public readonly List<int> Ids = new List<int>(64);
            public readonly List<VectorLF3> Pos = new List<VectorLF3>(64);
            public readonly List<int> DmgAstro = new List<int>(64);
            /// <summary>
            /// 1 when the switches allow splashing this entry, 0 for units allowed only because we
            /// deployed them.
            /// </summary>
            public readonly List<byte> SplashOk = new List<byte>(64);
            public readonly List<int> SplashIdx = new List<int>(64);
        }

        /// <summary>
        /// Defaults: a range of 3 AU with both relay and space attacks off.
        /// </summary>
        public static TurretConfig GetTurretConfig(PlanetFactory f, int entityId)
        {
            // With relay off, TickTurret only scans enemies on its own planet.
            TurretConfig d = new TurretConfig { RangeAU = 3f, AttackRelay = false, AttackSpace = false };
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length) { return d; }
            TurretConfig v;
            if (!GameState.Turrets.TryGetValue(GameState.Key(f, entityId), out v)) { return d; }
            return v;
        }

        /// <summary>
        /// Range is clamped to 0–15 AU before storing; a new config also drops the remembered
        /// candidates and the idle backoff.
        /// </summary>
        public static void SetTurretConfig(PlanetFactory f, int entityId, TurretConfig cfg)
        {
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length) { return; }
            float r = cfg.RangeAU;
            if (r < 0f) { r = 0f; }
            // 15 AU matches the window limit used by the defense station.
            if (r > 15f) { r = 15f; }
            GameState.Turrets[GameState.Key(f, entityId)] = new TurretConfig { RangeAU = r, AttackRelay = cfg.AttackRelay, AttackSpace = cfg.AttackSpace };
            // The old candidate list and any backoff would otherwise carry over to the new range
            // or switches.
            ForgetTurretState(f, entityId); // config change invalidates remembered window/shedding
        }

        /// <summary>
        /// Only runtime state is dropped; the stored config stays.
        /// </summary>
        public static void ForgetTurretState(PlanetFactory f, int entityId)
        {
            if (f == null || entityId <= 0) { return; }
            long key = GameState.Key(f, entityId);
            TurretIdleSince.Remove(key);
            TurretNextPoll.Remove(key);
            TurretStickyStates.Remove(key);
        }

        /// <summary>
        /// Creates the state on first use.
        /// </summary>
        private static TurretSticky GetTurretStickyState(long key)
        {
            TurretSticky v;
            if (!TurretStickyStates.TryGetValue(key, out v)) { v = new TurretSticky(); TurretStickyStates[key] = v; }
            return v;
        }

        /// <summary>
        /// Returns the index of the largest squared distance among the first Count candidates and
        /// writes that distance to worst; ties keep the earliest index.
        /// </summary>
        private static int FindWorstCandidate(TurretSticky s, ref float worst)
        {
            int worstIdx = 0;
            float worstD = s.CandSqr[0];
            for (int k = 1; k < s.Count; k++)
            {
                if (s.CandSqr[k] > worstD) { worstD = s.CandSqr[k]; worstIdx = k; }
            }
            worst = worstD;
            return worstIdx;
        }

        /// <summary>
        /// Keyed by star index, with -1 for planets without a star.
        /// </summary>
        private static readonly Dictionary<int, EnemyCache> EnemyCaches = new Dictionary<int, EnemyCache>();
        /// <summary>
        /// Keyed by star index: the tick of the last census line.
        /// </summary>
        private static readonly Dictionary<int, long> EnemyCensusStarTick = new Dictionary<int, long>();
        /// <summary>
        /// Keyed by planet id shifted left by two, with the config bits in the low two bits.
        /// </summary>
        private static readonly Dictionary<long, DefenseWindow> DefenseWindows = new Dictionary<long, DefenseWindow>();

        /// <summary>
        /// Requires a live entity whose proto is the super turret.
        /// </summary>
        public static bool IsTurret(PlanetFactory f, int entityId)
        {
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length) { return false; }
            return f.entityPool[entityId].id == entityId && f.entityPool[entityId].protoId == ProtoInjector.SuperTurret;
        }

        /// <summary>
        /// Damage can be applied to this planet's own astro, any sector astro, or another planet
        /// astro whose factory is loaded; everything else is refused.
        /// </summary>
        private static bool CanDamageAstro(PlanetFactory f, int astroId)
        {
            if (astroId <= 0) { return false; }
            // The turret's own planet is always allowed.
            if (f.planet != null && astroId == f.planet.astroId) { return true; }
            // Sector astros are checked next, before the planet test.
            if (SpaceSector.IsSectorAstro(astroId)) { return true; }
            if (!SpaceSector.IsPlanetAstro(astroId)) { return false; }
            GalaxyData g = GameMain.data != null ? GameMain.data.galaxy : null;
            // Only planets with a factory entry in the galaxy pass.
            return g != null && g.astrosFactory != null && astroId < g.astrosFactory.Length && g.astrosFactory[astroId] != null;
        }

        /// <summary>
        /// Chooses the astro damage is applied in: the origin if it is a hive astro, else the
        /// current astro if that is a hive, else the origin when positive, else the current astro.
        /// </summary>
        private static int DamageAstro(SpaceSector sector, ref EnemyData en)
        {
            int origin = en.originAstroId;
            if (sector != null)
            {
                if (sector.IsHiveAstro(origin)) { return origin; }
                if (sector.IsHiveAstro(en.astroId)) { return en.astroId; }
            }
            // Without a hive match the origin takes priority whenever it is set.
            return origin > 0 ? origin : en.astroId;
        }

        /// <summary>
        /// Any exception from DamageObject is logged through the shared counter, so one failed hit
        /// does not stop the loop.
        /// </summary>
        private static void TryDamage(SkillSystem ss, int damage, ref SkillTarget target, ref SkillTarget caster)
        {
            try { ss.DamageObject(damage, 1, ref target, ref caster); }
            catch (Exception ex) { if (ErrorLogged++ < 5) { Plugin.Log.LogWarning("[EasyBuildings] 炮台结算伤害失败：" + ex.Message); } }
        }

        /// <summary>
        /// Four times per second, staggered by entity id. It takes the nearest relay enemy in range
        /// from the star cache, or otherwise the nearest enemy on its own planet, then damages the
        /// target and anything within 75 units of it. It backs off to idle power after 180 ticks
        /// without targets.
        /// </summary>
        private static void TickTurret(PlanetFactory f, ref EntityData e)
        {
            // Example: entity 7 acts on ticks 8, 23, 38 and so on.
            if (((GameMain.gameTick + e.id) % 15L) != 0L) { return; } // 4 times per second
            if (e.powerConId <= 0) { return; }
            PowerSystem ps = f.powerSystem;
            if (ps == null || ps.consumerPool == null || ps.networkServes == null) { return; }
            if (e.powerConId >= ps.consumerPool.Length) { return; }
            ref PowerConsumerComponent pc = ref ps.consumerPool[e.powerConId];
            if (pc.id != e.powerConId) { return; }
            SkillSystem ss = f.skillSystem;
            if (ss == null || f.planet == null) { return; }

            TurretConfig cfg = GetTurretConfig(f, e.id);
            long key = GameState.Key(f, e.id);
            long now = GameMain.gameTick;

            // While shedding after a long idle spell, only draw idle power.
            long nextPoll;
            // While backing off, no target search runs and only the idle draw is requested.
            if (TurretNextPoll.TryGetValue(key, out nextPoll) && now < nextPoll)
            {
                // Set directly to the idle value, the same value as the idle draw below.
                pc.requiredEnergy = 1666L;
                if (pc.requiredEnergy < 1L) { pc.requiredEnergy = 1L; }
                return;
            }

            // Full draw gate: a partly fed turret does not fire.
            bool powered = (pc.networkId > 0 && pc.networkId < ps.networkServes.Length
                ? ps.networkServes[pc.networkId] : 0f) > 0.9f;

            // Stays 0 until a relay or planet target is found; 0 at the end means idle.
            int bestId = 0;
            int bestDmgAstro = 0;
            bool relayHit = false;
            bool anyPosted = false;
            Vector3 bestPos = default(Vector3);
            VectorLF3 bestPosU = default(VectorLF3);
            // Extra working draw for relay targets more than 1 AU away.
            long relayExtraDraw = 0L;
            // Squared distance of the nearest enemy found by a full planet scan.
            float nearestSqr = float.MaxValue;
            // Distance in AU of the nearest relay enemy accepted so far.
            float relayBestAU = float.MaxValue;
            EnemyData[] enemies = f.enemyPool;
            SpaceSector sector = GameMain.data != null ? GameMain.data.spaceSector : null;
            EnemyCache relayCache = null;
            // Relay targets are searched first; only when none is found does the turret look at
            // its planet.
            if (cfg.AttackRelay && sector != null && sector.enemyPool != null)
            {
                // Relay targets come from the shared per-star enemy cache.
                VectorLF3 selfU = UniversePos(f, e.pos);
                // Uses the shared star cache without deploying, so it is rebuilt at most every
                // EnemyCacheTicks ticks for turret calls.
                relayCache = GetEnemyCache(sector, f, ref selfU, GameMain.gameTick, false);
                // When the cache holds no relay enemies at all, the loop is skipped.
                int relayCount = relayCache.RelayCount > 0 ? relayCache.Count : 0;
                for (int k = 0; k < relayCount; k++)
                {
                    int id = relayCache.Ids[k];
                    ref EnemyData en = ref sector.enemyPool[id];
                    // Only relay enemies qualify; other space enemies in the cache are ignored by
                    // turrets.
                    if (en.isInvincible || en.dfRelayId <= 0) { continue; }
                    int dmgAstro = relayCache.DmgAstro[k];
                    // Relay enemies in astros this factory cannot reach are skipped.
                    if (!CanDamageAstro(f, dmgAstro)) { continue; }
                    VectorLF3 d = relayCache.Pos[k] - selfU;
                    float rdist = (float)(d.magnitude / 40000d);
                    // Keeps the nearest relay enemy within the configured range; a RangeAU of 0
                    // only accepts distance exactly 0.
                    if (rdist > cfg.RangeAU || rdist >= relayBestAU) { continue; }
                    relayBestAU = rdist;
                    bestId = id;
                    bestDmgAstro = dmgAstro;
                    bestPosU = relayCache.Pos[k];
                }
                // A relay hit switches the turret into relay mode, which splashes only relay
                // enemies below.
                if (bestId > 0)
                {
                    // Relay mode skips the planet scan and the planet splash.
                    relayHit = true;
                    // Every started AU beyond the first adds 1 MW to the working draw.
                    float scaled = relayBestAU - 1f;
                    // Example: a target at 3.4 AU gives ceil(2.4) = 3, adding 3,000,000, so the
                    // working draw becomes (3,000,000 + 3,000,000) / 60 = 100,000 per tick.
                    if (scaled > 0f) { relayExtraDraw = (long)Math.Ceiling(scaled) * 1000000L; }
                }
            }

            // Stays null on relay hits, which also stops the candidate-based splash below.
            TurretSticky sticky = null;
            // The planet search runs only when no relay target was found.
            if (bestId == 0 && enemies != null)
            {
                // Created on first use and kept between ticks.
                sticky = GetTurretStickyState(key);
                // Reuse the remembered candidates for up to 5 shots, then rescan the planet.
                bool needScan = sticky.Count <= 0 || sticky.Shots >= 5;
                // Candidate ids are checked against this bound before indexing the pool.
                int cur = Math.Min(f.enemyCursor, enemies.Length);
                // With a valid list the nearest live candidate is reused without scanning the
                // whole pool.
                if (!needScan)
                {
                    float bestSqr = float.MaxValue;
                    for (int k = 0; k < sticky.Count; k++)
                    {
                        int id = sticky.Cand[k];
                        if (id <= 0 || id >= enemies.Length) { continue; }
                        ref EnemyData en = ref enemies[id];
                        if (en.id != id || en.isInvincible) { continue; }
                        // Enemies on another astro are skipped; astro 0 counts as on this planet.
                        if (en.astroId != 0 && en.astroId != f.planet.astroId) { continue; }
                        Vector3 cp = (Vector3)en.pos;
                        float sqr = (cp - e.pos).sqrMagnitude;
                        if (sqr >= bestSqr) { continue; }
                        bestSqr = sqr;
                        bestId = id;
                        bestPos = cp;
                        bestDmgAstro = f.planet.astroId;
                    }
                    // If no remembered candidate is still valid, the code falls back to a full
                    // scan.
                    if (bestId == 0) { needScan = true; }
                    else { anyPosted = true; sticky.Shots++; }
                }
                // A full scan finds the nearest live, vulnerable enemy on this planet to the
                // turret.
                if (needScan)
                {
                    // Scans indices 1 up to the enemy cursor, clamped to the pool length.
                    for (int i = 1; i < cur; i++)
                    {
                        ref EnemyData en = ref enemies[i];
                        if (en.id != i || en.isInvincible) { continue; }
                        if (en.astroId != 0 && en.astroId != f.planet.astroId) { continue; }
                        Vector3 cp = (Vector3)en.pos;
                        float sqr = (cp - e.pos).sqrMagnitude;
                        if (sqr >= nearestSqr) { continue; }
                        nearestSqr = sqr;
                        bestId = i;
                        bestPos = cp;
                        bestDmgAstro = f.planet.astroId;
                    }
                    // Always clear after a scan so an empty result never rescans every tick.
                    sticky.Count = 0;
                    // Reset whether or not a target was found, so a scan without targets still
                    // leaves an empty list.
                    sticky.Shots = 0;
                    // Recorded even when 0, as the result of the latest scan.
                    sticky.Target = bestId;
                    // Candidates are collected only around a target that was actually found.
                    if (bestId > 0)
                    {
                        // Candidates must lie within 300 units of the target (90000 squared).
                        float tgtSqr = 90000f;
                        // At most DeployPerRebuild candidates are kept.
                        int need = DeployPerRebuild;
                        float worst = float.MaxValue;
                        int worstIdx = 0;
                        // A second pass over the pool fills the candidate list.
                        for (int i = 1; i < cur; i++)
                        {
                            ref EnemyData en = ref enemies[i];
                            if (en.id != i || en.isInvincible) { continue; }
                            if (en.astroId != 0 && en.astroId != f.planet.astroId) { continue; }
                            Vector3 cp = (Vector3)en.pos;
                            // Enemies farther than 300 units from the target are not remembered.
                            if ((cp - bestPos).sqrMagnitude > tgtSqr) { continue; }
                            // Keep the 64 candidates nearest to the turret, without allocating.
                            float toMe = (cp - e.pos).sqrMagnitude;
                            // The first 64 are taken in pool order; once full, the farthest from
                            // the turret is located for replacement.
                            if (sticky.Count < need)
                            {
                                sticky.Cand[sticky.Count] = i; sticky.CandSqr[sticky.Count] = toMe; sticky.Count++;
                                // The worst entry is only computed once the list is full, as
                                // nothing gets replaced before that.
                                if (sticky.Count == need) { worstIdx = FindWorstCandidate(sticky, ref worst); }
                            }
                            else if (toMe < worst)
                            {
                                // A closer enemy replaces the current worst entry, and the new
                                // worst is found again.
                                sticky.Cand[worstIdx] = i; sticky.CandSqr[worstIdx] = toMe;
                                worstIdx = FindWorstCandidate(sticky, ref worst);
                            }
                        }
                        // The scan's own shot counts as the first use of the list, so four more
                        // shots reuse it before the next scan.
                        sticky.Shots = 1;
                    }
                }
            }

            // Working means a target was found; whether damage is dealt also depends on power.
            bool working = bestId > 0;
            // A target clears both the backoff and the idle timer.
            if (working)
            {
                TurretNextPoll.Remove(key);
                TurretIdleSince.Remove(key);
            }
            else
            {
                // Only sustained idleness sheds polling; short gaps between kills keep the fast cadence.
                long idleSince;
                // The idle timer starts on the first tick without a target and is kept across
                // later idle ticks.
                if (!TurretIdleSince.TryGetValue(key, out idleSince)) { idleSince = now; }
                TurretIdleSince[key] = idleSince;
                // Example: idle since tick 1000 and checked at tick 1180, so searches pause until
                // tick 4780.
                if (now - idleSince >= 180L) { TurretNextPoll[key] = now + 3600L; }
            }
            // Working draws (3,000,000 + relay extra) / 60 per tick, 50000 without relay extra;
            // idle draws 1666.
            long perTick = working ? (3000000L + relayExtraDraw) / 60L : 1666L;
            if (perTick < 1L) { perTick = 1L; }
            pc.requiredEnergy = perTick;
            // A turret that is working but underserved requests full power and deals no damage
            // this tick.
            if (!working || !powered) { return; }

            // Damage scales with the blast and energy damage upgrades.
            GameHistoryData hist = GameMain.history;
            // Without history data both factors count as 1.
            float blast = hist != null ? hist.blastDamageScale : 1f;
            float energy = hist != null ? hist.energyDamageScale : 1f;
            // Combines the two factors additively; both at 1 give 1.
            float coef = blast + energy - 1f;
            if (coef < 0.01f) { coef = 0.01f; }
            // Example: blast 1.2 and energy 1.5 give 1.7, so 500 × 1.7 = 850 damage per hit; the
            // coefficient is floored at 0.01.
            int dmg = (int)(500f * coef + 0.5f);
            if (dmg < 1) { dmg = 1; }
            // The caster is the turret entity on this planet's astro.
            SkillTarget caster = new SkillTarget { type = ETargetType.None, id = e.id, astroId = f.planet.astroId };
            // Planet targets splash ground enemies around the target, then return before the relay
            // splash.
            if (!relayHit && enemies != null)
            {
                // Splash every ground enemy within 75 m of the target.
                float clusterSqr = 5625f;
                // When the target came from the remembered list, only candidates within 75 units
                // are hit; after a fresh scan anyPosted is false and the whole pool is checked
                // instead.
                if (anyPosted && sticky != null)
                {
                    for (int mi = 0; mi < sticky.Count; mi++)
                    {
                        int cid = sticky.Cand[mi];
                        if (cid <= 0 || cid >= enemies.Length) { continue; }
                        ref EnemyData ce = ref enemies[cid];
                        if (ce.id != cid || ce.isInvincible) { continue; }
                        if (ce.astroId != 0 && ce.astroId != f.planet.astroId) { continue; }
                        Vector3 cp = (Vector3)ce.pos;
                        if ((cp - bestPos).sqrMagnitude > clusterSqr) { continue; }
                        SkillTarget target = new SkillTarget { type = ETargetType.Enemy, id = cid, astroId = f.planet.astroId };
                        TryDamage(ss, dmg, ref target, ref caster);
                    }
                }
                else
                {
                    // After a fresh scan every live, vulnerable enemy on this planet within 75
                    // units of the target is hit.
                    int cur = Math.Min(f.enemyCursor, enemies.Length);
                    for (int ci = 1; ci < cur; ci++)
                    {
                        ref EnemyData ce = ref enemies[ci];
                        if (ce.id != ci || ce.isInvincible) { continue; }
                        if (ce.astroId != 0 && ce.astroId != f.planet.astroId) { continue; }
                        Vector3 cp = (Vector3)ce.pos;
                        // 5625 is 75 squared, the same splash radius as the candidate path.
                        if ((cp - bestPos).sqrMagnitude > clusterSqr) { continue; }
                        SkillTarget target = new SkillTarget { type = ETargetType.Enemy, id = ci, astroId = f.planet.astroId };
                        TryDamage(ss, dmg, ref target, ref caster);
                    }
                }
                // Planet mode ends here, so relay enemies are never splashed from a planet target.
                return;
            }
            // Relay mode splashes every relay enemy in the cache within 75 universe units of the
            // target.
            if (relayCache != null && sector != null)
            {
                // Splash relay enemies from the same cache within 75 m of the target.
                float clusterSqr = 5625f;
                // Walks the whole cache rather than stopping at the target, because the target is
                // also within the radius.
                for (int k = 0; k < relayCache.Count; k++)
                {
                    int id = relayCache.Ids[k];
                    ref EnemyData en = ref sector.enemyPool[id];
                    if (en.id != id || en.isInvincible || en.dfRelayId <= 0) { continue; }
                    VectorLF3 upos = relayCache.Pos[k];
                    // Distance is measured between universe positions stored in the cache, not
                    // current positions.
                    if ((upos - bestPosU).sqrMagnitude > clusterSqr) { continue; }
                    int dmgAstro = relayCache.DmgAstro[k];
                    // Each splashed relay enemy must also sit in an astro this factory can damage.
                    if (!CanDamageAstro(f, dmgAstro)) { continue; }
                    SkillTarget target = new SkillTarget { type = ETargetType.Enemy, id = id, astroId = dmgAstro };
                    TryDamage(ss, dmg, ref target, ref caster);
                }
            }
        }
    }
}
