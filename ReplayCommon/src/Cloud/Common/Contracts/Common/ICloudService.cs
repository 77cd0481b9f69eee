namespace Cloud.Common.Contracts.Common
{
    /// <summary>
    /// Marks a service contract of the vendor cloud; the cloud channel factory creates channels only to such contracts.
    /// </summary>
    public interface ICloudService
    {
    }
}
