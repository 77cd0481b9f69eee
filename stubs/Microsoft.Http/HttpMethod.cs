// Stand-in for Microsoft.Http (the WCF REST Starter Kit's HTTP client), which no package registry serves.
namespace Microsoft.Http
{
    /// <summary>
    /// The HTTP verbs a request is sent with; the name is the verb.
    /// </summary>
    public enum HttpMethod
    {
        GET,
        POST,
        PUT,
        DELETE,
        HEAD
    }
}
