/*
 * Holds settings read once when the class is first used. These are service addresses that
 * environment variables can override, fixed timing values for offline grace and payment polling,
 * and the session file name. The class also holds a colour palette with the mutable colour roles
 * drawn from it, and the feature keys that entitlement checks compare against.
 */
using System;
using System.Windows.Media;

namespace ZenraTix.Desktop
{
    internal static class Config
    {
        // Environment variables allow dynamic configuration without recompiling the .exe
        public static string GetEnvOrDefault(string name, string def)
        {
            // An empty or whitespace-only value counts as unset, so a blank variable still yields
            // the default.
            string val = Environment.GetEnvironmentVariable(name);
            if (!string.IsNullOrWhiteSpace(val)) return val;
            return def;
        }

        /// <summary>
        /// Static readonly fields are set once when the class is first used, so a variable changed
        /// after that has no effect until the program restarts.
        /// </summary>
        public static readonly string ApiBaseUrl = GetEnvOrDefault("WELREREN_API_URL", "https://backend-service.example");
        public static readonly string WebBaseUrl = GetEnvOrDefault("WELREREN_WEB_URL", "http://localhost:5173");
        /// <summary>
        /// Minutes after the last successful entitlement refresh during which cached features stay
        /// usable, even after the token has expired.
        /// </summary>
        public static readonly int OfflineGraceMinutes = 60;
        public static readonly int PaymentPollSeconds = 5;
        public static readonly string SessionFileName = "welreren_session.dat";

        /// <summary>
        /// Fixed palette given as RGB bytes; the role fields below take their values from it.
        /// </summary>
        public static readonly Color Ink950 = Color.FromRgb(0x15, 0x16, 0x13);
        public static readonly Color Ink900 = Color.FromRgb(0x19, 0x1A, 0x17);
        public static readonly Color Ink850 = Color.FromRgb(0x1E, 0x20, 0x1C);
        public static readonly Color Ink800 = Color.FromRgb(0x24, 0x26, 0x20);
        public static readonly Color Mineral700 = Color.FromRgb(0x34, 0x37, 0x30);
        public static readonly Color Mineral600 = Color.FromRgb(0x46, 0x49, 0x41);
        public static readonly Color Aluminum400 = Color.FromRgb(0xA8, 0xA9, 0x9F);
        public static readonly Color Aluminum300 = Color.FromRgb(0xC2, 0xC1, 0xB7);
        public static readonly Color Parchment100 = Color.FromRgb(0xEC, 0xE9, 0xDF);
        public static readonly Color Bone50 = Color.FromRgb(0xF7, 0xF4, 0xEA);
        public static readonly Color SignalRed = Color.FromRgb(0xE6, 0x4A, 0x32);
        public static readonly Color SignalRedHover = Color.FromRgb(0xF0, 0x57, 0x3D);
        public static readonly Color StatusLed = Color.FromRgb(0xC7, 0xD7, 0x5B);

        /// <summary>
        /// The role colours are plain mutable fields with no change notification. Assigning one
        /// affects only code that reads it afterwards.
        /// </summary>
        public static Color BackgroundColor = Ink950;
        public static Color SurfaceColor = Ink900;
        public static Color SurfaceAltColor = Ink850;
        public static Color BorderColor = Mineral700;
        public static Color TextColor = Parchment100;
        public static Color MutedColor = Aluminum400;
        public static Color AccentColor = SignalRed;
        public static Color BlueColor = Color.FromRgb(0x4A, 0x60, 0x7A);
        public static Color WarningColor = Color.FromRgb(0xEB, 0xAA, 0x4B);
        public static Color ErrorColor = SignalRed;

        /// <summary>
        /// EntitlementManager.CanUseFeature matches these keys exactly, with case sensitivity,
        /// against the session's feature list.
        /// </summary>
        public static class Features
        {
            public const string ObsPopup = "OBS_POPUP";
            public const string AllAspectRatios = "ALL_ASPECT_RATIOS";
            public const string StudioBackgrounds = "STUDIO_BACKGROUNDS";
            public const string SideMovement = "SIDE_MOVEMENT";
            public const string ScaleSlider = "SCALE_SLIDER";
            public const string WifiMode = "WIFI_MODE";
        }
    }
}
