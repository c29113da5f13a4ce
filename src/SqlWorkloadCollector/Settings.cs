/*
 * Holds two advanced options with their defaults, shared through the static Default instance.
 */
namespace SqlWorkloadCollector
{
    // Advanced settings of the collector.
    internal class Settings
    {
        public static Settings Default { get; } = new Settings();

        public bool Adv_IgnoreQueryIdAlreadyInDictionary { get; set; } = true;

        public int Adv_CollectorInternalHistoryLength { get; set; } = 10;
    }
}
