/*
 * Keeps the interface language as static state shared by the whole process and returns Arabic or
 * English text for lookup keys. Arabic is the starting language. SetLanguage switches between the
 * two languages and raises LanguageChanged. After that, T and GetFlowDirection return values for
 * the new language.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace DraroDor.Services
{
    public static class LocalizationService
    {
        /// <summary>
        /// Raised only when the language actually changes, with a null sender and empty event args.
        /// </summary>
        public static event EventHandler? LanguageChanged;

        /// <summary>
        /// Only SetLanguage writes this field, and it stores only "ar" or "en".
        /// </summary>
        private static string _currentLanguage = "ar";
        public static string CurrentLanguage => _currentLanguage;

        public static bool IsEnglish => string.Equals(_currentLanguage, "en", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Each key maps to an (Arabic, English) pair, and keys compare case-insensitively. Some
        /// values hold {0} or {1} placeholders that T fills from its arguments.
        /// </summary>
        private static readonly Dictionary<string, (string Arabic, string English)> Texts = new(StringComparer.OrdinalIgnoreCase)
        {
            // Navigation Tabs
            { "Home", ("الرئيسية", "Home") },
            { "Movies", ("الأفلام", "Movies") },
            { "Series", ("المسلسلات", "Series") },
            { "Anime", ("الأنمي", "Anime") },
            { "Live", ("البث المباشر", "Live TV") },
            { "Favorites", ("قائمتي", "My List") },
            { "Settings", ("الإعدادات", "Settings") },

            // Home View
            { "RecentMovies", ("الأفلام المضافة مؤخراً", "Recently Added Movies") },
            { "FavoritesTitle", ("قائمتي (المفضلة)", "My List (Favorites)") },
            { "SearchPlaceholder", ("ابحث عن فيلم، مسلسل، أو أنمي...", "Search for a movie, series, or anime...") },
            { "Play", ("▶ تشغيل", "▶ Play") },
            { "Loading", ("جاري التحميل...", "Loading...") },
            { "LoadingMore", ("انزل للأسفل لتحميل المزيد...", "Scroll down to load more...") },
            { "AllLoaded", ("تم عرض جميع النتائج المتاحة.", "All available results loaded.") },
            { "EmptyList", ("قائمتك فارغة حالياً.", "Your list is currently empty.") },
            { "PageOf", ("صفحة {0} من {1}", "Page {0} of {1}") },
            { "ItemsCount", ("{0} عنصر", "{0} items") },

            // Settings View
            { "SettingsTitle", ("الإعدادات", "Settings") },
            { "LanguageSection", ("اللغة / Language", "Language / اللغة") },
            { "Arabic", ("العربية", "Arabic") },
            { "English", ("English", "English") },
            { "SubscriptionSection", ("معلومات الاشتراك", "Subscription Details") },
            { "EmailLabel", ("البريد الإلكتروني", "Email") },
            { "PasswordLabel", ("كلمة المرور", "Password") },
            { "Show", ("إظهار", "Show") },
            { "Hide", ("إخفاء", "Hide") },
            { "StartDateLabel", ("تاريخ بداية الاشتراك", "Subscription Start Date") },
            { "EndDateLabel", ("تاريخ انتهاء الاشتراك", "Subscription End Date") },
            { "StatusActive", ("نشط", "Active") },
            { "StatusExpired", ("منتهي / غير نشط", "Expired / Inactive") },
            { "DevicesSection", ("الأجهزة المتصلة", "Connected Devices") },
            { "ConnectedDevicesCount", ("عدد الأجهزة المتصلة بالحساب: {0}", "Connected devices on account: {0}") },
            { "UpdatesSection", ("التحديثات", "Updates") },
            { "CurrentVersionLabel", ("الإصدار الحالي: {0}", "Current Version: {0}") },
            { "CheckForUpdates", ("العثور على تحديثات", "Check for Updates") },
            { "DownloadUpdate", ("تحميل التحديث", "Download Update") },
            { "DownloadingUpdate", ("جاري تحميل التحديث... {0}%", "Downloading update... {0}%") },
            { "NoUpdatesAvailable", ("أنت تستخدم أحدث إصدار.", "You are using the latest version.") },
            { "UpdateAvailable", ("يتوفر تحديث جديد بالإصدار {0}", "New update available: v{0}") },
            { "UpdateCheckFailed", ("تعذر التحقق من التحديثات.", "Failed to check for updates.") },
            { "UpdateDownloadedReady", ("تم تحميل التحديث بنجاح. سيتم فتح ملف التثبيت الآن.", "Update downloaded. Launching installer now.") },
            { "UpdateDownloadFailed", ("فشل تحميل التحديث: {0}", "Update download failed: {0}") },
        };

        public static string T(string key, params object[] args)
        {
            // An unknown key becomes its own result, so T("Foo") returns "Foo" in either language.
            string format = Texts.TryGetValue(key, out var value)
                ? (IsEnglish ? value.English : value.Arabic)
                : key;

            // With no arguments the text is returned as is, so placeholders such as {0} stay
            // literal.
            if (args.Length == 0)
                return format;

            // T("PageOf", 2, 5) gives "Page 2 of 5" in English. Fewer arguments than placeholders
            // make string.Format throw.
            return string.Format(format, args);
        }

        public static void SetLanguage(string langCode)
        {
            // Anything other than "en" in any case, including null or "fr", becomes Arabic.
            string normalized = string.Equals(langCode, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "ar";
            // Setting the current language again does nothing and raises no event.
            if (string.Equals(_currentLanguage, normalized, StringComparison.OrdinalIgnoreCase))
                return;

            _currentLanguage = normalized;
            LanguageChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Arabic gives right-to-left layout and English left-to-right.
        /// </summary>
        public static FlowDirection GetFlowDirection() => IsEnglish ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
    }
}
