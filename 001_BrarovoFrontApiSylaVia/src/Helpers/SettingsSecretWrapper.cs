/*
 * Exposes the PIN from application settings and falls back to the built-in default when the
 * setting has no usable value.
 */
using Brarovo.Front.Api.SylaVia.Properties;

namespace Brarovo.Front.Api.SylaVia.Helpers
{
    public static class SettingsSecretWrapper
    {
        internal const string DefaultPin = "1111";

        public static string Pin => WithDefault(Settings.Default.pin_code, DefaultPin);
        // Вспомогательный метод
        private static string WithDefault(string value, string defaultValue)
        {
            // Null, empty and whitespace-only values all count as missing.
            if (string.IsNullOrWhiteSpace(value))
                return defaultValue;

            return value;
        }
    }
}
