// Stand-in for the CAD host's interop API (not the real host): host objects reach the add-in as
// COM wrappers, which are MarshalByRefObjects; the stand-in's features (sketches included) are
// too, so a remoting proxy can stand for a sketch as it can for a host object.
using System;

namespace SolidWorks.Interop.sldworks
{
    public partial class Feature : MarshalByRefObject
    {
    }
}
