// Stand-in for libzkfpcsharp (the ZKTeco fingerprint SDK wrapper): the members the program calls.
// No fingerprint reader is reached here: the library starts, counts no device, and every device
// call answers that no device is there. No fingerprint is ever captured or matched.
using System;

namespace libzkfpcsharp
{
    /// <summary>
    /// One fingerprint reader session.
    /// </summary>
    public class zkfp
    {
        public const int ZKFP_ERR_OK = 0;
        internal const int ZKFP_ERR_NO_DEVICE = -3;

        /// <summary>
        /// The serial number of the open device; empty while none is open.
        /// </summary>
        public string devSn
        {
            get { return string.Empty; }
        }

        public int Initialize()
        {
            return ZKFP_ERR_OK;
        }

        public int Finalize()
        {
            return ZKFP_ERR_OK;
        }

        public int GetDeviceCount()
        {
            return 0;
        }

        public int OpenDevice(int index)
        {
            return ZKFP_ERR_NO_DEVICE;
        }

        public int CloseDevice()
        {
            return ZKFP_ERR_NO_DEVICE;
        }

        public int GetParameters(int code, byte[] paramValue, ref int size)
        {
            return ZKFP_ERR_NO_DEVICE;
        }

        public int AcquireFingerprint(byte[] imgBuffer, byte[] template, ref int size)
        {
            return ZKFP_ERR_NO_DEVICE;
        }
    }

    /// <summary>
    /// The SDK's static helpers and template store.
    /// </summary>
    public static class zkfp2
    {
        /// <summary>
        /// No matching engine is present, so no template store is created.
        /// </summary>
        public static IntPtr DBInit()
        {
            return IntPtr.Zero;
        }

        public static int DBAdd(IntPtr dbHandle, int fid, byte[] template)
        {
            return zkfp.ZKFP_ERR_NO_DEVICE;
        }

        /// <summary>
        /// No matching engine is present, so no template ever matches (a score of 0).
        /// </summary>
        public static int DBMatch(IntPtr dbHandle, byte[] template1, byte[] template2)
        {
            return 0;
        }

        /// <summary>
        /// Reads a little-endian 32-bit value from the first four bytes.
        /// </summary>
        public static bool ByteArray2Int(byte[] buf, ref int value)
        {
            if (buf == null || buf.Length < 4)
            {
                return false;
            }
            value = buf[0] | (buf[1] << 8) | (buf[2] << 16) | (buf[3] << 24);
            return true;
        }
    }
}
