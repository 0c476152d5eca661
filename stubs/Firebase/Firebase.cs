// Stand-in for FirebaseDatabase.net and FirebaseStorage.net, which no registry here serves and whose
// servers cannot be reached: each database is one JSON file named after its address's host, each
// storage bucket one folder, under $FIREBASE_DATA (else ./firebase-data). Work is done before the
// returned Task ends.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Firebase
{
    static class LocalData
    {
        public static string PathOf(string name)
        {
            var path = Path.Combine(Path.GetFullPath(Environment.GetEnvironmentVariable("FIREBASE_DATA") ?? "firebase-data"), name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return path;
        }
    }
}

namespace Firebase.Database
{
    public class FirebaseClient
    {
        readonly string file;

        public FirebaseClient(string baseUrl)
        {
            file = Firebase.LocalData.PathOf(new Uri(baseUrl).Host + ".json");
        }

        public Query.ChildQuery Child(string resourceName) => new Query.ChildQuery(this, resourceName);

        internal JObject Load() => File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();

        internal void Save(JObject root) => File.WriteAllText(file, root.ToString());
    }

    public class FirebaseObject<T>
    {
        internal FirebaseObject(string key, T obj)
        {
            Key = key;
            Object = obj;
        }

        public string Key { get; }

        public T Object { get; }
    }
}

namespace Firebase.Database.Query
{
    public class ChildQuery
    {
        readonly FirebaseClient client;
        readonly string[] path;

        internal ChildQuery(FirebaseClient client, params string[] path)
        {
            this.client = client;
            this.path = path;
        }

        public ChildQuery Child(string resourceName) => new ChildQuery(client, path.Concat(new[] { resourceName }).ToArray());

        JObject Node(JObject root, bool create)
        {
            var node = root;
            foreach (var name in path)
            {
                if (!(node[name] is JObject child))
                {
                    if (!create) return new JObject();
                    node[name] = child = new JObject();
                }
                node = child;
            }
            return node;
        }

        public Task<IReadOnlyCollection<FirebaseObject<T>>> OnceAsync<T>()
        {
            // If the database file is not valid JSON, Load throws here, during the call, whereas
            // the library's async calls fault the returned Task instead.
            var children = Node(client.Load(), false).Properties()
                .Select(p => new FirebaseObject<T>(p.Name, p.Value.ToObject<T>())).ToList();
            return Task.FromResult<IReadOnlyCollection<FirebaseObject<T>>>(children);
        }

        /// <summary>
        /// generateKeyOffline is ignored here: keys are a dash and sixteen hex digits of UTC ticks,
        /// not the library's twenty-character push IDs.
        /// </summary>
        public Task<FirebaseObject<string>> PostAsync(string data, bool generateKeyOffline = true)
        {
            var root = client.Load();
            var node = Node(root, true);
            // A new key is the time in ticks, kept after the last key so that keys sort in the order of posting.
            var last = node.Properties().LastOrDefault();
            var ticks = Math.Max(DateTime.UtcNow.Ticks, last == null ? 0 : long.Parse(last.Name.Substring(1), NumberStyles.HexNumber) + 1);
            var key = "-" + ticks.ToString("x16");
            node[key] = JToken.Parse(data);
            client.Save(root);
            return Task.FromResult(new FirebaseObject<string>(key, data));
        }

        public Task DeleteAsync()
        {
            var root = client.Load();
            Node(root, false).Parent?.Remove();
            client.Save(root);
            return Task.CompletedTask;
        }
    }
}

namespace Firebase.Storage
{
    public class FirebaseStorage
    {
        readonly string bucket;

        public FirebaseStorage(string storageBucket)
        {
            bucket = storageBucket;
        }

        public FirebaseStorageReference Child(string childRoot) => new FirebaseStorageReference(Path.Combine(Firebase.LocalData.PathOf(bucket), childRoot));
    }

    public class FirebaseStorageReference
    {
        readonly string file;

        internal FirebaseStorageReference(string file)
        {
            this.file = file;
        }

        public Task PutAsync(Stream stream)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (var target = File.Create(file))
            {
                stream.CopyTo(target);
            }
            return Task.CompletedTask;
        }

        public Task<string> GetDownloadUrlAsync()
        {
            if (!File.Exists(file))
            {
                return Task.FromException<string>(new FileNotFoundException("404: no object is stored under this name", file));
            }
            // Gives the stored file's file: URI, where the library gives an https download link.
            return Task.FromResult(new Uri(file).AbsoluteUri);
        }
    }
}
