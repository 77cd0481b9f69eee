// Stand-in for System.DirectoryServices.AccountManagement (the Windows account stores: the local machine's accounts and
// Active Directory), which Mono doesn't have. The local store knows the built-in groups every Windows machine has and
// the user accounts saved through it, which it keeps in the file local-accounts.txt of the temporary folder (found,
// changed and deleted there); no domain controller can be reached.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace System.DirectoryServices.AccountManagement
{
    /// <summary>
    /// The user accounts of the local store, one a line of the file: the account name, its description, whether its
    /// password never expires and whether its user can't change it (each escaped as in a URI). Passwords are not kept:
    /// nothing logs on through this store.
    /// </summary>
    internal static class LocalAccountStore
    {
        private static readonly string FilePath = Path.Combine(Path.GetTempPath(), "local-accounts.txt");

        private static readonly object Lock = new object();

        public static UserPrincipal Find(PrincipalContext context, string samAccountName)
        {
            lock (Lock)
            {
                string[] fields;
                if (samAccountName == null || !Read().TryGetValue(samAccountName, out fields))
                {
                    return null;
                }

                return new UserPrincipal(context, fields[0], null, true)
                {
                    Description = fields[1],
                    PasswordNeverExpires = bool.Parse(fields[2]),
                    UserCannotChangePassword = bool.Parse(fields[3]),
                    IsPersisted = true
                };
            }
        }

        /// <summary>
        /// Adds a new account (refused when one of its name exists) or changes a saved one.
        /// </summary>
        public static void Save(UserPrincipal user)
        {
            lock (Lock)
            {
                var accounts = Read();
                if (!user.IsPersisted && accounts.ContainsKey(user.SamAccountName))
                {
                    throw new PrincipalOperationException(Format("The account '{0}' already exists.", user.SamAccountName));
                }

                accounts[user.SamAccountName] = new[]
                {
                    user.SamAccountName, user.Description ?? string.Empty,
                    user.PasswordNeverExpires.ToString(CultureInfo.InvariantCulture), user.UserCannotChangePassword.ToString(CultureInfo.InvariantCulture)
                };
                Write(accounts);
            }
        }

        public static void Delete(string samAccountName)
        {
            lock (Lock)
            {
                var accounts = Read();
                if (!accounts.Remove(samAccountName))
                {
                    throw new PrincipalOperationException(Format("There is no account '{0}'.", samAccountName));
                }

                Write(accounts);
            }
        }

        private static Dictionary<string, string[]> Read()
        {
            var lines = File.Exists(FilePath) ? File.ReadAllLines(FilePath) : new string[0];
            return lines.Where(line => line.Length > 0)
                .Select(line => line.Split('\t').Select(Uri.UnescapeDataString).ToArray())
                .ToDictionary(fields => fields[0], StringComparer.OrdinalIgnoreCase);
        }

        private static void Write(Dictionary<string, string[]> accounts)
        {
            File.WriteAllLines(FilePath, accounts.Values.Select(fields => string.Join("\t", fields.Select(Uri.EscapeDataString))));
        }

        private static string Format(string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }
    }
}
