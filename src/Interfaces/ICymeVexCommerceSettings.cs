namespace Cymevex.Plugins.Optimizely.Interfaces
{
    /// <summary>
    /// Handed in by a commerce site.
    /// </summary>
    public interface ICymeVexCommerceSettings
    {
        bool PreventCommerceEditorIntegration { get; }
    }
}
