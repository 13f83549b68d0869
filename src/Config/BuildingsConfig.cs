/*
 * Reads one tech ID and eleven item IDs from a BepInEx config file, writing the defaults to disk
 * on first run, and passes the values to ProtoInjector.ApplyConfiguredIds. Any failure in that
 * block stores a message in Error and logs it instead of applying the IDs.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using DSPEasyBuildings.Protos;

namespace DSPEasyBuildings.Config
{
    /// <summary>统一的「科技 ID 和 11 个物品 ID」配置，放在 `BepInEx/config`。
    /// cfg 不存在时生成默认值；读取失败时把问题记进日志和 `Error`，不注入原型。</summary>
    internal static class BuildingsConfig
    {
        public const string FileName = "DSPEasy.Buildings.cfg";
        private const string SectionTech = "科技";
        private const string SectionItem = "物品";

        /// <summary>
        /// Stays null unless Load catches an exception, in which case it holds the path and the
        /// exception message.
        /// </summary>
        internal static string Error { get; private set; }

        internal static void Load(BepInEx.Logging.ManualLogSource log)
        {
            var path = Path.Combine(Paths.ConfigPath, FileName);
            // Checked before ConfigFile opens the path, so it records whether the file existed
            // beforehand; it decides the later Save call and the first-run note in the log.
            var first = !File.Exists(path);
            try
            {
                var cfg = new ConfigFile(path, saveOnInit: false);
                var tech = cfg.Bind(SectionTech, "ID", 1999,
                    "「改版建筑」科技的 ID，必须 1000-1999；>=2000 会被原版归到升级页科技，"
                    + "不会出现在主科技树。和别的模组撞号时改这里，重启游戏生效。");
                // The order of these eleven bindings is the order of the array given to
                // ApplyConfiguredIds; only the first entry's description is built by ItemDesc.
                var ids = new[]
                {
                    cfg.Bind(SectionItem, "超级采矿机", 11500, ItemDesc("超级采矿机",
                        "改 ID 后旧存档里已建好的本模组建筑会变成 Unknown Item，请先定好再开档。")),
                    cfg.Bind(SectionItem, "超级制造机", 11501,     "超级制造机"),
                    cfg.Bind(SectionItem, "远程充电桩", 11502,     "远程充电桩"),
                    cfg.Bind(SectionItem, "超级发电机", 11503,     "超级发电机"),
                    cfg.Bind(SectionItem, "超级炮台", 11504,       "超级炮台"),
                    cfg.Bind(SectionItem, "超级传送带", 11505,     "超级传送带"),
                    cfg.Bind(SectionItem, "超级分拣器", 11506,     "超级分拣器"),
                    cfg.Bind(SectionItem, "超级研究站", 11507,     "超级研究站"),
                    cfg.Bind(SectionItem, "超级黑箱超市", 11508,   "超级黑箱超市"),
                    cfg.Bind(SectionItem, "超级电磁-火箭发射器", 11509, "超级电磁-火箭发射器"),
                    cfg.Bind(SectionItem, "太空超级防卫站", 11510, "太空超级防卫站"),
                };
                var effective = new int[ids.Length];
                // With all defaults this yields 11500 through 11510 in order, logged below as
                // "11500/11501/…/11510".
                for (var i = 0; i < ids.Length; i++) effective[i] = ids[i].Value;
                ProtoInjector.ApplyConfiguredIds(effective, tech.Value);
                // The file is saved only on first run; an existing file is not rewritten here.
                if (first) cfg.Save();
                log.LogInfo($"[EasyBuildings] 配置文件：{path}" + (first ? "（首次运行，已生成默认值）" : ""));
                log.LogInfo($"[EasyBuildings] 生效 ID：科技={tech.Value}；物品={string.Join("/", effective)}");
            }
            catch (System.Exception ex)
            {
                // Any exception in the try block lands here, whether it comes from opening,
                // binding or applying.
                Error = $"读取 {path} 失败：{ex.Message}";
                log.LogError($"[EasyBuildings] {Error}；已放弃原型注入，避免悄悄改用默认 ID。");
                log.LogError(ex);
            }
        }

        /// <summary>
        /// Builds the longer item description with the 1-11999 range note, then appends the extra
        /// text.
        /// </summary>
        private static string ItemDesc(string name, string extra)
            => $"「{name}」的物品 ID（1-11999），"
               + $"不能与原版或其它模组重复，重启游戏生效。{extra}";
    }
}
