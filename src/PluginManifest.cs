namespace BrideVex
{
    /// <summary>
    /// An empty class.
    /// </summary>
    public class PluginManifest
    {
    }
}
