// Stand-in for Jotunn.Extensions: BindConfig, Jotunn's way to bind a setting with ConfigurationManager
// attributes; "synced" settings are marked admin-only and so are taken from the server.
using System;
using BepInEx.Configuration;
using Jotunn.Configs;

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        public static ConfigEntry<T> BindConfig<T>(
            this ConfigFile config,
            string section,
            string key,
            T defaultValue,
            string description,
            bool synced = true,
            int? order = null,
            AcceptableValueBase acceptableValues = null,
            Action<ConfigEntryBase> customDrawer = null,
            ConfigurationManagerAttributes configAttributes = null)
        {
            configAttributes ??= new ConfigurationManagerAttributes();
            configAttributes.IsAdminOnly = synced;
            if (order.HasValue) configAttributes.Order = order;
            if (customDrawer != null) configAttributes.CustomDrawer = customDrawer;
            return config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues, configAttributes));
        }
    }
}
