using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Web;
using System.Windows.Threading;
using Newtonsoft.Json;

namespace Flashback.Common
{
    public static class CommonExtensions
    {
        /// <summary>
        /// The dispatcher of the UI thread, set by the program's start. Without one (no UI),
        /// notifications stay on the thread that produced them.
        /// </summary>
        public static Dispatcher UiThreadDispatcher { get; set; }

        /// <summary>Subscribes and logs what the handler throws and what the source fails with, instead of ending the program.</summary>
        public static IDisposable SubscribeWithExceptionLog<T>(this IObservable<T> source, NLog.Logger log, Action<T> onNext)
        {
            return source.Subscribe(
                value =>
                    {
                        try
                        {
                            onNext(value);
                        }
                        catch (Exception ex)
                        {
                            log.Error(ex, "Exception in subscriber of {0}", typeof(T).Name);
                        }
                    },
                ex => log.Error(ex, "Observable of {0} failed", typeof(T).Name));
        }

        public static IObservable<T> ObserveOnUiThreadDispatcher<T>(this IObservable<T> source)
        {
            var dispatcher = UiThreadDispatcher;
            return dispatcher == null ? source : source.ObserveOn(new DispatcherScheduler(dispatcher));
        }

        public static T DisposeWith<T>(this T disposable, CompositeDisposable disposables) where T : IDisposable
        {
            disposables.Add(disposable);
            return disposable;
        }

        public static void RaiseEvent(this object sender, EventHandler handler)
        {
            handler?.Invoke(sender, EventArgs.Empty);
        }

        public static void RaiseEvent<TArgs>(this object sender, EventHandler<TArgs> handler, TArgs args)
        {
            handler?.Invoke(sender, args);
        }

        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.TryGetValue(key, out var value) ? value : default(TValue);
        }

        /// <summary>Returns the value of the key, adding a new one first when there is none.</summary>
        public static TValue GetOrCreate<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) where TValue : new()
        {
            if (!dictionary.TryGetValue(key, out var value))
            {
                dictionary[key] = value = new TValue();
            }

            return value;
        }

        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }

        /// <summary>Keeps the first item of each key, in order.</summary>
        public static IEnumerable<T> Distinct<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            var seen = new HashSet<TKey>();
            foreach (var item in source)
            {
                if (seen.Add(keySelector(item)))
                {
                    yield return item;
                }
            }
        }

        public static bool IsNullOrEmpty(this IEnumerable source)
        {
            return source == null || !source.GetEnumerator().MoveNext();
        }

        public static string TruncateWithEllipsis(this string text, int maxLength)
        {
            return text == null || text.Length <= maxLength ? text : text.Substring(0, Math.Max(0, maxLength - 3)) + "...";
        }

        /// <summary>The decoded value of a query parameter, or null.</summary>
        public static string GetQueryStringParameter(this Uri uri, string name)
        {
            return uri.IsAbsoluteUri ? HttpUtility.ParseQueryString(uri.Query)[name] : null;
        }

        public static string GetLocalPathWithEnvironmentVariablesExpanded(this Uri uri)
        {
            return Environment.ExpandEnvironmentVariables(uri.LocalPath);
        }

        public static void SerializeToFile(this JsonSerializer serializer, string filePath, object value)
        {
            using (var writer = File.CreateText(filePath))
            {
                serializer.Serialize(writer, value);
            }
        }

        public static T DeserializeFromFile<T>(this JsonSerializer serializer, string filePath)
        {
            using (var reader = File.OpenText(filePath))
            {
                return (T)serializer.Deserialize(reader, typeof(T));
            }
        }

        public static string SerializeToString(this JsonSerializer serializer, object value)
        {
            using (var writer = new StringWriter())
            {
                serializer.Serialize(writer, value);
                return writer.ToString();
            }
        }

        /// <summary>Adds the items whose key is neither stored nor already added.</summary>
        public static void AddIfNotExist<T, TKey>(this DbSet<T> set, IEnumerable<T> items, Expression<Func<T, TKey>> key) where T : class
        {
            var keyOf = key.Compile();
            var present = new HashSet<TKey>(set.GetFromDb(items, key).AsEnumerable().Concat(set.Local).Select(keyOf));
            set.AddRange(items.Where(item => present.Add(keyOf(item))).ToArray());
        }

        /// <summary>Removes the stored rows with the keys of the items; items already gone are ignored.</summary>
        public static void RemoveExisting<T, TKey>(this DbSet<T> set, IEnumerable<T> items, Expression<Func<T, TKey>> key) where T : class
        {
            set.RemoveRange(set.GetFromDb(items, key).ToArray());
        }

        /// <summary>The stored rows whose key is the key of one of the items.</summary>
        public static IQueryable<T> GetFromDb<T, TKey>(this DbSet<T> set, IEnumerable<T> items, Expression<Func<T, TKey>> key) where T : class
        {
            var keyOf = key.Compile();
            var keys = items.Select(keyOf).Distinct().ToList();
            var contains = Expression.Call(typeof(Enumerable), nameof(Enumerable.Contains), new[] { typeof(TKey) }, Expression.Constant(keys), key.Body);
            return set.Where(Expression.Lambda<Func<T, bool>>(contains, key.Parameters));
        }
    }
}
