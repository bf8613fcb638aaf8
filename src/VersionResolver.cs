using System;
using System.Reflection;

namespace Cymevex.Plugins.Optimizely
{
    public static class VersionResolver
    {
        public static string Resolve()
        {
            var cymeVexModuleName = Assembly.
                GetAssembly(typeof(CymeVexSettings)).
                GetName().Version.ToString(4);

            return cymeVexModuleName;
        }
    }
}
