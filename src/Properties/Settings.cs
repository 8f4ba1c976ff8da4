using System.Configuration;

namespace PririRel.Properties
{
    /// <summary>The user's settings, saved per user.</summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string UserTheme
        {
            get => (string)this[nameof(UserTheme)];
            set => this[nameof(UserTheme)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string StoreRoot
        {
            get => (string)this[nameof(StoreRoot)];
            set => this[nameof(StoreRoot)] = value;
        }
    }
}
