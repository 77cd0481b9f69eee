namespace Replay.Common.Contracts.BootCdBuilder
{
    /// <summary>
    /// A file of a driver package (its full path).
    /// </summary>
    public class DriverFileDescription
    {
        public string Path { get; set; }
    }
}
