using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using PCSC;
using solbeto.IDKub.NET.Interfaces;
using solbeto.IDKub.NET.Models;

namespace solbeto.IDKub.NET
{
    /// <summary>
    /// Reads a Thai national ID card through PC/SC: selects the Ministry of Interior applet, then
    /// reads each field with its APDU command and a GET RESPONSE for the data.
    /// </summary>
    public class ThaiNationalIDCardReader
    {
        // Text on the card is TIS-620 (Windows code page 874).
        private const int ThaiCodePage = 874;

        private ISCardContext _context;
        /// <summary>
        /// _context and _reader live only during one ReadCard and are null otherwise.
        /// </summary>
        private SCardReader _reader;
        private IThaiNationalIDCardAPDUCommand _apdu;

        static ThaiNationalIDCardReader()
        {
            // .NET only knows code page 874 once this provider is registered. Without it,
            // GetEncoding(874) throws.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Reads the card in the named reader (the first reader when none is named). The photo comes
        /// as base64 JPEG in Photo; photoFormat "bitmap" also gives it as PhotoBitmapImage.
        /// </summary>
        public async Task<PersonalPhoto> GetPersonalPhotoAsync(string readerName = null, string photoFormat = null)
        {
            // Card I/O runs off the caller's thread. The reader is opened and closed inside that
            // call.
            var (personal, photoBytes) = await Task.Run(() => ReadCard(readerName));

            var personalPhoto = new PersonalPhoto(personal)
            {
                IssueCode = personal.IssueCode,
                Photo = Convert.ToBase64String(photoBytes)
            };
            if ("bitmap".Equals(photoFormat, StringComparison.OrdinalIgnoreCase))
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the image does not depend on
                // the stream afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(photoBytes);
                image.EndInit();
                // Frozen so the image can be used from threads other than the one that created it.
                image.Freeze();
                personalPhoto.PhotoBitmapImage = image;
            }
            return personalPhoto;
        }

        /// <summary>
        /// Lets go of the card and the reader.
        /// </summary>
        public void Close()
        {
            if (_reader != null)
            {
                // Leave keeps the card powered and as it is for the next connection.
                _reader.Disconnect(SCardReaderDisposition.Leave);
                _reader.Dispose();
                _reader = null;
            }
            if (_context != null)
            {
                _context.Dispose();
                _context = null;
            }
        }

        private (Personal personal, byte[] photo) ReadCard(string readerName)
        {
            try
            {
                Open(readerName);

                var personal = new Personal();
                personal.CitizenID = ReadText(_apdu.CitizenIDCommand);

                byte[] info = SendCommand(_apdu.PersonalInfoCommand);
                // The personal info block is laid out by offset: Thai name 0-99, English name
                // 100-199, birth date 200-207, sex 208.
                personal.ThaiPersonalInfo = new PersonalInfo(DecodeText(info, 0, 100));
                personal.EnglishPersonalInfo = new PersonalInfo(DecodeText(info, 100, 100));
                string birth = DecodeText(info, 200, 8);
                personal.DateOfBirth = ParseCardDate(birth, out string birthOptional);
                personal.DateOfBirthOptional = birthOptional;
                personal.Sex = DecodeText(info, 208, 1);

                personal.AddressInfo = new AddressInfo(ReadText(_apdu.AddressInfoCommand));
                personal.IssueCode = ReadText(_apdu.CardIssueCodeCommand);

                byte[] dates = SendCommand(_apdu.CardIssueExpireCommand);
                personal.IssueDate = ParseCardDate(DecodeText(dates, 0, 8), out string issueOptional);
                personal.IssueDateOptional = issueOptional;
                personal.ExpireDate = ParseCardDate(DecodeText(dates, 8, 8), out string expireOptional);
                personal.ExpireDateOptional = expireOptional;

                personal.Issuer = ReadText(_apdu.CardIssuerCommand);

                // The photo comes in several chunks, one command each, joined in order into one
                // JPEG.
                var photo = new List<byte>();
                foreach (byte[] command in _apdu.PhotoCommand)
                {
                    photo.AddRange(SendCommand(command));
                }
                return (personal, photo.ToArray());
            }
            finally
            {
                // Released even when a read throws, so a failed read does not hold the reader.
                Close();
            }
        }

