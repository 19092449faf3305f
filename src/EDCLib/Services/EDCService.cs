using Microsoft.VisualBasic;
using RJCP.IO.Ports;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using solbeto.EDCLib.Helper;
using solbeto.EDCLib.Model;
using solbeto.EDCLib.Model.Enum;
using solbeto.Extensions;

namespace solbeto.EDCLib.Services
{
	/// <summary>
	/// บริการ Serial port และ WIFI
	/// </summary>
	public class EDCService
	{
		/// <summary>
		/// ตัวแปร serialPort
		/// </summary>
		private SerialPortStream _kbankSerialPort;
		private SerialPortStream _ktcSerialPort;
		
		// WIFI Setting for KBANK
		private bool _kbankIsWifiMode = false;
		/// <summary>
		/// Wi-Fi mode applies to KBANK only; KTC always goes through its serial port.
		/// </summary>
		private string _kbankWifiIpAddress = null;
		private int _kbankWifiPort = 4001; // Default port for KBANK WIFI
		/// <summary>
		/// Advanced on every Wi-Fi send and on Close. A background transaction whose number is no
		/// longer current drops its callbacks, result and exceptions.
		/// </summary>
		private int _kbankWifiGeneration = 0;

		/// <summary>
		/// The instance is created on first access to Instance, and Lazy's default mode makes that
		/// creation thread-safe.
		/// </summary>
		private static readonly Lazy<EDCService> lazy =
			new Lazy<EDCService>(() => new EDCService());

		/// <summary>
		/// บริการ EDC
		/// </summary>
		public static EDCService Instance { get { return lazy.Value; } }

		/// <summary>
		/// สถานการณ์การส่งคำสั่ง
		/// </summary>
		public event Action<bool, ProviderType> SendCommandSuccessEvent = null;

		/// <summary>
		/// สถานการณ์การยกเลิกการสื่อสาร
		/// </summary>
		public event Action<bool, ProviderType> CommunicationCancelEvent = null;

		/// <summary>
		/// รับข้อมูลจากการตอบกลับ
		/// </summary>
		public event Action<EDCDataReceived> DataReceived = null;

		/// <summary>
		/// ข้อมูลดิบที่ได้รับ
		/// </summary>
		public event Action<string, ProviderType> RawDataReceived = null;

		/// <summary>
		/// พบข้อผิดพลาด
		/// </summary>
		public event Action<string> ErrorReceived = null;

		/// <summary>
		/// 0x15 NAK = EDC busy (โอนอยู่ / จอ EDC ค้าง) — ไม่ใช่ transaction error ให้ caller แสดง "อุปกรณ์กำลังทำธุรกรรม..." แทน DANGER
		/// </summary>
		public event Action<string, ProviderType> EDCBusyReceived = null;

		/// <summary>
		/// ตรวจพบ Exceptions
		/// </summary>
		public event Action<Exception> ExceptionEvent = null;

		// KBANK: เก็บไบต์ที่ทยอยมาจาก serial event จนจบ frame (STX .. FS ETX LRC) ค่อยประมวลผลทีเดียว — กัน frame ที่ segment แตก RJCP แจ้ง event หลายครั้ง
		private List<byte> _kbankReceiveBuffer = new List<byte>();
		private readonly object _kbankBufferLock = new object();

		// KTC: bytes from serial events ACCUMULATE until a full frame is assembled.
		// KTC responses may arrive fragmented across multiple RJCP event callbacks —
		// processing each chunk separately would forward partial data as if complete.
		private List<byte> _ktcReceiveBuffer = new List<byte>();
		private readonly object _ktcBufferLock = new object();

		/// <summary>
		/// EDC Service construction
		/// </summary>
		public EDCService() { }

		/// <summary>
		/// เช็คสถานการณ์การเปิดของ serialport
		/// </summary>
		/// <returns>True/False</returns>
		public bool isOpen()
		{
			return isOpen(ProviderType.KBANK) || isOpen(ProviderType.KTC);
		}

