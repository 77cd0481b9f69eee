namespace Replay.Core.Contracts.Cloud.Deployment
{
    /// <summary>
    /// Who asked for a deploy: this Core itself, or another party through its API.
    /// </summary>
    public enum RequestOrigin
    {
        Self = 0,
        Remote,
    }
}
