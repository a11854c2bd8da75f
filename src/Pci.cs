using System;
using System.Runtime.InteropServices;

namespace ElneLix
{
    /// <summary>
    /// PCI device properties read in-process via CfgMgr32.
    /// </summary>
    internal static class Pci
    {
        /// <summary>
        /// Layout must match the native DEVPROPKEY: a GUID followed by a 32-bit property id.
        /// </summary>
        struct DEVPROPKEY
        {
            public Guid fmtid;
            public uint pid;
        }

        static readonly Guid PciFmt = new Guid("3AB22E31-8264-4b4e-9AF5-A8D2D8E33E62");
        const uint MaxLinkSpeed = 11;

        [DllImport("CfgMgr32.dll", CharSet = CharSet.Unicode)]
        static extern int CM_Locate_DevNodeW(out uint devInst, string id, int flags);

        [DllImport("CfgMgr32.dll")]
        static extern int CM_Get_Parent(out uint parent, uint devInst, int flags);

        [DllImport("CfgMgr32.dll", CharSet = CharSet.Unicode)]
        static extern int CM_Get_Device_IDW(uint devInst, char[] buf, int len, int flags);

        [DllImport("CfgMgr32.dll", CharSet = CharSet.Unicode)]
        static extern int CM_Get_DevNode_PropertyW(uint devInst, ref DEVPROPKEY key,
            out uint type, byte[] buf, ref uint size, int flags);

        /// <summary>
        /// The device's maximum PCIe link speed as a generation number (1..6),
        /// or null when it is not a PCI device or the value cannot be read.
        /// </summary>
        public static int? MaxLinkGen(string deviceId)
        {
            // Interop failures, such as a missing CfgMgr32, also yield null instead of throwing.
            try
            {
                // Only PCI enumerator IDs carry the PCI link properties, so other buses skip the
                // native calls entirely.
                if (string.IsNullOrEmpty(deviceId)
                    || !deviceId.StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase))
                    return null;
                if (CM_Locate_DevNodeW(out uint devInst, deviceId, 0) != 0) return null;
                var key = new DEVPROPKEY { fmtid = PciFmt, pid = MaxLinkSpeed };
                var buf = new byte[4];
                uint size = 4;
                // A nonzero CONFIGRET, or fewer than four bytes written, means the property is
                // absent or not a 32-bit value, so no generation is reported.
                if (CM_Get_DevNode_PropertyW(devInst, ref key, out _, buf, ref size, 0) != 0
                    || size < 4) return null;
                int v = BitConverter.ToInt32(buf, 0);
                // Only generations 1 to 6 are accepted; any other stored value, including 0, is
                // reported as unknown rather than passed on.
                return (v >= 1 && v <= 6) ? v : (int?)null;
            }
            catch { return null; }
        }

        /// <summary>
        /// The device's parent in the device tree, or null when it cannot be found.
        /// </summary>
        public static string Parent(string deviceId)
        {
            try
            {
                if (CM_Locate_DevNodeW(out uint devInst, deviceId, 0) != 0) return null;
                if (CM_Get_Parent(out uint parentInst, devInst, 0) != 0) return null;
                var buf = new char[512];
                if (CM_Get_Device_IDW(parentInst, buf, buf.Length, 0) != 0) return null;
                // The returned ID is NUL-terminated inside the 512-char buffer; with no terminator
                // the whole buffer is taken.
                int n = Array.IndexOf(buf, '\0');
                return new string(buf, 0, n < 0 ? buf.Length : n);
            }
            catch { return null; }
        }
    }
}
