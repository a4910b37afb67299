// Stand-in for System.Management.Instrumentation.InstanceNotFoundException, which Mono's own
// System.Core lacks; it is compiled into the program so that Installer's constructor can throw it.
using System;

namespace System.Management.Instrumentation
{
    public class InstanceNotFoundException : Exception
    {
        public InstanceNotFoundException(string message) : base(message) { }
    }
}
