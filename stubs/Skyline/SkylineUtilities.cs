// Stand-in for the Skyline utilities that the file fetcher uses.
using System;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.SkylineUtilities
{
    public static class SkylineEnvironmentConstants
    {
        /// <summary>
        /// Environment variable naming the group of services that an instance belongs to.
        /// </summary>
        public const string ServiceGroupName = "SKYLINE_SERVICE_GROUP";

        /// <summary>
        /// Environment variable naming the folder of the services' configuration files.
        /// </summary>
        public const string ConfigurationFolder = "SKYLINE_CONFIGURATION_FOLDER";
    }

    public interface IHasKey
    {
        string Key { get; }
    }

    public interface IRefCountedDisposable<T>
    {
        T Item { get; }
        void Release();
    }

    /// <summary>
    /// One shared item a key, counted: whoever asks for a key while it is held gets the same item,
    /// and the last release removes and disposes it.
    /// </summary>
    public static class DictionaryOfRefCountedDisposableItems<T> where T : class, IDisposable, IHasKey
    {
        private static readonly Dictionary<string, RefCounted> Items = new Dictionary<string, RefCounted>();

        /// <summary>
        /// Gets the item held for the key, or creates and holds one. The flag is part of the
        /// framework's signature; the callers here pass false, and the stand-in does not read it.
        /// </summary>
        public static IRefCountedDisposable<T> GetOrCreateItem(string key, bool flag, Func<T> create)
        {
            lock (Items)
            {
                if (!Items.TryGetValue(key, out var item))
                {
                    item = new RefCounted(create());
                    Items.Add(key, item);
                }
                item.Count++;
                return item;
            }
        }

        private class RefCounted : IRefCountedDisposable<T>
        {
            public RefCounted(T item)
            {
                Item = item;
            }

            public T Item { get; }
            public int Count { get; set; }

            public void Release()
            {
                lock (Items)
                {
                    if (--Count > 0)
                    {
                        return;
                    }
                    Items.Remove(Item.Key);
                }
                Item.Dispose();
            }
        }
    }
}
