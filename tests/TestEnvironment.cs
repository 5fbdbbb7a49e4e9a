using System;
using System.IO;

namespace Tests
{
    /// <summary>
    /// Mono keeps the registry in files: every test class that reaches the registry derives from this
    /// one, so that the first touch goes to a temporary folder of this run and not to the machine's.
    /// </summary>
    public abstract class RegistryTestBase
    {
        static RegistryTestBase()
        {
            string path = Path.Combine(Path.GetTempPath(), "utility-tests-registry-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", path);
        }
    }
}
