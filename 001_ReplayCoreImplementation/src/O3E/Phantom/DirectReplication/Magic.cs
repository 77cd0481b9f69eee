/*
 * Three eight-character string markers, one each for RPC requests, responses and messages.
 */
namespace Replay.Core.Implementation.O3E.Phantom.DirectReplication
{
    public static class Magic
    {
        public const string RpcRequestMagic = "OCARPCRQ";
        public const string RpcResponseMagic = "OCARPCRS";
        public const string RpcMessageMagic = "OCARPCMS";
    }
}
