namespace Replay.Common.Implementation.HashAlgorithms
{
    public class HashAlgorithmsFactory : IHashAlgorithmsFactory
    {
        public IHashAlgorithms Create()
        {
            return new ManagedHashAlgorithms();
        }
    }
}
