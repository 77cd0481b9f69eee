namespace Replay.Common.SSHClient
{
    /// <summary>
    /// When commands on a remote Linux machine run through sudo.
    /// </summary>
    public enum ElevationRequestStrategy
    {
        /// <summary>Elevate when the user may use sudo, run plain otherwise.</summary>
        Auto = 0,

        /// <summary>Always elevate.</summary>
        Elevated = 1,

        /// <summary>Always elevate; the user must be able to.</summary>
        Required = 2,

        /// <summary>Elevate when possible, run plain otherwise.</summary>
        PreferredIfPossible = 3,

        /// <summary>Run plain, and again elevated when the plain run was denied permission.</summary>
        ElevateOnPermissionsError = 4,

        /// <summary>Always elevate through sudo.</summary>
        Sudo = 5,

        /// <summary>Never elevate.</summary>
        NeverElevateCommand = 6,

        /// <summary>Elevate when the user may use sudo, run plain otherwise.</summary>
        IfNeeded = 7,

        /// <summary>Always elevate through sudo.</summary>
        UseSudo = 8,
    }
}
