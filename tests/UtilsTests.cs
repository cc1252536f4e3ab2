/*
 * Unit tests of corelib.util helpers: the fake-3D decision, the USB tethering subnet check, the
 * handshake key, and CRC32.
 */
using System.Text;
using corelib.util;
using Xunit;

namespace tests
{
    public class UtilsTests
    {
        [Theory]
        [InlineData(DataStructs.Fake3DMode.DISABLED, 640, 480, false)]
        [InlineData(DataStructs.Fake3DMode.AUTO, 640, 480, true)]
        public void Fake_3D_follows_the_mode_and_in_auto_the_picture_shape(DataStructs.Fake3DMode mode, int width, int height, bool expected)
        {
            // With AUTO, 640x480 gives true; with DISABLED, the same size gives false.
            Assert.Equal(expected, Utils.determineFake3d(mode, width, height));
        }

        [Fact]
        public void Only_addresses_on_the_usb_tethering_subnet_match()
        {
            Assert.True(Utils.usbSubNetMatch("192.168.42.129"));
            // Changing one octet from 42 to 43 is enough to fail the match, and null gives false
            // rather than throwing.
            Assert.False(Utils.usbSubNetMatch("192.168.43.129"));
            Assert.False(Utils.usbSubNetMatch(null));
        }

        [Fact]
        public void Handshake_code_depends_on_both_the_reference_and_the_library()
        {
            string key = Utils.getKey("phone1", "defaulttglibva");
            Assert.NotEqual(key, Utils.getKey("phone2", "defaulttglibva"));
            Assert.NotEqual(key, Utils.getKey("phone1", "otherlib"));
            // A null reference and an empty reference give the same key.
            Assert.Equal(Utils.getKey("", "defaulttglibva"), Utils.getKey(null, "defaulttglibva"));
        }

        [Fact]
        public void Crc32_gives_the_standard_check_value()
        {
            // 0xCBF43926 is the standard CRC-32 check value for the ASCII bytes "123456789".
            Assert.Equal(0xCBF43926u, new CRC32().ComputeChecksum(Encoding.ASCII.GetBytes("123456789")));
        }
    }
}