		public bool isOpen(ProviderType providerType)
		{
			if (providerType == ProviderType.KBANK)
			{
				// In Wi-Fi mode "open" means only that an address is set. No connection is
				// checked, because each transaction opens its own.
				if (_kbankIsWifiMode) return !string.IsNullOrWhiteSpace(_kbankWifiIpAddress);
				return _kbankSerialPort != null && _kbankSerialPort.IsOpen;
			}
			else
			{
				return _ktcSerialPort != null && _ktcSerialPort.IsOpen;
			}
		}

		public void ConfigureKbankWifi(string ipAddress, int port = 4001)
		{
			// Closing first drops any serial port, idle Wi-Fi connection and buffered bytes, and
			// advances the generation. Close also clears the Wi-Fi flag and address, so the
			// assignments below must come after it.
			Close(ProviderType.KBANK);

			_kbankIsWifiMode = true;
			_kbankWifiIpAddress = ipAddress;
			_kbankWifiPort = port;
			// Wi-Fi mode opens one session per transaction, so no persistent serial connection needs to be primed here.
		}

		/// <summary>
		/// connect Serial Port
		/// </summary>
		/// <param name="portName"></param>
		/// <param name="baudrate"></param>
		/// <param name="providerType"></param>
		public void Connect(string portName, int baudrate, ProviderType providerType)
		{
			// Failures such as a missing or busy port go to ExceptionEvent instead of being
			// thrown. The field may then hold a port that never opened, and isOpen reports false.
			try
			{
				// Close and clear options
				Close(providerType);

				if (providerType == ProviderType.KBANK)
				{
					// Prepare serial profiles KBANK
					_kbankSerialPort = new SerialPortStream(portName, baudrate, 8, Parity.None, StopBits.One);
					_kbankSerialPort.DataReceived += KbankSerialPort_DataReceived;
					_kbankSerialPort.ErrorReceived += _serialPort_ErrorReceived;

					// Open
					_kbankSerialPort.Open();
				}
				else
				{
					// Prepare serial profiles KTC
					_ktcSerialPort = new SerialPortStream(portName, baudrate, 8, Parity.None, StopBits.One);
					_ktcSerialPort.DataReceived += KtcSerialPort_DataReceived;
					_ktcSerialPort.ErrorReceived += _serialPort_ErrorReceived;

					// Open
					_ktcSerialPort.Open();
				}
			}
			catch (Exception e)
			{
				ExceptionEvent?.Invoke(e);
			}
		}

