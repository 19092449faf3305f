/*
 * Internal get-response variant whose final byte is 0x00, otherwise the same as Type01's command.
 */
namespace solbeto.IDKub.NET.Models
{
   internal class ThaiNationalIDCardAPDUCommandType02 : ThaiNationalIDCardAPDUCommand
    {
        // Command Get Response
        public override byte[] GetResponse()
        {
            return new byte[] { 0x00, 0xc0, 0x00, 0x00 };
        }
    }
}
