namespace Replay.Common.Implementation.NetworkAccess
{
    /// <summary>
    /// Network shares (\\server\share paths): connecting to them with an account, mapping them to a drive letter, checking write access.
    /// </summary>
    public interface INetworkShareMapper
    {
        bool IsNetworkPath(string path);

        /// <summary>Connects to the share of the path with the account, so that the path can be used; a local path needs nothing.</summary>
        void AuthenticateNetworkPath(string path, string userName, string password);

        /// <summary>Whether a file can be created in the folder of the path (with the account, for a share).</summary>
        bool HasWritePermissions(string path, string userName, string password);

        /// <summary>Maps the share to a free drive letter; returns the path on that drive (e.g. "Z:\folder").</summary>
        string MapNetworkPathToLocalDrive(string path, string userName, string password);

        /// <summary>Drops the mapping of a drive made by <see cref="MapNetworkPathToLocalDrive"/> (or the connection to a share).</summary>
        void UnmapNetworkPath(string path);
    }
}
