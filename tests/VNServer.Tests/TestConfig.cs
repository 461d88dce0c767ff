using System;
using System.Runtime.CompilerServices;

namespace VNServer.Tests
{
    internal static class TestConfig
    {
        /// <summary>
        /// The test host is the process: point the configuration system at this assembly's config file.
        /// </summary>
        [ModuleInitializer]
        internal static void UseTestAssemblyConfigFile()
        {
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", typeof(TestConfig).Assembly.Location + ".config");
        }
    }
}
