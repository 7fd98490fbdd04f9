using System;
using System.Collections.Generic;

namespace Rensarel.ParametricDieline
{
    /// <summary>
    /// A template still is the official one when it was seeded from the add-in's bundled copy
    /// ("bundled") and has not been saved in the library since ("localEdited", set by every save).
    /// </summary>
    public static class OfficialTemplateIdentity
    {
        public static bool Matches(Dictionary<string, object> template)
        {
            return template != null && Flag(template, "bundled") && !Flag(template, "localEdited");
        }

        static bool Flag(Dictionary<string, object> template, string key)
        {
            object value;
            return template.TryGetValue(key, out value) && value != null && Convert.ToBoolean(value);
        }
    }
}
