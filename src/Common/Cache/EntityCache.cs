using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Common.Cache
{
    /// <summary>
    /// Entities keyed by id, kept in a JSON file beside the plug-in's DLL and read back at start.
    /// TryGetById hands back the stored instance itself, so a change to it is seen by the next
    /// reader; the file is written on AddOrUpdate and Delete.
    /// </summary>
    public class EntityCache<T>
    {
        private readonly object _sync = new object();
        private readonly string _path;
        private readonly Dictionary<Guid, T> _entities;

        public EntityCache(string fileName)
        {
            _path = Path.Combine(Path.GetDirectoryName(typeof(EntityCache<T>).Assembly.Location), fileName);
            _entities = File.Exists(_path)
                ? JsonConvert.DeserializeObject<Dictionary<Guid, T>>(File.ReadAllText(_path)) ?? new Dictionary<Guid, T>()
                : new Dictionary<Guid, T>();
        }

        public IReadOnlyList<Guid> Keys
        {
            get
            {
                lock (_sync)
                {
                    return _entities.Keys.ToList();
                }
            }
        }

        public bool Contains(Guid id)
        {
            lock (_sync)
            {
                return _entities.ContainsKey(id);
            }
        }

        public bool TryGetById(Guid id, out T entity)
        {
            lock (_sync)
            {
                return _entities.TryGetValue(id, out entity);
            }
        }

        public void AddOrUpdate(Guid id, T entity)
        {
            lock (_sync)
            {
                _entities[id] = entity;
                Save();
            }
        }

        public void Delete(Guid id)
        {
            lock (_sync)
            {
                if (_entities.Remove(id))
                {
                    Save();
                }
            }
        }

        private void Save()
        {
            File.WriteAllText(_path, JsonConvert.SerializeObject(_entities, Formatting.Indented));
        }
    }
}
