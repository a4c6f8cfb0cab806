// Stand-in for the maker's CORE server connection: each resource is a JSON array file in a folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CORE.Repositories;
using CORE.RequestAndResponses;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CORE
{
    public class CoreConnectionV8
    {
        private readonly string _folder;

        public CoreConnectionV8(string folder)
        {
            _folder = folder;
            Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// Returns page PageNumber (1-based) of the records of ResourceName that match every filter.
        /// </summary>
        public QueryResponse Query(QueryFilterInfo query)
        {
            var matches = Query(query.ResourceName, query.Filters).Data;
            return new QueryResponse { Data = matches.Skip((query.PageNumber - 1) * query.NumberPerPage).Take(query.NumberPerPage).ToList() };
        }

        public QueryResponse Query(string resourceName, List<QueryFieldFilterInfo> filters)
        {
            return new QueryResponse { Data = Load(resourceName).Where(r => filters.All(f => f.Matches(r))).ToList() };
        }

        public T Get<T>(string resourceName, string key)
        {
            var record = Load(resourceName).FirstOrDefault(r => (string)r["Key"] == key);
            return record == null ? default(T) : record.ToObject<T>();
        }

        /// <summary>
        /// Inserts the entity, or replaces the record with its Key; an entity without Key gets a new one.
        /// </summary>
        /// <param name="force">not used by this stand-in</param>
        public T Upsert<T>(string resourceName, T entity, bool force)
        {
            var record = JObject.FromObject(entity);
            if (string.IsNullOrEmpty((string)record["Key"])) record["Key"] = Guid.NewGuid().ToString();
            var records = Load(resourceName);
            records.RemoveAll(r => (string)r["Key"] == (string)record["Key"]);
            records.Add(record);
            File.WriteAllText(FileOf(resourceName), new JArray(records).ToString());
            return record.ToObject<T>();
        }

        public void EntityUpdate<T>(string resourceName, T entity)
        {
            Upsert(resourceName, entity, false);
        }

        public void Delete(string resourceName, string key)
        {
            var records = Load(resourceName);
            records.RemoveAll(r => (string)r["Key"] == key);
            File.WriteAllText(FileOf(resourceName), new JArray(records).ToString());
        }

        private string FileOf(string resourceName)
        {
            return Path.Combine(_folder, resourceName + ".json");
        }

        private List<JObject> Load(string resourceName)
        {
            var file = FileOf(resourceName);
            if (!File.Exists(file)) return new List<JObject>();
            return JArray.Parse(File.ReadAllText(file)).Cast<JObject>().ToList();
        }
    }

    /// <summary>
    /// Stand-in for CORE's JSON file helpers.
    /// </summary>
    public static class FileStorage
    {
        public static CultureInfo Culture { get; } = CultureInfo.InvariantCulture;

        /// <summary>
        /// Reads a JSON file; a missing file gives a new, empty T.
        /// </summary>
        public static T LoadFromFile<T>(string path) where T : new()
        {
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : new T();
        }

        public static void DumpToFile(string path, object obj)
        {
            File.WriteAllText(path, Serialize(obj));
        }

        public static string Serialize(object obj)
        {
            return JsonConvert.SerializeObject(obj, Formatting.Indented);
        }
    }
}
