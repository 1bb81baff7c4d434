/*
 * Binds three settings in the General section and removes keys that are in the config file but not
 * bound, then writes the file once. SaveOnConfigSet is switched off during setup so that each Bind
 * does not write the file; the explicit Save after the orphan cleanup writes it once, and then
 * automatic saving is turned back on.
 */
using BepInEx.Configuration;
using HarmonyLib;

namespace SayoNui
{
    internal class SayoNuiConfig
    {
        public readonly ConfigEntry<bool> modEnabled;
        public readonly ConfigEntry<string> mode;
        public readonly ConfigEntry<bool> debug;

        public SayoNuiConfig(ConfigFile cfg)
        {
            // オーファンキーの除去中の保存を抑止
            cfg.SaveOnConfigSet = false;

            modEnabled = cfg.Bind("General", "ModEnabled", true,
                "Modのオン・オフを切り替えます\n" +
                "trueで有効、falseで無効にできます\n" +
                "Enable or disable the mod\ntrue to enable, false to disable");

            // FileLoader.Load accepts only "Sayo", "SayoEx" and "Yona"; any other value makes it
            // throw.
            mode = cfg.Bind("General", "Mode", "Sayo",
                "ビンボンの見た目・声を切り替えます\n" +
                "「Sayo」、「SayoEx」、「Yona」から選んでください\n" +
                "「SayoEx」はexVOICEを読み込むモードです(詳細はmodページをお読みください)\n" +
                "Switching appearance and voice of Bing Bong\n" +
                "You can select \"Sayo\", \"SayoEx\", or \"Yona\"\n" +
                "\"SayoEx\" is a mode that loads exVOICE (please read the mod page for details)");

            // When on, Patch_Ask ignores the shared random number and plays the voices in order.
            debug = cfg.Bind("General", "Debug", false,
                "使用非推奨\nデバッグモードを有効にします\ntrueで有効、falseで無効にできます\n" +
                "Use not recommended\nEnable debug mode\ntrue to enable, false to disable");

            // 旧バージョンで生成された Orphaned（使われなくなったキー）を削除
            ClearOrphanedEntries(cfg);

            cfg.Save();

            // オーファンキーの除去中の保存を抑止（解除）
            cfg.SaveOnConfigSet = true;
        }

        /// <summary>
        /// Reflection を用いて BepInEx.ConfigFile の OrphanedEntries をクリア
        /// </summary>
        private static void ClearOrphanedEntries(ConfigFile cfg)
        {
            // OrphanedEntries holds keys read from the file that no Bind claimed; clearing it
            // before Save drops them from the written file.
            var prop = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");
            var dict = (System.Collections.Generic.Dictionary<ConfigDefinition, string>)prop.GetValue(cfg);
            dict.Clear();
        }

    }

}
