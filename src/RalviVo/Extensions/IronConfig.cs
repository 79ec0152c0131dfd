namespace RalviVo.Extensions
{
    /// <summary>
    /// The kinds of settings file that IronSettings reads.
    /// </summary>
    internal enum IronConfigTypes
    {
        Config,
        Json
    }

    /// <summary>
    /// Base of the settings readers.
    /// </summary>
    internal abstract class IronConfig
    {
    }
}
