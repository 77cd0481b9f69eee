/*
 * Reads a named string resource for a given culture.
 */
using System.Globalization;

namespace Replay.Core.Contracts.Events
{
    public interface IResourceManagerWrapper
    {
        string GetString(string name, CultureInfo culture);
    }
}