        private void Open(string readerName)
        {
            // Any connection left from an earlier read is released before a new one is made.
            Close();
            _context = ContextFactory.Instance.Establish(SCardScope.System);
            // With no name given, the first reader the system lists is used.
            string name = readerName ?? _context.GetReaders().FirstOrDefault();
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new Exception("No smart card reader found");
            }

            _reader = new SCardReader(_context);
            // Shared mode lets other applications use the reader at the same time.
            SCardError error = _reader.Connect(name, SCardShareMode.Shared, SCardProtocol.Any);
            if (error != SCardError.Success)
            {
                throw new Exception("Cannot connect to the card: " + error);
            }

            error = _reader.Status(out _, out _, out _, out byte[] atr);
            if (error != SCardError.Success)
            {
                throw new Exception("Cannot read the card: " + error);
            }
            // Cards whose answer-to-reset starts 3B 67 take GET RESPONSE with P2 = 01.
            _apdu = atr.Length > 1 && atr[0] == 0x3B && atr[1] == 0x67
                ? (IThaiNationalIDCardAPDUCommand)new ThaiNationalIDCardAPDUCommandType01()
                : new ThaiNationalIDCardAPDUCommandType02();

            byte[] response = Transmit(_apdu.Select(_apdu.MinistryOfInteriorAppletCommand));
            // The status word's first byte must be 61 (more data waiting) or 90 (success) for the
            // applet to be present.
            if (response.Length < 2 || (response[response.Length - 2] != 0x61 && response[response.Length - 2] != 0x90))
            {
                throw new Exception("SmartCard not support");
            }
        }

        private string ReadText(byte[] command)
        {
            byte[] data = SendCommand(command);
            return DecodeText(data, 0, data.Length);
        }

        /// <summary>
        /// Sends a read command, then GET RESPONSE for as many bytes as the command asks (its last
        /// byte); gives the data without the status word.
        /// </summary>
        private byte[] SendCommand(byte[] command)
        {
            Transmit(command);
            // GET RESPONSE asks for Le bytes, taken from the read command's last byte, so each
            // command sets how much data comes back.
            byte[] getResponse = _apdu.GetResponse().Concat(new[] { command[command.Length - 1] }).ToArray();
            byte[] response = Transmit(getResponse);
            if (response.Length < 2)
            {
                throw new Exception("Cannot read the card");
            }
            // The last two bytes are the status word, e.g. 90 00.
            return response.Take(response.Length - 2).ToArray();
        }

        private byte[] Transmit(byte[] command)
        {
            // 258 bytes hold a full short response: up to 256 data bytes plus the two status
            // bytes.
            byte[] receive = new byte[258];
            SCardError error = _reader.Transmit(SCardPCI.GetPci(_reader.ActiveProtocol), command, ref receive);
            if (error != SCardError.Success)
            {
                throw new Exception("Cannot read the card: " + error);
            }
            return receive;
        }

        private static string DecodeText(byte[] data, int offset, int length)
        {
            // An offset past the data gives empty text instead of throwing, so a short reply
            // yields blank fields.
            if (offset >= data.Length) return "";
            length = Math.Min(length, data.Length - offset);
            // Fields are padded with NULs or spaces, which are trimmed off.
            return Encoding.GetEncoding(ThaiCodePage).GetString(data, offset, length).TrimEnd('\0', ' ').Trim();
        }

        /// <summary>
        /// A card date, yyyyMMdd in the Buddhist era. A day or month of 00 (unknown) is read as 1
        /// and the card's text is kept in optional; 9999 (no expiry) gives DateTime.MaxValue's date.
        /// </summary>
        private static DateTime ParseCardDate(string text, out string optional)
        {
            optional = null;
            if (text.Length < 8 || !int.TryParse(text.Substring(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out int year)
                || !int.TryParse(text.Substring(4, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int month)
                || !int.TryParse(text.Substring(6, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int day))
            {
                optional = text;
                // Text that is not eight digits gives DateTime.MinValue, with the raw text in
                // optional.
                return DateTime.MinValue;
            }
            if (year == 9999)
            {
                optional = text;
                // 9999 is checked before the era conversion, which would otherwise give year 9456.
                return DateTime.MaxValue.Date;
            }
            if (month == 0 || day == 0)
            {
                optional = text;
            }
            // Buddhist-era year minus 543. "25400315" gives 15 March 1997, and "25400000" gives 1
            // January 1997 with the text kept in optional.
            return new DateTime(year - 543, Math.Max(month, 1), Math.Max(day, 1));
        }
    }
}
