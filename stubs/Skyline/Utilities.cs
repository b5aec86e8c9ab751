// Stand-in for the platform SDK's utilities: encryption, wildcard match, MongoDB helpers, policies,
// the user services (a plain sign-in stand-in) and the web server's link generator.
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.MessageObjects;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.SkylineUtilities
{
    /// <summary>AES with a random IV in front of the cipher text, as base64.</summary>
    public static class CryptoUtilities
    {
        private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("service host stand-in key"));

        public static string EncryptString(string plainText)
        {
            using var aes = Aes.Create();
            aes.Key = Key;
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
            return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
        }

        public static string DecryptString(string cipherText)
        {
            var bytes = Convert.FromBase64String(cipherText);
            using var aes = Aes.Create();
            aes.Key = Key;
            return Encoding.UTF8.GetString(aes.DecryptCbc(bytes.AsSpan(16), bytes.AsSpan(0, 16)));
        }
    }

    public static class RegexUtility
    {
        /// <summary>'*' matches any run of characters; the whole path must match, ignoring case.</summary>
        public static bool IsWildcardQueryMatch(string query, string path)
        {
            var pattern = "^" + Regex.Escape(query).Replace("\\*", ".*") + "$";
            return Regex.IsMatch(path, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }

    /// <summary>Reads Mongo.Host, Mongo.Port, Mongo.User, Mongo.Password and Mongo.Database.</summary>
    public class MongoConnectionSettings
    {
        public MongoConnectionSettings(Dictionary<string, string> section, string defaultUser, string defaultPassword, string defaultDatabase, ITraceLogger traceLogger)
        {
            string Get(string key, string defaultValue) => section.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value) ? value : defaultValue;
            Database = Get("Mongo.Database", defaultDatabase);
            if (!int.TryParse(Get("Mongo.Port", "27017"), out var port))
            {
                traceLogger.Error("Mongo.Port is not a number.");
                return;
            }
            var user = Uri.EscapeDataString(Get("Mongo.User", defaultUser));
            var password = Uri.EscapeDataString(Get("Mongo.Password", defaultPassword));
            ConnectionString = $"mongodb://{user}:{password}@{Get("Mongo.Host", "localhost")}:{port}/{Database}";
        }

        public string ConnectionString { get; }
        public string Database { get; }
    }

    public static class MongoDatabaseExtensions
    {
        /// <summary>Reads at most one document, so a bad host or bad credentials throw here.</summary>
        public static void TestConnection(this IMongoDatabase database, string collectionName)
        {
            database.GetCollection<BsonDocument>(collectionName).Find(FilterDefinition<BsonDocument>.Empty).Limit(1).ToList();
        }
    }

    /// <summary>
    /// Stores a dictionary as a document whose field names are the keys with '%', '.' and '$'
    /// escaped, so that any key is a legal field name; the names are unescaped on read.
    /// </summary>
    public class KeyEncodingDictionarySerializer<TValue> : SerializerBase<Dictionary<string, TValue>>
    {
        public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, Dictionary<string, TValue> value)
        {
            if (value == null)
            {
                context.Writer.WriteNull();
                return;
            }
            context.Writer.WriteStartDocument();
            foreach (var pair in value)
            {
                context.Writer.WriteName(pair.Key.Replace("%", "%25").Replace(".", "%2E").Replace("$", "%24"));
                BsonSerializer.LookupSerializer<TValue>().Serialize(context, pair.Value);
            }
            context.Writer.WriteEndDocument();
        }

        public override Dictionary<string, TValue> Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
        {
            if (context.Reader.GetCurrentBsonType() == BsonType.Null)
            {
                context.Reader.ReadNull();
                return null;
            }
            var result = new Dictionary<string, TValue>();
            context.Reader.ReadStartDocument();
            while (context.Reader.ReadBsonType() != BsonType.EndOfDocument)
            {
                var key = Uri.UnescapeDataString(context.Reader.ReadName());
                result[key] = BsonSerializer.LookupSerializer<TValue>().Deserialize(context);
            }
            context.Reader.ReadEndDocument();
            return result;
        }
    }
}

namespace NationalInstruments.Skyline.SkylineUtilities.Auth
{
    public class AuthStatement
    {
        public AuthStatement(string[] actions, string[] resources, string workspace)
        {
            Actions = actions;
            Resources = resources;
            Workspace = workspace;
        }

        public string[] Actions { get; }
        public string[] Resources { get; }
        public string Workspace { get; }
    }

    public class AuthPolicy
    {
        public AuthPolicy(AuthStatement[] statements)
        {
            Statements = statements;
        }

        public AuthStatement[] Statements { get; }
    }

    /// <summary>A resource in a workspace; Global is in none.</summary>
    public class ResourceId
    {
        public static readonly ResourceId Global = new ResourceId(null, "*");

        public ResourceId(string workspace, string id)
        {
            Workspace = workspace;
            Id = id;
        }

        public string Workspace { get; }
        public string Id { get; }
    }

    public static class PolicyEvaluator
    {
        /// <summary>
        /// True when a statement names the action and the resource ('*' wildcards) and applies to
        /// the resource's workspace (a statement for '*' applies everywhere).
        /// </summary>
        public static bool IsAllowed(ResourceId resource, string action, IEnumerable<AuthPolicy> policies)
        {
            return (policies ?? Enumerable.Empty<AuthPolicy>()).SelectMany(x => x.Statements).Any(statement =>
                statement.Actions.Any(x => RegexUtility.IsWildcardQueryMatch(x, action))
                && statement.Resources.Any(x => RegexUtility.IsWildcardQueryMatch(x, resource.Id))
                && (statement.Workspace == "*" || statement.Workspace == resource.Workspace));
        }
    }

    public interface IUserServicesFacade
    {
        Workspace GetGlobalDefaultWorkspace(string apiKey);
        string GetSessionKey(string apiKey, AuthPolicy[] policies);
    }

    public class UserServicesFacadeFactory
    {
        public UserServicesFacadeFactory(ITraceLogger traceLogger)
        {
        }

        public IUserServicesFacade Create() => new UserServicesFacade();
    }

    /// <summary>
    /// A plain sign-in stand-in: one default workspace, and a fresh session key per call that
    /// carries the policies it was asked for.
    /// </summary>
    internal class UserServicesFacade : IUserServicesFacade
    {
        private static readonly Workspace DefaultWorkspace = new Workspace { Id = "2a8b3e4c-0d5f-4e61-9a7b-8c9d0e1f2a3b" };
        private static readonly ConcurrentDictionary<string, AuthPolicy[]> SessionKeys = new ConcurrentDictionary<string, AuthPolicy[]>();

        public Workspace GetGlobalDefaultWorkspace(string apiKey) => DefaultWorkspace;

        public string GetSessionKey(string apiKey, AuthPolicy[] policies)
        {
            var sessionKey = Guid.NewGuid().ToString("N");
            SessionKeys[sessionKey] = policies;
            return sessionKey;
        }

        internal static AuthPolicy[] GetPolicies(string sessionKey)
        {
            return sessionKey != null && SessionKeys.TryGetValue(sessionKey, out var policies) ? policies : null;
        }
    }
}

namespace NationalInstruments.Web.ServerConfiguration.Utilities
{
    /// <summary>Gives this machine's web server base address.</summary>
    public sealed class WebServerLinkGenerator : IDisposable
    {
        public Task<string> GetWebServerBaseUriAsync() => Task.FromResult($"http://{Dns.GetHostName()}/");

        public void Dispose()
        {
        }
    }
}
