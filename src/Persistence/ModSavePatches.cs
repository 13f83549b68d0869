/*
 * Keeps the mod's per-save state in step with the game's saves through Harmony patches. State is
 * cleared before any import or new game, written to a sidecar file after a successful save, and
 * read back after a successful load. Sidecar files are also moved along with autosave rotation and
 * deleted along with a deleted save. GameState holds the shared state, and ModSave handles the
 * sidecar files under GameState.SaveNamespace. Each postfix catches and logs its own exceptions,
 * so a sidecar problem does not escape into the game's call.
 */
using System;
using System.Diagnostics;
using System.IO;
using DSPEasy.Framework.Save;
using HarmonyLib;

namespace DSPEasyBuildings.Persistence
{
    /// <summary>
    /// 超级存档：收益/采集的进度写进存档旁车。
    ///
    /// 旁车命名空间见 GameState.SaveNamespace。旧档兼容由 LegacyStateImport 在旁车缺失时处理。
    /// </summary>
    internal static class ModSavePatches
    {
        /// <summary>所有 .dsp 入队前（新档存为第一档、继续游戏、读档）清空状态，绝不把上一状态带进新档。</summary>
        [HarmonyPatch(typeof(GameData), nameof(GameData.Import))]
        private static class Patch_ClearStateBeforeImport
        {
            /// <summary>
            /// Runs before GameData.Import, so the state that the load postfix fills starts out
            /// empty.
            /// </summary>
            private static void Prefix() => GameState.ResetAll();
        }

        /// <summary>覆盖旧档/新局残留。</summary>
        [HarmonyPatch(typeof(GameMain), nameof(GameMain.Start))]
        private static class Patch_ClearStateOnNewGame
        {
            private static void Prefix() => GameState.ResetAll();
        }

        [HarmonyPatch(typeof(GameSave), nameof(GameSave.SaveCurrentGame))]
        private static class Patch_WriteSidecar
        {
            // 记下写盘耗时方便日后核验。
            private static void Postfix(string saveName, bool __result)
            {
                // Skips the sidecar when the game reports that its own save failed, so no sidecar
                // is written without a matching save.
                if (!__result) return;
                Stopwatch sw = Stopwatch.StartNew();
                try
                {
                    // The timer starts before the write, so the logged milliseconds include the
                    // sidecar write; nothing is logged when the write reports false.
                    if (ModSave.WriteForSaveName(saveName, GameState.SaveNamespace))
                    {
                        Plugin.Log.LogInfo(
                            $"已写出模组存档旁车：{ModSave.SidecarPath(ModSave.SavePathOf(saveName))}（{sw.ElapsedMilliseconds} ms，命名空间 {GameState.SaveNamespace}，记录 {ModSave.DescribeCounts(GameState.SaveNamespace)}）");
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("写模组存档旁车失败：" + e);
                }
            }
        }

        [HarmonyPatch(typeof(GameSave), nameof(GameSave.LoadCurrentGame))]
        private static class Patch_ReadSidecar
        {
            private static void Postfix(string saveName, bool __result)
            {
                if (!__result) return;
                try
                {
                    // Initialize runs first, so both the sidecar read and the legacy import fill
                    // prepared state; LegacyStateImport runs only when ReadForSaveName returns
                    // false.
                    GameState.Initialize();
                    if (ModSave.ReadForSaveName(saveName, GameState.SaveNamespace)) return;
                    LegacyStateImport.Run();
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("读模组存档旁车失败，按无模组数据处理：" + e);
                    // A failure can leave state half-filled, so it is wiped and the save continues
                    // as if it had no mod data.
                    GameState.ResetAll();
                }
            }
        }

        // ---- 自动存档轮转 ----
        // 自动存档轮转时，旁车跟着一起轮转。
        [HarmonyPatch(typeof(GameSave), nameof(GameSave.AutoSave))]
        private static class Patch_RotateAutoSaveSidecar
        {
            private static void Postfix()
            {
                try { RotateSidecars(); }
                catch (Exception e) { Plugin.Log.LogError("轮转自动存档旁车失败：" + e); }
            }

            private static void RotateSidecars()
            {
                string folder = GameConfig.gameSaveFolder;
                if (string.IsNullOrEmpty(folder)) return;

                string tmp = folder + GameSave.AutoSaveTmp + ".mod.dat";
                string f0 = folder + GameSave.AutoSave0 + ".mod.dat";
                string f1 = folder + GameSave.AutoSave1 + ".mod.dat";
                string f2 = folder + GameSave.AutoSave2 + ".mod.dat";
                string f3 = folder + GameSave.AutoSave3 + ".mod.dat";

                // Without a fresh temp sidecar, the existing slots are left unshifted.
                if (!File.Exists(tmp)) return; // 没刚写过，就没什么可轮转

                // Slots shift from oldest to newest so each File.Move destination is already free,
                // since File.Move throws when the destination exists. For example, with only tmp
                // and f0 present, f0 moves to f1 and tmp becomes f0.
                if (File.Exists(f3)) File.Delete(f3);
                if (File.Exists(f2)) File.Move(f2, f3);
                if (File.Exists(f1)) File.Move(f1, f2);
                if (File.Exists(f0)) File.Move(f0, f1);
                File.Move(tmp, f0);
            }
        }

        // ---- 存档删除 ----

        private static readonly AccessTools.FieldRef<UIGameSaveEntry, FileInfo> FileInfoRef =
            AccessTools.FieldRefAccess<UIGameSaveEntry, FileInfo>("fileInfo");

        [HarmonyPatch(typeof(UIGameSaveEntry), "DeleteSaveFile")]
        private static class Patch_DeleteSidecar
        {
            private static void Postfix(UIGameSaveEntry __instance)
            {
                try
                {
                    FileInfo fi = FileInfoRef(__instance);
                    // Uses the deleted save's full path to find its sidecar, and skips an entry
                    // that has no file info.
                    if (fi != null) ModSave.DeleteSidecar(fi.FullName);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("删除存档旁车失败：" + e.Message);
                }
            }
        }
    }
}
