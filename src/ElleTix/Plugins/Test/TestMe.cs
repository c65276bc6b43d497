/*
 * Plugin entry point that does nothing when it is executed.
 */
using Microsoft.Xrm.Sdk;

namespace ElleTix.Plugins.Test
{
    public class TestMe : IPlugin
    {
        public void Execute(System.IServiceProvider serviceProvider)
        {
        }
    }
}
