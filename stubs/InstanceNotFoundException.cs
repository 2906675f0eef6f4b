// Stand-in for System.Management.Instrumentation.InstanceNotFoundException (System.Core on Windows),
// which Mono lacks: without it a method that names the type fails as a whole when first called.
// Compiled into the web project itself (see src/TrainingManager.csproj).
namespace System.Management.Instrumentation
{
    public class InstanceNotFoundException : SystemException
    {
        public InstanceNotFoundException(string message) : base(message) { }
    }
}
