/*
 * Stand-in for the CMS (its packages are not served here): dynamic data stores kept in memory.
 * Each store keeps a JSON copy of every saved object under its identity, so callers always get
 * fresh copies back, as from a database.
 */
using System.Text.Json;

namespace EPiServer.Data
{
    public sealed record Identity(Guid ExternalId)
    {
        public static Identity NewIdentity(Guid id) => new(id);

        public static Identity NewIdentity() => new(Guid.NewGuid());
    }
}

namespace EPiServer.Data.Dynamic
{
    public sealed class DynamicDataStore
    {
        private readonly List<(Identity Id, string Json)> _rows = [];

        public Identity Save(object value) => Save(value, Identity.NewIdentity());

        public Identity Save(object value, Identity id)
        {
            var json = JsonSerializer.Serialize(value, value.GetType());
            lock (_rows)
            {
                var index = _rows.FindIndex(row => row.Id == id);
                if (index < 0)
                {
                    _rows.Add((id, json));
                }
                else
                {
                    _rows[index] = (id, json);
                }
            }

            return id;
        }

        public T? Load<T>(Identity id)
        {
            lock (_rows)
            {
                var index = _rows.FindIndex(row => row.Id == id);
                return index < 0 ? default : JsonSerializer.Deserialize<T>(_rows[index].Json);
            }
        }

        public IEnumerable<T> LoadAll<T>()
        {
            lock (_rows)
            {
                return _rows.Select(row => JsonSerializer.Deserialize<T>(row.Json)!).ToList();
            }
        }
    }

    public class DynamicDataStoreFactory
    {
        private readonly Dictionary<string, DynamicDataStore> _stores = new(StringComparer.Ordinal);

        public static DynamicDataStoreFactory Instance { get; set; } = new();

        public DynamicDataStore? GetStore(string storeName)
        {
            lock (_stores)
            {
                return _stores.GetValueOrDefault(storeName);
            }
        }

        /// <summary>
        /// The type argument is ignored, where the CMS builds the store's definition from it.
        /// </summary>
        public DynamicDataStore CreateStore(string storeName, Type type)
        {
            lock (_stores)
            {
                if (!_stores.TryGetValue(storeName, out var store))
                {
                    _stores[storeName] = store = new DynamicDataStore();
                }

                return store;
            }
        }

        /// <summary>A store that does not exist counts as deleted.</summary>
        public void DeleteStore(string storeName, bool throwOnError)
        {
            // throwOnError is never read, so a missing store never throws, where in the CMS true
            // makes it throw.
            lock (_stores)
            {
                _stores.Remove(storeName);
            }
        }
    }
}
