namespace Replay.Common.Implementation.HashAlgorithms
{
    public interface IHashAlgorithmsFactory
    {
        IHashAlgorithms Create();
    }
}
