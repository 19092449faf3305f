/*
 * Frames JSON for the terminal and checks frames coming back. Each frame is STX (0x02), the ASCII
 * payload, the first four bytes of the payload's SHA-1 hash, then ETX (0x03). PackJson builds that
 * layout and isVerifyCheckSum checks the same layout, so the two must change together. One shared
 * instance is created lazily on first use of Instance.
 */
using System;
using System.Security.Cryptography;

namespace solbeto.EDCLib.Services
{
	public class KTCHelper
	{

		private static readonly Lazy<KTCHelper> lazy =
				new Lazy<KTCHelper>(() => new KTCHelper());

		public static KTCHelper Instance { get { return lazy.Value; } }

		private const int STX_SIZE = 1;
		private const int ETX_SIZE = 1;
		private const int CHECK_SUM_SIZE = 4;

		/// <summary>
		/// คำนวณค่า SHA1 ของ data
		/// </summary>
		/// <param name="data">data ที่ต้องการคำนวณค่า hash</param>
		/// <param name="index">เริ่มต้นที่ index ที่เท่าไร</param>
		/// <param name="length">ความยาวของข้อมูล</param>
		public byte[] Sha1(byte[] data, int index, int length)
		{
			// The slice is copied into its own array before hashing, so index + length must lie
			// within data or Array.Copy throws.
			using (SHA1Managed sha1 = new SHA1Managed())
			{
				var valueHash = new byte[length];
				Array.Copy(
						sourceArray: data,
						sourceIndex: index,
						destinationArray: valueHash,
						destinationIndex: 0,
						length: length
				);
				return sha1.ComputeHash(valueHash);
			}
		}

		/// <summary>
		/// แพ็ค Json สำหรับส่งไปยัง EDC
		/// </summary>
		/// <param name="jString">Json</param>
		public byte[] PackJson(string jString)
		{
			int size = STX_SIZE + CHECK_SUM_SIZE + ETX_SIZE;
			// jString.Length is used as the byte count, which matches because ASCII encoding gives
			// one byte per character. For example, "{}" gives 2 + 6 = 8 bytes: STX at 0, payload
			// at 1–2, checksum at 3–6 and ETX at 7.
			var bytes = new byte[jString.Length + size];
			//set stx
			bytes[0] = 0x2; //start stx '02'

			Array.Copy(
					sourceArray: System.Text.Encoding.ASCII.GetBytes(jString),
					sourceIndex: 0,
					destinationArray: bytes,
					destinationIndex: 1,//for json after stx
					length: jString.Length
			);

			//set checksum
			Array.Copy(
					sourceArray: Sha1(
							data: bytes,
							index: 1, //for json after stx
							length: jString.Length
					),
					sourceIndex: 0,
					destinationArray: bytes,
					destinationIndex: bytes.Length - (CHECK_SUM_SIZE + ETX_SIZE),
					length: CHECK_SUM_SIZE
			);

			//set etx
			bytes[bytes.Length - 1] = 0x3;
			return bytes;
		}

		/// <summary>
		/// ตรวจสอบ data ว่าถูกต้องไหม
		/// </summary>
		public bool isVerifyCheckSum(byte[] results)
		{
			// Six bytes is the smallest frame, STX plus four checksum bytes plus ETX with an empty
			// payload; anything shorter cannot hold the layout.
			if (results.Length < 6)
			{
				return false;
			}

			bool startCheck = results[0] == 0x2;
			bool endCheck = results[results.Length - 1] == 0x3;

			byte[] sha1DataFromResponse = new byte[CHECK_SUM_SIZE];
			// The checksum sits just before ETX, so it starts five bytes from the end.
			Array.Copy(
					sourceArray: results,
					sourceIndex: results.Length - 5,
					destinationArray: sha1DataFromResponse,
					destinationIndex: 0,
					length: 4
			);

			int dataSize = results.Length - STX_SIZE - ETX_SIZE - CHECK_SUM_SIZE;
			byte[] realData = new byte[dataSize];
			Array.Copy(
					sourceArray: results,
					sourceIndex: 1,                  //data start at index 1
					destinationArray: realData,
					destinationIndex: 0,
					length: dataSize
			);

			byte[] sha1FromResult = this.Sha1(realData, 0, dataSize);
			bool checkSumVerify = true;

			// Compares all four bytes with no early exit; a single mismatch clears the flag.
			for (int i = 0; i < sha1DataFromResponse.Length; i++)
			{
				bool isSameEach = sha1DataFromResponse[i] == sha1FromResult[i];
				if (!isSameEach)
				{
					checkSumVerify = false;
				}
			}

			// The frame passes only if the start marker, end marker and checksum all match.
			bool isCorrect = startCheck && checkSumVerify && endCheck;
			return isCorrect;
		}
	}
}
