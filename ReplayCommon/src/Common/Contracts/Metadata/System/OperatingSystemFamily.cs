namespace Replay.Common.Contracts.Metadata.System
{
    /// <summary>
    /// The family of an operating system. Windows values rise with newer releases, so that
    /// callers compare them with &gt;= to find a minimal version; several names share a value.
    /// </summary>
    public enum OperatingSystemFamily
    {
        None = 0,
        Linux = 2,
        CentOS = 3,
        Mac = 4,
        Version9x = 10,
        Windows = 11,
        Server2000Family = 20,
        ClientXp = 21,
        WindowsXp = ClientXp,
        Server2003Family = 22,
        WindowsServer2003 = Server2003Family,
        MicrosoftWindowsServer2003 = Server2003Family,
        Windows2003SbsOrServer = 23,
        Windows2003RConServer = 24,
        WindowsServer2003R2 = 25,
        ClientVista = 30,
        WindowsVista = ClientVista,
        Server2008Family = 31,
        Windows2008 = Server2008Family,
        Client7 = 32,
        Windows7 = Client7,
        WindowsSeven = Client7,
        Client8 = 33,
        WindowsServer2012 = 34,
        Win2012_R2 = 35,
        WindowsServer2012R2 = Win2012_R2,
        Windows10 = 40,
        WindowsServer2016 = 41,
        Windows11 = 50,

        /// <summary>
        /// The same family as None: an operating system that nothing identified (an empty OSData); kept last, so
        /// that no other value moves.
        /// </summary>
        Unknown = None,
    }
}
