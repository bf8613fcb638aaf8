namespace Cymevex.Plugins.Optimizely.Interfaces
{
    /// <summary>
    /// Implemented by the site's media content types that hold CymeVex assets.
    /// </summary>
    public interface ICymeVexMedia
    {
        string CymeVexUrl { get; set; }
    }
}
