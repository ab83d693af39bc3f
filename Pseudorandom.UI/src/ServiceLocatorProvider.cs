/*
 * A static service locator that UI controls read when they are constructed.
 */
using Pseudorandom.Common;

namespace Pseudorandom.UI
{
    public static class ServiceLocatorProvider
    {
        public static IServiceLocator ServiceLocator { get; set; }
    }
}