		/// <summary>
		/// ฟังก์ชันการรับข้อมูลจาก Event DataReceived – KBANK
		/// ─────────────────────────────────────────────────────
		/// การจัดการ Byte ควบคุม (CTRL Bytes) ในระดับ Interface:
		///   • 0x06 ACK  / 0x15 NAK / 0x0000 Abort → ประมวลผลทันที
		///   • STX … FS ETX LRC (Full Frame)        → สะสมใน _kbankReceiveBuffer
		///                                            → ProcessKbankBuffer() เมื่อครบ
		///   • Byte อื่น ๆ (partial / noise)         → คง Buffer ไว้รอ
		/// </summary>
		private void KbankSerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			try
			{
				if (_kbankSerialPort != null && _kbankSerialPort.IsOpen)
				{
					// BytesToRead is sampled once. Bytes that arrive later raise another event and
					// are read then.
					byte[] inputBuffer = new byte[_kbankSerialPort.BytesToRead];
					_kbankSerialPort.Read(inputBuffer, 0, inputBuffer.Length);

					// The control checks below match only when this one read holds exactly those
					// bytes. An ACK read together with frame bytes is appended to the frame buffer
					// instead.
					string hexString = EDCHelper.Instance.ByteArrayToHexString(inputBuffer);

					// ──────────────────────────────────────────────────────
					// [Step 1] Raw event — แจ้ง UI แบบ Real-time ก่อนประมวลผล
					// ──────────────────────────────────────────────────────
					RawDataReceived?.Invoke(hexString, ProviderType.KBANK);

				   // ──────────────────────────────────────────────────────────────
					// [Step 2] ควบคุม Control Bytes ในระดับ Interface
					// ──────────────────────────────────────────────────────────────

					if (hexString.Equals("06"))
					{
						// ACK – EDC รับคำสั่งแล้ว
						SendCommandSuccessEvent?.Invoke(true, ProviderType.KBANK);
					}
					else if (hexString.Equals("15"))
					{
						// NAK – EDC ยุ่ง (เครื่อง EDC กำลังค้าง/โอนอยู่) — EVENT แยก ไม่ใช่ Error เพราะ transaction ยังไม่เริ่ม ไม่ใช่ทำผิด
						EDCBusyReceived?.Invoke("EDCBusyAtTheMoment".Translate(), ProviderType.KBANK);
					}
					else if (hexString.Equals("0000"))
					{
						// Abort – ยกเลิก Communication
						CommunicationCancelEvent?.Invoke(true, ProviderType.KBANK);
					}
					else
					{
						// ──────────────────────────────────────────────────
						// [Step 3] Full-Frame Accumulation & Extraction
						// STX … FS ETX LRC ครบแล้วส่งต่อ
						// ยังไม่ครบ → คง Buffer ไว้รอ
						// ──────────────────────────────────────────────────
						lock (_kbankBufferLock)
						{
							// The lock serialises this scan with Close and with any overlapping
							// receive event.
							_kbankReceiveBuffer.AddRange(inputBuffer);
							ProcessKbankBuffer();
						}
					}
				}
			}
			catch (Exception ex)
			{
				ExceptionEvent?.Invoke(ex);
			}
		}

