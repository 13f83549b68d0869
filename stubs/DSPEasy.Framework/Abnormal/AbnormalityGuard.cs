// Stand-in for the DSPEasy.Framework assembly (abnormality guard), which cannot be had here: a
// small working replacement written from its callers.
using System;

namespace DSPEasy.Framework.Abnormal
{
    /// <summary>Keeps the log targets the plug-in hands over.</summary>
    public static class AbnormalityGuard
    {
        public static Action<string> LogInfo { get; private set; }
        public static Action<string> LogWarn { get; private set; }

        public static void Bind(Action<string> info, Action<string> warn)
        {
            LogInfo = info;
            LogWarn = warn;
        }
    }
}
