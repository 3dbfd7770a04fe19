// Stand-in for the host program's other services that the plug-ins call: translations, help
// topics, the plug-in's context, threads and colours.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Finkit.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>No translations are shipped: a phrase reads as its key.</summary>
    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }

    public static class WebTopics
    {
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string HelpAddOutlookTimeline = "help/add-outlook-timeline";
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    public class Translation
    {
        public static Translation Current { get; } = new();

        public string this[string key] => key;
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    public class PluginContext
    {
        public PluginContext(string spec, string contentDir)
        {
            Spec = spec;
            ContentDir = contentDir;
        }

        public string Spec { get; }

        /// <summary>The plug-in's own folder.</summary>
        public string ContentDir { get; }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => (red << 16) | (green << 8) | blue;

        /// <summary>"#rrggbb" as an RGB int.</summary>
        public static int ToRgb(this string color) => int.Parse(color.TrimStart('#'), NumberStyles.HexNumber) & 0xFFFFFF;

        /// <summary>"#rrggbb" as an opaque ARGB int.</summary>
        public static int ToArgb(this string color) => unchecked((int)0xFF000000) | color.ToRgb();
    }

    public static class EnumerableHelper
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class RandomColorGenerator
    {
        /// <summary>A colour picked from the key, the same one every time for the same key.</summary>
        public static int GetRandomColor(string key) =>
            new Random(key.Aggregate(17, (hash, c) => unchecked(hash * 31 + c))).Next(0x1000000);
    }
}
