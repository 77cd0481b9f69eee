namespace Replay.Core.Service
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            return 0;
        }
    }
}
