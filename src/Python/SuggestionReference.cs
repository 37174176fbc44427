/*
 * One suggestion as the panel shows it: the id the Python side knows it by, the name shown to the
 * user, and the shadow geometry drawn while it is the current one (null when it has none).
 */
using System.Collections.Generic;
using Fennetec.Addin.SW.Shadow;

namespace Fennetec.Addin.SW.Python
{
    public class SuggestionReference
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public List<GeometryGroup> Geometry { get; set; }
    }
}
