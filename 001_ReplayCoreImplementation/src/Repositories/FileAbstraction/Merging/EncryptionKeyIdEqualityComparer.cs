using System;
using System.Collections.Generic;

namespace Replay.Core.Implementation.Repositories.FileAbstraction.Merging
{
    /// <summary>
    /// Compares the encryption key ids of file versions: no key (null or empty) is one value, key ids match
    /// without regard to case.
    /// </summary>
    public class EncryptionKeyIdEqualityComparer : IEqualityComparer<string>
    {
        public bool Equals(string x, string y)
        {
            return string.Equals(Normalize(x), Normalize(y), StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(string obj)
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Normalize(obj));
        }

        private static string Normalize(string keyId)
        {
            return string.IsNullOrEmpty(keyId) ? string.Empty : keyId;
        }
    }
}
