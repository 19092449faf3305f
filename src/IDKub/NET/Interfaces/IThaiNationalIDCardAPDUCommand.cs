namespace solbeto.IDKub.NET.Interfaces
{
    /// <summary>
    /// Command definitions for Thai national ID card
    /// </summary>
    public interface IThaiNationalIDCardAPDUCommand
    {
        /// <summary>
        /// Listed apart from the card-data commands, as its note says; it does not read a card
        /// field itself.
        /// </summary>
        byte[] GetResponse(); //Not APDU Command

        /// <summary>
        /// command to select the Ministry of Interior Application
        /// </summary>
        byte[] Select(byte[] command);

        /// <summary>
        /// Get the Thai national ID card Select Applet Command
        /// </summary>
        byte[] MinistryOfInteriorAppletCommand { get; }

        /// <summary>
        /// Get the Thai national ID card Constant Command to read data
        /// </summary>
        byte[] CitizenIDCommand { get; }

        byte[] PersonalInfoCommand { get; }
        byte[] AddressInfoCommand { get; }

        byte[] CardIssueCodeCommand { get; }

        byte[] CardIssueExpireCommand { get; }

        byte[] CardIssuerCommand { get; }

        /// <summary>
        /// Get the Thai national ID card Constant Command to read data
        /// </summary>
        byte[][] PhotoCommand { get; }
    }
}
