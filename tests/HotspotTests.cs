/*
 * Checks Manager.setHotspot with the stubs folder first on PATH and CMD_STUB_STATE naming a fresh
 * temp file. A name with '&' must give ERROR and leave that file absent, while "mynet" must
 * succeed and leave "ssid=mynet" in it. Turning the hotspot off must also succeed.
 */
using System;
using System.IO;
using corelib;
using corelib.util;
using Xunit;

namespace tests
{
    public class HotspotTests
    {
        [Fact]
        public void Hotspot_runs_netsh_through_cmd_and_refuses_unsafe_names()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the output folder to the first one holding stubs. TrimEnd makes
            // GetDirectoryName step up rather than only drop a trailing slash.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            string state = Path.Combine(Path.GetTempPath(), "hotspot-" + Guid.NewGuid());
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("CMD_STUB_STATE", state);
            Manager manager = new Manager("myproject");

            Assert.Equal(DataStructs.RESULT.CODE.ERROR, manager.setHotspot(true, "my&net", "secret123").code);
            Assert.False(File.Exists(state));

            Assert.Equal(DataStructs.RESULT.SUBCODE.SUCCESS, manager.setHotspot(true, "mynet", "secret123").subCode);
            Assert.Contains("ssid=mynet", File.ReadAllText(state));
            Assert.Equal(DataStructs.RESULT.SUBCODE.SUCCESS, manager.setHotspot(false).subCode);
            File.Delete(state);
        }
    }
}
