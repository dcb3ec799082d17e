// Small working replacement for LethalConfig, another mod's in-game settings menu: the menu keeps
// the items added to it, each with its config entry and options.
using System.Collections.Generic;
using BepInEx.Configuration;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;

namespace LethalConfig
{
    public static class LethalConfigManager
    {
        public static readonly List<BaseConfigItem> Items = new List<BaseConfigItem>();

        public static void AddConfigItem(BaseConfigItem item) => Items.Add(item);
    }
}

namespace LethalConfig.ConfigItems
{
    public abstract class BaseConfigItem { }

    public class FloatSliderConfigItem : BaseConfigItem
    {
        public ConfigEntry<float> Entry { get; }
        public FloatSliderOptions Options { get; }

        public FloatSliderConfigItem(ConfigEntry<float> entry, FloatSliderOptions options)
        {
            Entry = entry;
            Options = options;
        }
    }

    public class BoolCheckBoxConfigItem : BaseConfigItem
    {
        public ConfigEntry<bool> Entry { get; }
        public BoolCheckBoxOptions Options { get; }

        public BoolCheckBoxConfigItem(ConfigEntry<bool> entry, BoolCheckBoxOptions options)
        {
            Entry = entry;
            Options = options;
        }
    }
}

namespace LethalConfig.ConfigItems.Options
{
    public class FloatSliderOptions
    {
        public float Min { get; set; }
        public float Max { get; set; }
    }

    /// <summary>
    /// Empty in this stub, while LethalConfig's option classes also carry settings such as
    /// RequiresRestart.
    /// </summary>
    public class BoolCheckBoxOptions { }
}
