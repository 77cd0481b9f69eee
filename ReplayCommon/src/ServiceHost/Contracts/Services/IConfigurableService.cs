namespace Replay.ServiceHost.Contracts.Services
{
    public interface IConfigurableService<T>
    {
        T ReadConfiguration();

        void WriteConfiguration(T configuration);
    }
}
