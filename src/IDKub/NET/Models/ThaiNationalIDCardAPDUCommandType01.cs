/*
 * Get-response variant whose final byte is 0x01. Its other bytes match Type02.
 */
namespace solbeto.IDKub.NET.Models
{
    public class ThaiNationalIDCardAPDUCommandType01 : ThaiNationalIDCardAPDUCommand
    {
        // Command Get Response
        public override byte[] GetResponse()
        {
            return new byte[] { 0x00, 0xc0, 0x00, 0x01 };
        }
    }
}