		/// <summary>
		/// ฟังก์ชันการรับข้อมูลจาก Event DataReceived – KTC
		/// ประมวลผล DataReceived Event สำหรับ Provider KTC
		/// Byte ที่รับเข้ามาจะแบ่งหมวดหมู่สำหรับการตอบกลับภายนอก ดังนี้
		/// - 0x06 = ACK หรือ 0x15 = NAK
		///   ใช้ตอบยืนยัน ว่ารับคำสั่งแล้ว หรือ ปฏิเสธการรับคำสั่งมาจาก Host
		/// - 0x0000 = CommunicationCancel
		///   เครื่อง EDC ยกเลิกการสื่อสาร
		/// - อื่น ๆ
		///   ข้อมูลที่จะใช้ตอบกลับ
		/// </summary>
		private void KtcSerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			try
			{
				if (_ktcSerialPort != null && _ktcSerialPort.IsOpen)
				{
					byte[] inputBuffer = new byte[_ktcSerialPort.BytesToRead];

					_ktcSerialPort.Read(inputBuffer, 0, inputBuffer.Length);

					string hexString = EDCHelper.Instance.ByteArrayToHexString(inputBuffer);

					// ── KTC Raw: fires ก่อน filter — ใช้ log / UI raw event ──
					RawDataReceived?.Invoke(hexString, ProviderType.KTC);

				   // จัดการเมื่อ รับ ACK, NAK และ CommunicationCancel
					if (hexString.Equals("06"))
					{
						// Recv. ACK
						SendCommandSuccessEvent?.Invoke(true, ProviderType.KTC);
					}
					else if (hexString.Equals("15"))
					{
						// Recv. NAK - EDC busy (โอนอยู่ / จอ EDC ค้าง) แยก event ไม่ใช่ Error
						EDCBusyReceived?.Invoke("EDCBusyAtTheMoment".Translate(), ProviderType.KTC);
					}
					else if (hexString.Equals("0000"))
					{
						// Recv. CommunicationCancel
						CommunicationCancelEvent?.Invoke(true, ProviderType.KTC);
					}
					else
					{
						// Accumulate + process: STX...0x7d...ETX ครบแล้วค่อย DataReceived ก้อนเดียว (กัน fragment)
						lock (_ktcBufferLock)
						{
							// One read may complete several frames, so the scan loops until no
							// full frame remains.
							_ktcReceiveBuffer.AddRange(inputBuffer);
							ProcessKtcBuffer();
						}
					}
				}
			}
			catch (Exception ex)
			{
				ExceptionEvent?.Invoke(ex);
			}
		}

		/// <summary>
		/// วน scan _ktcReceiveBuffer หาเฟรม KTC (STX...0x7d...ETX) แล้ว DataReceived ทีละเฟรม
		/// </summary>
		private void ProcessKtcBuffer()
		{
			const byte STX = 0x02;
			const byte ETX = 0x03;

			while (true)
			{
				if (_ktcReceiveBuffer.Count == 0)
				{
					break;
				}

				// หา STX
				int startPos = -1;
				for (int i = 0; i < _ktcReceiveBuffer.Count; i++)
				{
					if (_ktcReceiveBuffer[i] == STX)
					{
						startPos = i;
						break;
					}
				}
				if (startPos == -1)
				{
					// ไม่มี STX เลยในบัฟเฟอร์ = ขยะ ทิ้งให้หมด
					_ktcReceiveBuffer.Clear();
					break;
				}

				// ทิ้งขยะก่อน STX ทั้งหมด เหลือ buffer เริ่มที่ STX เสมอ
				if (startPos > 0)
				{
					// From here on the buffer always starts with STX.
					_ktcReceiveBuffer.RemoveRange(0, startPos);
				}

				// ยังมีข้อมูลไม่พอ → รอ byte เพิ่ม
				if (_ktcReceiveBuffer.Count < 8)
				{
					break;
				}

				// หา ETX ที่อยู่ 5 byte หลัง 0x7d
				int etxPos = -1;
				// A frame ends at the first 0x7d that has ETX exactly five bytes later. For
				// example, 0x7d at index 10 and ETX at 15 gives a 16-byte frame, indexes 0..15.
				// Buffers under 8 bytes are not scanned at all.
				for (int i = 1; i < _ktcReceiveBuffer.Count - 5; i++)
				{
					if (_ktcReceiveBuffer[i] == 0x7d && (i + 5) < _ktcReceiveBuffer.Count && _ktcReceiveBuffer[i + 5] == ETX)
					{
						etxPos = i + 5;
						break;
					}
				}
				if (etxPos == -1)
				{
					// เฟรมยังไม่สมบูรณ์ รอ byte ที่เหลือ (buffer คง STX ไว้รอรวม)
					break;
				}

				// เฟรมครบแล้ว → ก้อนเดียว
				var frameBytes = _ktcReceiveBuffer.GetRange(0, etxPos + 1).ToArray();
				string frameHex = EDCHelper.Instance.ByteArrayToHexString(frameBytes);

				if (DataReceived != null)
				{
					DataReceived.Invoke(new EDCDataReceived()
					{
						hexString = frameHex,
						bytes = frameBytes,
						provider = ProviderType.KTC
					});
				}
				else
				{
					// ไม่มีคนฟัง (transaction ปิดไปแล้ว): ยัง ACK เอง เพื่อไม่ให้ EDC ค้าง
					SendData("06", ProviderType.KTC);
					// Logging failures are swallowed so they cannot abort frame processing.
					try { Log.Warning("[EDC KTC] Frame received with no listener => auto ACK, Hex: {Hex}", frameHex); } catch { }
				}

				// กินเฉพาะเฟรมนี้ออก แล้ววนต่อ
				_ktcReceiveBuffer.RemoveRange(0, etxPos + 1);
			}
		}

		/// <summary>
		/// Scan _kbankReceiveBuffer for a complete KBANK frame (STX … FS ETX LRC) and,
		/// if found, invoke DataReceived with the buffered bytes then clear the buffer.
		/// </summary>
		private void ProcessKbankBuffer()
		{
			// KBANK byte control for ACK / NAK / CommunicationCancel already happens above in KbankSerialPort_DataReceived.
			// KBANK works sequentially 1:1, so resetting the buffer on completion is safe.
			while (true)
			{
				if (_kbankReceiveBuffer.Count == 0)
				{
					break;
				}

				// หาชุดข้อมูลเริ่มต้นด้วย STX
				int startPos = _kbankReceiveBuffer.FindIndex(b => b == 0x02);
				if (startPos == -1)
				{
					// ไม่มี STX เลยในบัฟเฟอร์
					break;
				}

				// หาสัญญาณปิดท้าย FS (0x1C) ตามด้วย ETX (0x03)
				int etxPos = -1;
				// FS is searched only after STX, and the loop stops one byte short of the end so i
				// + 1 stays in range.
				for (int i = startPos + 1; i < _kbankReceiveBuffer.Count - 1; i++)
				{
					if (_kbankReceiveBuffer[i] == 0x1C && _kbankReceiveBuffer[i + 1] == 0x03)
					{
						etxPos = i + 1; // เก็บตำแหน่งของ ETX
						break;
					}
				}

				// A complete frame needs one more byte after ETX for the LRC. For example, FS at
				// 20 and ETX at 21 need at least 23 bytes buffered.
				if (etxPos == -1 || _kbankReceiveBuffer.Count < etxPos + 2)
				{
					// ข้อมูลยังไม่ครบทั้ง ETX + LRC (เก็บรอใน Buffer)
					break;
				}

				// The whole buffer is delivered, including any bytes before STX or after the LRC,
				// and is then cleared. This relies on one response at a time.
				byte[] loadBuffer = _kbankReceiveBuffer.ToArray();

				String hexString = EDCHelper.Instance.ByteArrayToHexString(loadBuffer);

				DataReceived?.Invoke(new EDCDataReceived()
				{
					hexString = hexString,
					bytes = loadBuffer,
					provider = ProviderType.KBANK
				});

				// Frame สมบูรณ์และเรียก DataReceived แล้ว จึง Clear buffer เพื่อเริ่มฟัง Frame ต่อไป
				_kbankReceiveBuffer.Clear();
			}
		}

		/// <summary>
		/// ข้อผิดพลาดการส่ง response จาก Host
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void _serialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
		{
			// Both ports share this handler, so the message does not say which provider raised it.
			ErrorReceived?.Invoke($"{e.EventType}");
		}

		/// <summary>
		/// ส่งคำสั่งไปยัง EDC
		/// </summary>
		/// <param name="payload"></param>
		/// <param name="providerType"></param>
		public void SendData(string payload, ProviderType providerType)
		{
			try
			{
				if (providerType == ProviderType.KBANK && _kbankIsWifiMode)
				{
					SendDataKbankWifi(payload);
				}
				else
				{
					var serialPort = providerType == ProviderType.KBANK ? _kbankSerialPort : _ktcSerialPort;

					// With no open port the payload is dropped and no event is raised.
					if (serialPort != null && serialPort.IsOpen)
					{
						// The payload is a hex string, e.g. "06" becomes the single byte 0x06.
						var command = EDCHelper.Instance.HexStringToByteArray(payload);
						serialPort.Write(command, 0, command.Length);
					}
				}
			}
			catch (Exception ex)
			{
				ExceptionEvent?.Invoke(ex);
			}
		}

		private void SendDataKbankWifi(string payload)
		{
			// No need to send raw 0x06 since Wi-Fi handles session by session. Unlike Serial, which has a continuous connection.
			if (payload.Equals("06", StringComparison.OrdinalIgnoreCase)) return;

			// The transaction code is read from hex characters 30 to 33, so shorter payloads are
			// rejected here.
			if (string.IsNullOrWhiteSpace(_kbankWifiIpAddress) || payload.Length < 34)
			{
				ErrorReceived?.Invoke("EDC WIFI is not configured with an IP address");
				return;
			}

			// Extract the 4-character transaction code from the payload.
			string transactionCode = EDCHelper.Instance.HexStringToAscii(payload.Substring(30, 4));

			// Capture the configuration before handing the work to a background task.
			var ipAddress = _kbankWifiIpAddress;
			var port = _kbankWifiPort;

			// KBANK V2.2: before sending this NEW request, drop the previous persistent connection
			// only if it is IDLE. If the previous transaction is still actively in flight,
			// the new request is skipped so the old transaction's result is not lost.
			var abortOutcome = EDCWifiHelper.Instance.AbortIdleConnections();
			if (abortOutcome == EDCWifiAbortOutcome.BusyWithLiveTransaction)
			{
				// Another transaction is live — skip this new request to prevent concurrent socket access.
				try { Log.Warning("[EDCWifi] Skipped new request (code {TransactionCode}) — a live transaction is still in flight", transactionCode); } catch { }
				return;
			}

			// The generation is taken before the task starts, so a later send or Close makes this
			// task stale.
			int generation = Interlocked.Increment(ref _kbankWifiGeneration);
			bool abortedPrevious = abortOutcome == EDCWifiAbortOutcome.Aborted;

			// Run the network round-trip on a background task so a slow/unreachable
			// EDC terminal cannot freeze the caller.
			Task.Run(() =>
			{
				// Fire-and-forget: results come back only through the events, raised on a
				// thread-pool thread, so UI handlers must marshal to their dispatcher.
				RunKbankWifiTransaction(payload, transactionCode, ipAddress, port, generation, abortedPrevious);
			});
		}

		private bool IsCurrentKbankWifiGeneration(int generation)
		{
			// The volatile read pairs with the Interlocked increments made on other threads.
			return generation == Volatile.Read(ref _kbankWifiGeneration);
		}

		/// <summary>
		/// Runs one KBANK Wi-Fi request/response transaction on a background task.
		/// Raises the same callbacks the serial path uses so existing consumers work unchanged.
		/// </summary>
		private void RunKbankWifiTransaction(string innerCommandHex, string transactionCode, string ipAddress, int port, int generation, bool abortedPrevious)
		{
			try
			{
				// KBANK V2.2: give the EDC a moment to release the previous persistent
				// connection before the new request connects. Only sleep when we
				// actually aborted a held connection.
				if (abortedPrevious)
				{
					Thread.Sleep(300);
				}

				// Read timeout = EDC_TIMEOUT_REQUEST (seconds) from settings.
				// Fallback  : 90,000 ms in case the value is missing/0/invalid.
				int readTimeoutMs = 90000;
				// For example, a setting of "60" gives 60,000 ms. "0", negative or non-numeric
				// values keep 90,000.
				if (int.TryParse(solbeto.Helper.Utility.Instance.SolveNorettings?.EDCTimeoutRequest, out int vmTimeoutSec) && vmTimeoutSec > 0)
				{
					readTimeoutMs = vmTimeoutSec * 1000;
				}

                // Connect waits up to 6 s. sendAckAfterResponse is off, and SendData drops a plain
                // "06" in Wi-Fi mode, so no ACK goes back to the terminal on this path.
                var result = EDCWifiHelper.Instance.RunTransaction(
					ipAddress, 
					port, 
					innerCommandHex, 
					transactionCode, 
					connectTimeoutMs: 6000, 
					responseTimeoutMs: readTimeoutMs, 
					onControlSignal: (controlSignal) =>
					{
						// A stale task abandoned by a new request must not relay ACK/progress
						// into the consumer (it would corrupt the new transaction's UI state).
						if (!IsCurrentKbankWifiGeneration(generation)) return;

						if (controlSignal.Equals("06"))
						{
							SendCommandSuccessEvent?.Invoke(true, ProviderType.KBANK);
							try { Log.Warning("[EDCWifi] Received: ACK"); } catch { }
						}
						else
						{
							try { Log.Warning("[EDCWifi] Received: " + controlSignal); } catch { }
						}
					});

				// A request was superseded while this transaction ran detached — its
				// result belongs to an abandoned attempt. Drop it so the stale data can
				// never reach the caller as a transaction result.
				if (!IsCurrentKbankWifiGeneration(generation))
				{
					try { Log.Warning("[EDCWifi] Dropped result of superseded request (code {TransactionCode}, success={Success})", transactionCode, result.Success); } catch { }
					return;
				}

				if (result.Success)
				{
					// This fires even if the intermediate ACK callback already did, so consumers
					// can see success twice for one request.
					SendCommandSuccessEvent?.Invoke(true, ProviderType.KBANK);
					
					// The raw event is raised before DataReceived, matching the serial path's
					// order.
					var payloadBytes = EDCHelper.Instance.HexStringToByteArray(result.DecryptedHexString);
					
					// Raw event feedback
					RawDataReceived?.Invoke(result.DecryptedHexString, ProviderType.KBANK);
					
					// Main data feedback
					DataReceived?.Invoke(new EDCDataReceived()
					{
						hexString = result.DecryptedHexString,
						bytes = payloadBytes,
						provider = ProviderType.KBANK
					});
				}
				else
				{
					// NAK (0x15) = EDC busy / transaction already in-flight on the terminal.
					// Surface this as a distinct "EDCBusyReceived" event (NOT a transaction
					// error) so the caller can show "Device is busy..." instead of an error.
					if (result.IsControlByteOnly &&
						string.Equals(result.RawControlBytes, "15", StringComparison.OrdinalIgnoreCase))
					{
						EDCBusyReceived?.Invoke("EDCBusyAtTheMoment".Translate(), ProviderType.KBANK);
					}
					else
					{
						ErrorReceived?.Invoke(result.ErrorMessage ?? "EDC WIFI transaction failed");
					}
				}
			}
			catch (Exception ex)
			{
				// Ignore exceptions raised by a transaction that was already superseded.
				if (!IsCurrentKbankWifiGeneration(generation)) return;

				ExceptionEvent?.Invoke(ex);
			}
		}

		public void Close(ProviderType providerType)
		{
			try
			{
				if (providerType == ProviderType.KBANK)
				{
					// Handlers are removed before closing so a late event cannot refill the buffer
					// cleared below.
					if (_kbankSerialPort != null)
					{
						_kbankSerialPort.DataReceived -= KbankSerialPort_DataReceived;
						_kbankSerialPort.ErrorReceived -= _serialPort_ErrorReceived;
						_kbankSerialPort.Close();
						_kbankSerialPort = null;
					}
					// Closing KBANK always leaves Wi-Fi mode. ConfigureKbankWifi must be called
					// again to use it.
					_kbankIsWifiMode = false;
					_kbankWifiIpAddress = null;

					// KBANK V2.2: dropping the KBANK EDC channel also releases any
					// idle persistent Wi-Fi connection.
					EDCWifiHelper.Instance.AbortIdleConnections();
					// Any Wi-Fi transaction still running now discards its result and exceptions.
					Interlocked.Increment(ref _kbankWifiGeneration);

					lock (_kbankBufferLock)
					{
						_kbankReceiveBuffer.Clear();
					}
				}
				else
				{
					if (_ktcSerialPort != null)
					{
						_ktcSerialPort.DataReceived -= KtcSerialPort_DataReceived;
						_ktcSerialPort.ErrorReceived -= _serialPort_ErrorReceived;
						_ktcSerialPort.Close();
						_ktcSerialPort = null;
					}
					lock (_ktcBufferLock)
					{
						_ktcReceiveBuffer.Clear();
					}
				}
			}
			catch (Exception e)
			{
				ExceptionEvent?.Invoke(e);
			}
		}

		/// <summary>
		/// Close All Provider
		/// </summary>
		public void Close()
		{
			Close(ProviderType.KBANK);
			Close(ProviderType.KTC);
		}
	}
}
