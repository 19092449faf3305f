/*
 * Supplies fixed APDU byte sequences for talking to the card: an applet identifier, one read
 * command per data field, an ordered list of photo commands, a helper that wraps an identifier in
 * a select command, and an abstract get-response command that subclasses provide. Each property
 * builds a new array on every read, so a caller that changes a returned array does not affect
 * later reads. None of the byte values are computed.
 */
using System.Linq;
using solbeto.IDKub.NET.Interfaces;

namespace solbeto.IDKub.NET.Models
{
    public abstract class ThaiNationalIDCardAPDUCommand : IThaiNationalIDCardAPDUCommand
    {
        // Ministry of Interior Applet AID
        public byte[] MinistryOfInteriorAppletCommand
        {
            get
            {
                // Eight bytes long, so Select puts a length byte of 8 in front of it and gives a
                // 13-byte command.
                return new byte[]
                {
                    0xa0, 0x00, 0x00, 0x00, 0x54, 0x48, 0x00, 0x01
                };
            }
        }

        // Citizen ID
        public byte[] CitizenIDCommand
        {
            get
            {
                // Every single read command here is seven bytes, and they differ only in their
                // third, fourth and last bytes.
                return new byte[]
                {
                    0x80, 0xb0, 0x00, 0x04, 0x02, 0x00, 0x0d
                };
            }
        }

        // ThaiPersonalInfo / EnglishPersonalInfo
        public byte[] PersonalInfoCommand
        {
            get
            {
                return new byte[]
                {
                    0x80, 0xb0, 0x00, 0x11, 0x02, 0x00, 0xd1
                };
            }
        }

        // Address 
        public byte[] AddressInfoCommand
        {
            get
            {
                return new byte[]
                {
                    0x80, 0xb0, 0x15, 0x79, 0x02, 0x00, 0x64
                };
            }
        }

        // Card Issue Code
        public byte[] CardIssueCodeCommand
        {
            get
            {
                return new byte[]
                {
                    0x80, 0xb0, 0x01, 0x5a, 0x02, 0x00, 0x0d
                };
            }
        }

        // Card Issue / Expire ***** Y.M.D *****
        public byte[] CardIssueExpireCommand
        {
            get
            {
                return new byte[]
                {
                    0x80, 0xb0, 0x01, 0x67, 0x02, 0x00, 0x12
                };
            }
        }

        // Card Issuer
        public byte[] CardIssuerCommand
        {
            get
            {
                return new byte[]
                {
                    0x80, 0xb0, 0x00, 0xf6, 0x02, 0x00, 0x64
                };
            }
        }

        // Photo
        public byte[][] PhotoCommand
        {
            get
            {
                // Twenty seven-byte commands in a fixed order. Down the list the third byte rises
                // by one and the fourth falls by one, and all of them share the same last byte.
                return new byte[][]
                {
                    new byte[] { 0x80, 0xb0, 0x01, 0x7b, 0x02, 0x00, 0xff },
                    new byte[] { 0x80, 0xb0, 0x02, 0x7a, 0x02, 0x00, 0xff },
                    new byte[] { 0x80, 0xb0, 0x03, 0x79, 0x02, 0x00, 0xff },
                    new byte[] { 0x80, 0xb0, 0x04, 0x78, 0x02, 0x00, 0xff },
                    new byte[] { 0x80, 0xb0, 0x05, 0x77, 0x02, 0x00, 0xff },
                    new byte[] { 0x80, 0xb0, 0x06, 0x76, 0x02, 0x00, 0xff },
                    new byte[] { 0x80, 0xb0, 0x07, 0x75, 0x02, 0x00, 0xff },
                    new byte[] { 0x80, 0xb0, 0x08, 0x74, 0x02, 0x00, 0xff },
                    new byte[] { 0x80, 0xb0, 0x09, 0x73, 0x02, 0x00, 0xff },
                    new byte[] { 0x80, 0xb0, 0x0a, 0x72, 0x02, 0x00, 0xff },
                    new byte[] { 0x80, 0xb0, 0x0b, 0x71, 0x02, 0x00, 0xff },
                    new byte[] { 0x80, 0xb0, 0x0c, 0x70, 0x02, 0x00, 0xff },
                    new byte[] { 0x80, 0xb0, 0x0d, 0x6f, 0x02, 0x00, 0xff },
                    new byte[] { 0x80, 0xb0, 0x0e, 0x6e, 0x02, 0x00, 0xff },
                    new byte[] { 0x80, 0xb0, 0x0f, 0x6d, 0x02, 0x00, 0xff },
                    new byte[] { 0x80, 0xb0, 0x10, 0x6c, 0x02, 0x00, 0xff },
                    new byte[] { 0x80, 0xb0, 0x11, 0x6b, 0x02, 0x00, 0xff },
                    new byte[] { 0x80, 0xb0, 0x12, 0x6a, 0x02, 0x00, 0xff },
                    new byte[] { 0x80, 0xb0, 0x13, 0x69, 0x02, 0x00, 0xff },
                    new byte[] { 0x80, 0xb0, 0x14, 0x68, 0x02, 0x00, 0xff }
                };
            }
        }

        // Command Select
        public byte[] Select(byte[] command)
        {
            // Builds a five-byte header whose last byte is the length of command, then appends
            // command. The eight-byte applet identifier gives 13 bytes in total, and because the
            // length is cast to a byte, it only holds lengths up to 255.
            byte[] select = new byte[] { 0x00, 0xa4, 0x04, 0x00, (byte)command.Length };
            // Concat produces a new array, so neither the header nor the caller's array is
            // changed.
            return select.Concat(command).ToArray();
        }

        // Command Get Response
        public abstract byte[] GetResponse();
    }
}
