namespace Cymevex.Plugins.Optimizely
{
    /// <summary>
    /// Default defers to the site-wide setting.
    /// </summary>
    public enum WidgetStatus
    {
        Default,
        Enabled,
        Disabled
    }
}
