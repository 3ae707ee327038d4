using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// Module switches of the running program, read once at start (Reload) from the module
    /// settings. OutPOSt Lite has no optional modules, so there every module stays off.
    /// </summary>
    public static class ModuleRuntime
    {
        private static ModuleSettings _current;
        private static readonly object Gate = new object();

        public static ModuleSettings Current
        {
            get
            {
                lock (Gate)
                {
                    if (_current == null) _current = Read();
                    return _current;
                }
            }
        }

        public static bool IsEnabled(string key)
        {
            return Current.IsEnabled(key);
        }

        public static void Reload()
        {
            var fresh = Read();
            lock (Gate) _current = fresh;
        }

        private static ModuleSettings Read()
        {
            return LiteEdition.Enabled ? new ModuleSettings() : new ModuleSettingsService().Load();
        }
    }
}
