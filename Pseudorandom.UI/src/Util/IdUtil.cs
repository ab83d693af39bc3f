using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Pseudorandom.UI.Util;

public static class IdUtil
{
    /// <summary>
    /// Resolves a full type name in the executing assembly and returns its GuidAttribute value as a
    /// Guid, or null when the type or the attribute is absent.
    /// </summary>
    public static Guid? GetGuidFromClassName(string className)
    {
        Type type = Assembly.GetExecutingAssembly().GetType(className);

        if (type != null)
        {
            var guidAttribute = (GuidAttribute)Attribute.GetCustomAttribute(type, typeof(GuidAttribute));

            if (guidAttribute != null)
            {
                return new Guid(guidAttribute.Value);
            }
        }

        return null;
    }
}
