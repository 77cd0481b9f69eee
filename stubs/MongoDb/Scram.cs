// SCRAM-SHA-1 and SCRAM-SHA-256 (RFC 5802, RFC 7677) as the MongoDB server stand-in checks them against the users it
// keeps: the keys made from a password when a user is created or changed, and the two steps of a conversation.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MongoDB.Bson;

namespace Stubs.MongoDb
{
    /// <summary>
    /// Start must run before Finish on the same instance, because Start stores the bare first
    /// message, its own reply and the combined nonce, and Finish rebuilds the auth message from
    /// them. Credentials come from the findCredentials callback, and an unknown user or a user
    /// without keys for this mechanism fails at Start. For SCRAM-SHA-256, CreateCredentials hashes
    /// the password exactly as given, whereas the MongoDB server first normalizes it with SASLprep,
    /// so passwords that SASLprep would change get different keys here.
    /// </summary>
    public sealed class Scram
    {
        public const string Sha1 = "SCRAM-SHA-1";
        public const string Sha256 = "SCRAM-SHA-256";

        private readonly string _mechanism;
        private string _clientFirstBare;
        private string _serverFirst;
        private string _nonce;
        private BsonDocument _credentials;

        public Scram(string mechanism)
        {
            if (mechanism != Sha1 && mechanism != Sha256)
            {
                throw new CommandException(2, "BadValue", "Unsupported mechanism " + mechanism);
            }
            _mechanism = mechanism;
        }

        public string UserName { get; private set; }

        /// <summary>The keys of both mechanisms for a password, as a user's "credentials" keep them.</summary>
        public static BsonDocument CreateCredentials(string user, string password)
        {
            var md5 = BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(user + ":mongo:" + password))).Replace("-", "").ToLowerInvariant();
            return new BsonDocument
            {
                { Sha1, Keys(Sha1, md5, 10000) },
                { Sha256, Keys(Sha256, password, 15000) }
            };
        }

        /// <summary>Answers the client's first message ("n,,n=user,r=nonce") with the salt, the iterations and the nonce.</summary>
        public string Start(string clientFirst, Func<string, BsonDocument> findCredentials)
        {
            _clientFirstBare = clientFirst.Substring(clientFirst.IndexOf(",,", StringComparison.Ordinal) + 2);
            var attributes = Parse(_clientFirstBare);
            UserName = attributes["n"].Replace("=2C", ",").Replace("=3D", "=");
            var credentials = findCredentials(UserName);
            if (credentials == null || !credentials.Contains(_mechanism))
            {
                throw AuthenticationFailed();
            }
            _credentials = credentials[_mechanism].AsBsonDocument;
            var random = new byte[24];
            using (var generator = RandomNumberGenerator.Create())
            {
                generator.GetBytes(random);
            }
            _nonce = attributes["r"] + Convert.ToBase64String(random);
            _serverFirst = "r=" + _nonce + ",s=" + _credentials["salt"].AsString + ",i=" + _credentials["iterationCount"].ToInt32();
            return _serverFirst;
        }

        /// <summary>Checks the client's proof ("c=..,r=..,p=..") and answers with the server's signature.</summary>
        public string Finish(string clientFinal)
        {
            var attributes = Parse(clientFinal);
            if (attributes["r"] != _nonce)
            {
                throw AuthenticationFailed();
            }
            var authMessage = _clientFirstBare + "," + _serverFirst + "," + clientFinal.Substring(0, clientFinal.IndexOf(",p=", StringComparison.Ordinal));
            var storedKey = Convert.FromBase64String(_credentials["storedKey"].AsString);
            var signature = Hmac(_mechanism, storedKey, authMessage);
            var proof = Convert.FromBase64String(attributes["p"]);
            var clientKey = proof.Select((b, i) => (byte)(b ^ signature[i])).ToArray();
            if (!Hash(_mechanism, clientKey).SequenceEqual(storedKey))
            {
                throw AuthenticationFailed();
            }
            return "v=" + Convert.ToBase64String(Hmac(_mechanism, Convert.FromBase64String(_credentials["serverKey"].AsString), authMessage));
        }

        private static CommandException AuthenticationFailed()
        {
            return new CommandException(18, "AuthenticationFailed", "Authentication failed.");
        }

        private static BsonDocument Keys(string mechanism, string password, int iterations)
        {
            var salt = new byte[mechanism == Sha1 ? 16 : 28];
            using (var generator = RandomNumberGenerator.Create())
            {
                generator.GetBytes(salt);
            }
            var salted = Hi(mechanism, Encoding.UTF8.GetBytes(password), salt, iterations);
            var clientKey = Hmac(mechanism, salted, "Client Key");
            return new BsonDocument
            {
                { "iterationCount", iterations },
                { "salt", Convert.ToBase64String(salt) },
                { "storedKey", Convert.ToBase64String(Hash(mechanism, clientKey)) },
                { "serverKey", Convert.ToBase64String(Hmac(mechanism, salted, "Server Key")) }
            };
        }

        private static byte[] Hi(string mechanism, byte[] password, byte[] salt, int iterations)
        {
            using (var hmac = CreateHmac(mechanism, password))
            {
                var u = hmac.ComputeHash(salt.Concat(new byte[] { 0, 0, 0, 1 }).ToArray());
                var result = (byte[])u.Clone();
                for (var i = 1; i < iterations; i++)
                {
                    u = hmac.ComputeHash(u);
                    for (var j = 0; j < result.Length; j++)
                    {
                        result[j] ^= u[j];
                    }
                }
                return result;
            }
        }

        private static byte[] Hmac(string mechanism, byte[] key, string text)
        {
            using (var hmac = CreateHmac(mechanism, key))
            {
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(text));
            }
        }

        private static HMAC CreateHmac(string mechanism, byte[] key)
        {
            return mechanism == Sha1 ? (HMAC)new HMACSHA1(key) : new HMACSHA256(key);
        }

        private static byte[] Hash(string mechanism, byte[] data)
        {
            using (var algorithm = mechanism == Sha1 ? (HashAlgorithm)SHA1.Create() : SHA256.Create())
            {
                return algorithm.ComputeHash(data);
            }
        }

        private static System.Collections.Generic.Dictionary<string, string> Parse(string message)
        {
            return message.Split(',').Where(x => x.Length > 1 && x[1] == '=').ToDictionary(x => x.Substring(0, 1), x => x.Substring(2));
        }
    }
}
