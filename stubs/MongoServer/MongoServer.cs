// Stand-in for a MongoDB server: TCP listener, wire protocol (OP_QUERY / OP_REPLY / OP_MSG), handshake,
// SCRAM-SHA-256 authentication and in-memory collections for find, insert, update ($set) and delete.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace Stubs.Mongo
{
    /// <summary>An in-memory stand-in for a standalone MongoDB server, serving 127.0.0.1 only.</summary>
    public sealed class MongoServer : IDisposable
    {
        private const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;
        private const int ScramIterations = 15000;

        private readonly int _requestedPort;
        private readonly string _user;
        private readonly byte[] _salt = RandomNumberGenerator.GetBytes(28);
        private readonly byte[] _storedKey, _serverKey;
        // "<db>.<collection>" -> documents; also the lock that makes commands run one at a time.
        private readonly Dictionary<string, List<BsonDocument>> _collections = new Dictionary<string, List<BsonDocument>>();
        private TcpListener _listener;
        private CancellationTokenSource _cts;

        public MongoServer(int port, string user, string password)
        {
            _requestedPort = port;
            _user = user ?? throw new ArgumentNullException(nameof(user));
            // Credentials are kept the way a server stores them: StoredKey and ServerKey from a salted password.
            byte[] salted = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? ""), _salt, ScramIterations,
                HashAlgorithmName.SHA256, 32);
            _storedKey = SHA256.HashData(HMACSHA256.HashData(salted, Encoding.UTF8.GetBytes("Client Key")));
            _serverKey = HMACSHA256.HashData(salted, Encoding.UTF8.GetBytes("Server Key"));
            Port = port;
        }

        /// <summary>The port listened on; the real one once started when 0 was asked for.</summary>
        public int Port { get; private set; }

        public void Start()
        {
            if (_listener != null) return;
            var listener = new TcpListener(IPAddress.Loopback, _requestedPort);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            _listener = listener;
            _cts = new CancellationTokenSource();
            CancellationToken token = _cts.Token;
            Task.Run(() => AcceptLoop(listener, token));
        }

        public void Stop()
        {
            if (_listener == null) return;
            _cts.Cancel(); // also ends the open connections
            _listener.Stop();
            _cts.Dispose();
            _listener = null;
        }

        public void Dispose() => Stop();

        private async Task AcceptLoop(TcpListener listener, CancellationToken token)
        {
            try
            {
                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync(token);
                    _ = ServeConnection(client, token);
                }
            }
            catch (Exception)
            {
                // listener stopped
            }
        }

        /// <summary>The SCRAM conversation of one connection, kept between saslStart and saslContinue.</summary>
        private sealed class Connection
        {
            public string AuthMessagePrefix;
        }

        private async Task ServeConnection(TcpClient client, CancellationToken token)
        {
            using (client)
            {
                var conn = new Connection();
                NetworkStream stream = client.GetStream();
                var lengthBytes = new byte[4];
                try
                {
                    while (true)
                    {
                        await stream.ReadExactlyAsync(lengthBytes, token);
                        var message = new byte[BinaryPrimitives.ReadInt32LittleEndian(lengthBytes)];
                        lengthBytes.CopyTo(message, 0);
                        await stream.ReadExactlyAsync(message, 4, message.Length - 4, token);
                        await stream.WriteAsync(HandleMessage(conn, message), token);
                    }
                }
                catch (Exception)
                {
                    // client went away, server stopped, or a request this stand-in does not understand
                }
            }
        }

        private byte[] HandleMessage(Connection conn, byte[] msg)
        {
            int requestId = BinaryPrimitives.ReadInt32LittleEndian(msg.AsSpan(4));
            int opCode = BinaryPrimitives.ReadInt32LittleEndian(msg.AsSpan(12));
            BsonDocument command;
            if (opCode == OpQuery)
            {
                // The driver's first handshake: flags, fullCollectionName, numberToSkip, numberToReturn, query.
                command = ReadDocument(msg, Array.IndexOf(msg, (byte)0, 20) + 1 + 8);
            }
            else if (opCode == OpMsg)
            {
                // flagBits, then one body section (kind 0) and document sequences (kind 1) such as insert's documents.
                var sequences = new BsonDocument();
                command = null;
                for (int pos = 20; pos < msg.Length;)
                {
                    byte kind = msg[pos++];
                    int size = BinaryPrimitives.ReadInt32LittleEndian(msg.AsSpan(pos));
                    if (kind == 0)
                    {
                        command = ReadDocument(msg, pos);
                    }
                    else
                    {
                        int nameEnd = Array.IndexOf(msg, (byte)0, pos + 4);
                        var documents = new BsonArray();
                        for (int p = nameEnd + 1; p < pos + size; p += BinaryPrimitives.ReadInt32LittleEndian(msg.AsSpan(p)))
                            documents.Add(ReadDocument(msg, p));
                        sequences[Encoding.UTF8.GetString(msg, pos + 4, nameEnd - pos - 4)] = documents;
                    }
                    pos += size;
                }
                command.Merge(sequences);
            }
            else
            {
                throw new IOException("Unsupported opCode " + opCode);
            }
            lock (_collections)
            {
                return BuildReply(requestId, opCode == OpQuery ? OpReply : OpMsg, RunCommand(conn, command));
            }
        }

        private static BsonDocument ReadDocument(byte[] buffer, int offset) => BsonSerializer.Deserialize<BsonDocument>(
            new MemoryStream(buffer, offset, BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(offset)), false));

        private static byte[] BuildReply(int responseTo, int opCode, BsonDocument doc)
        {
            byte[] bson = doc.ToBson();
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write((opCode == OpMsg ? 21 : 36) + bson.Length);
                w.Write(0); // requestID
                w.Write(responseTo);
                w.Write(opCode);
                if (opCode == OpMsg)
                {
                    w.Write(0);       // flagBits
                    w.Write((byte)0); // section kind 0: body
                }
                else
                {
                    w.Write(0);  // responseFlags
                    w.Write(0L); // cursorID
                    w.Write(0);  // startingFrom
                    w.Write(1);  // numberReturned
                }
                w.Write(bson);
            }
            return ms.ToArray();
        }

        private static BsonDocument Error(int code, string message) => new BsonDocument
        {
            { "ok", 0.0 }, { "errmsg", message }, { "code", code }
        };

        private BsonDocument RunCommand(Connection conn, BsonDocument cmd)
        {
            string name = cmd.GetElement(0).Name;
            switch (name)
            {
                case "hello":
                case "isMaster":
                case "ismaster":
                    return Hello(cmd);
                case "saslStart":
                    return SaslStart(conn, cmd);
                case "saslContinue":
                    return SaslContinue(conn, cmd);
                // These commands only answer ok here and nothing is tracked, whereas a real server
                // ends the named sessions and closes the named cursors.
                case "ping":
                case "endSessions":
                case "killCursors":
                    return new BsonDocument("ok", 1.0);
                // Data commands run here whether or not the connection has authenticated; a real
                // server started with access control refuses them with an Unauthorized error.
                case "find":
                    return Find(cmd);
                case "insert":
                    return Insert(cmd);
                case "update":
                    return Update(cmd);
                case "delete":
                    return Delete(cmd);
                // Any other command, such as getMore, aggregate or count, gets error 59 here,
                // while a real server carries them out.
                default:
                    return Error(59, $"no such command: '{name}'");
            }
        }

        private BsonDocument Hello(BsonDocument cmd)
        {
            var reply = new BsonDocument
            {
                { "ismaster", true }, { "maxWireVersion", 17 }, { "logicalSessionTimeoutMinutes", 30 }, { "ok", 1.0 }
            };
            // saslSupportedMechs names "<db>.<user>"; only the known user has (SCRAM-SHA-256) credentials.
            string mechanismsFor = cmd.GetValue("saslSupportedMechs", "").AsString;
            if (mechanismsFor.Substring(mechanismsFor.IndexOf('.') + 1) == _user)
                reply["saslSupportedMechs"] = new BsonArray { "SCRAM-SHA-256" };
            return reply;
        }

        private static BsonDocument AuthenticationFailed() => Error(18, "Authentication failed.");

        private static BsonDocument SaslReply(bool done, string payload) => new BsonDocument
        {
            { "conversationId", 1 }, { "done", done }, { "payload", new BsonBinaryData(Encoding.UTF8.GetBytes(payload)) },
            { "ok", 1.0 }
        };

        private BsonDocument SaslStart(Connection conn, BsonDocument cmd)
        {
            // client-first "n,,n=<user>,r=<client nonce>". For a user it was not told mechanisms for (an unknown
            // user) the driver asks for SCRAM-SHA-1, which fails here like a wrong user.
            string clientFirst = Encoding.UTF8.GetString(cmd["payload"].AsByteArray);
            // Only SCRAM-SHA-256 is accepted; a real server also accepts SCRAM-SHA-1 for users
            // that have such credentials.
            if (cmd["mechanism"].AsString != "SCRAM-SHA-256" || !clientFirst.StartsWith("n,,", StringComparison.Ordinal))
                return AuthenticationFailed();
            string bare = clientFirst.Substring(3);
            string[] attributes = bare.Split(',');
            if (attributes[0] != "n=" + _user.Replace("=", "=3D").Replace(",", "=2C")) return AuthenticationFailed();
            string nonce = attributes[1].Substring(2) + Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
            string serverFirst = $"r={nonce},s={Convert.ToBase64String(_salt)},i={ScramIterations}";
            conn.AuthMessagePrefix = bare + "," + serverFirst;
            return SaslReply(false, serverFirst);
        }

        private BsonDocument SaslContinue(Connection conn, BsonDocument cmd)
        {
            // client-final "c=biws,r=<nonce>,p=<proof>". The proof signs the whole auth message, server nonce included.
            string clientFinal = Encoding.UTF8.GetString(cmd["payload"].AsByteArray);
            int proofAt = clientFinal.LastIndexOf(",p=", StringComparison.Ordinal);
            if (proofAt < 0) return AuthenticationFailed();
            byte[] authMessage = Encoding.UTF8.GetBytes(conn.AuthMessagePrefix + "," + clientFinal.Substring(0, proofAt));
            byte[] proof = Convert.FromBase64String(clientFinal.Substring(proofAt + 3));
            byte[] clientSignature = HMACSHA256.HashData(_storedKey, authMessage);
            byte[] clientKey = proof.Zip(clientSignature, (p, s) => (byte)(p ^ s)).ToArray();
            if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(clientKey), _storedKey))
                return AuthenticationFailed();
            // The driver asks for skipEmptyExchange, so the conversation is done with the server signature.
            return SaslReply(true, "v=" + Convert.ToBase64String(HMACSHA256.HashData(_serverKey, authMessage)));
        }

        private static string Namespace(BsonDocument cmd) => cmd["$db"].AsString + "." + cmd[0].AsString;

        private List<BsonDocument> Collection(BsonDocument cmd)
        {
            if (!_collections.TryGetValue(Namespace(cmd), out List<BsonDocument> documents))
                _collections[Namespace(cmd)] = documents = new List<BsonDocument>();
            return documents;
        }

        private BsonDocument Find(BsonDocument cmd)
        {
            BsonDocument filter = cmd.GetValue("filter", new BsonDocument()).AsBsonDocument;
            // Sort, skip, projection and batchSize are ignored, and every match goes into
            // firstBatch with cursor id 0; a real server applies them and can leave a cursor open
            // for getMore.
            IEnumerable<BsonDocument> found = Collection(cmd).Where(d => Matches(d, filter));
            int limit = cmd.GetValue("limit", 0).ToInt32();
            if (limit > 0) found = found.Take(limit);
            var cursor = new BsonDocument { { "firstBatch", new BsonArray(found) }, { "id", 0L }, { "ns", Namespace(cmd) } };
            return new BsonDocument { { "cursor", cursor }, { "ok", 1.0 } };
        }

        private BsonDocument Insert(BsonDocument cmd)
        {
            BsonArray documents = cmd["documents"].AsBsonArray;
            // Documents are stored exactly as sent: no _id is added and a duplicate _id is not
            // refused, while a real server adds a missing _id and rejects duplicate keys with
            // error 11000.
            Collection(cmd).AddRange(documents.Select(d => d.AsBsonDocument));
            return new BsonDocument { { "n", documents.Count }, { "ok", 1.0 } };
        }

        private BsonDocument Update(BsonDocument cmd)
        {
            int matched = 0, modified = 0;
            foreach (BsonValue update in cmd["updates"].AsBsonArray)
            {
                // Only $set is read from the update, and upsert is ignored, so nothing is inserted
                // when no document matches; a real server supports the other update operators and
                // inserts on upsert.
                BsonDocument query = update["q"].AsBsonDocument, set = update["u"]["$set"].AsBsonDocument;
                IEnumerable<BsonDocument> targets = Collection(cmd).Where(d => Matches(d, query));
                if (!update.AsBsonDocument.GetValue("multi", false).ToBoolean()) targets = targets.Take(1);
                foreach (BsonDocument target in targets)
                {
                    BsonValue before = target.DeepClone();
                    // A dotted name such as a.b becomes a top-level field with that literal name,
                    // whereas a real server sets the nested field b inside a.
                    target.Merge(set, true); // $set on top-level fields
                    matched++;
                    if (!target.Equals(before)) modified++;
                }
            }
            return new BsonDocument { { "n", matched }, { "nModified", modified }, { "ok", 1.0 } };
        }

        private BsonDocument Delete(BsonDocument cmd)
        {
            List<BsonDocument> documents = Collection(cmd);
            int n = 0;
            foreach (BsonValue delete in cmd["deletes"].AsBsonArray)
            {
                BsonDocument query = delete["q"].AsBsonDocument;
                IEnumerable<BsonDocument> doomed = documents.Where(d => Matches(d, query));
                if (delete["limit"].ToInt32() == 1) doomed = doomed.Take(1);
                foreach (BsonDocument document in doomed.ToList())
                {
                    documents.Remove(document);
                    n++;
                }
            }
            return new BsonDocument { { "n", n }, { "ok", 1.0 } };
        }

        /// <summary>Top-level field equality, or {field: {$ne: value}}.</summary>
        private static bool Matches(BsonDocument document, BsonDocument filter)
        {
            // An operator other than $ne, such as {$gt: 5}, is compared here as a literal embedded
            // document, and dotted paths and array elements never match; a real server applies the
            // operator, follows paths and matches an array field that holds the value.
            foreach (BsonElement condition in filter)
            {
                BsonValue actual = document.GetValue(condition.Name, null);
                if (condition.Value is BsonDocument { ElementCount: 1 } op && op.GetElement(0).Name == "$ne")
                {
                    if (op[0].Equals(actual)) return false;
                }
                else if (!condition.Value.Equals(actual))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
