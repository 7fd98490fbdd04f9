using System;

namespace ParametricDieline
{
    /// <summary>Reads the named properties that the dieline and plate code write on shapes and layers.</summary>
    internal static class DielineInterop
    {
        /// <summary>The shape's or layer's property under <paramref name="key"/>, or null when it is not set.</summary>
        public static string Property(object value, string key)
        {
            dynamic properties = ((dynamic)value).Properties;
            return (bool)properties.Exists(key, 0) ? Convert.ToString(properties[key, 0]) : null;
        }

        /// <summary>The dieline role ("cut", "crease", …) written by CorelHost, or null for other shapes.</summary>
        public static string Role(object shape) { return Property(shape, "Pinban.Dieline.Role"); }
    }
}
