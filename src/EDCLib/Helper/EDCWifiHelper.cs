/*
 * Runs one payment-terminal transaction over TCP with an encrypted payload and keeps one cached
 * session key for the process. RunTransaction looks up the secret for ip:port. On a miss,
 * EstablishSession opens a first connection, swaps ephemeral P-256 public keys in K1/K2 fields,
 * and derives an AES-256-GCM key and IV by ECDH. SendEncryptedTransaction then opens a second
 * connection, sends the GCM-encrypted command in a PM field, reads a frame through ReadFrame,
 * acknowledges it and decrypts the reply's PM field. Each open TcpClient is listed in
 * _openConnections, so AbortIdleConnections can close the ones that have not yet received a byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using solbeto.EDCLib.Model.Enum;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace solbeto.EDCLib.Helper
{
    /// <summary>
    /// Outcome of RunTransaction. Success=true carries DecryptedHexString. A reply without STX sets
    /// IsControlByteOnly, with the raw hex in RawControlBytes. A missing reply also sets
    /// IsControlByteOnly but leaves RawControlBytes null. ConnectFailed and DecryptFailed mark
    /// which stage failed and steer the retry in RunTransaction.
    /// </summary>
    public class EDCWifiTransactionResult
    {
        public bool Success { get; set; }
        public string DecryptedHexString { get; set; }
        public bool IsControlByteOnly { get; set; }
        public string RawControlBytes { get; set; }
        public bool ConnectFailed { get; set; }
        public bool DecryptFailed { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class EDCWifiHelper
    {
        /// <summary>
        /// Lazy builds the single instance on the first access to Instance. Its default mode lets
        /// only one thread run the constructor, so all callers share one session cache and one
        /// connection list.
        /// </summary>
        private static readonly Lazy<EDCWifiHelper> lazy = new Lazy<EDCWifiHelper>(() => new EDCWifiHelper());

        // Recorded as soon as it opens, so AbortIdleConnections can close a connection that is still waiting for the device's reply.
        private class WifiConnection
        {
            public TcpClient Client;
            public string CallId;
            public string Label;

            // Whether this connection's read has received at least one byte.
            public volatile bool HasReceivedData;
        }

        public const int DefaultPort = 4001;
        /// <summary>
        /// Fixed read timeout for the K2 reply on the handshake connection. The caller's
        /// responseTimeoutMs applies only to the transaction reply.
        /// </summary>
        private const int HandshakeReadTimeoutMs = 8000;
        /// <summary>
        /// Pause between closing one connection and opening the next to the same device. It is used
        /// after each handshake and before a retry handshake.
        /// </summary>
        private const int InterConnectionDelayMs = 300;

        private const string PosPublicKeyField = "K1";
        private const string EdcPublicKeyField = "K2";
        private const string EncryptedPayloadField = "PM";
        private const string KeyExchangeRequestCode = "K1";

        /// <summary>
        /// These counts are hex characters, not bytes. ExtractFieldValue skips 42 chars (21 bytes)
        /// of header before the fields and drops 4 chars (2 bytes, the ETX and LRC) at the end.
        /// </summary>
        private const int HeaderHexLength = 42;
        private const int TrailerHexLength = 4;

        /// <summary>
        /// _sessionLock guards the three cache fields below as one unit, and _connectionLock guards
        /// _openConnections. No method holds both at once.
        /// </summary>
        private readonly object _sessionLock = new object();
        private readonly object _connectionLock = new object();
        private readonly List<WifiConnection> _openConnections = new List<WifiConnection>();
        /// <summary>
        /// Single-entry cache: only one endpoint's secret and IV are kept, so using a different
        /// ip:port replaces them.
        /// </summary>
        private string _cachedEndpoint;
        private byte[] _cachedSharedSecret;
        private byte[] _cachedIv;

        private EDCWifiHelper() { }

        public static EDCWifiHelper Instance => lazy.Value;

        public EDCWifiTransactionResult RunTransaction(
            string ipAddress, int port,
            string innerCommandHex,
            string transactionCode,
            int connectTimeoutMs, int responseTimeoutMs,
            Action<string> onControlSignal = null,
            bool completeOnControlSignal = false)
        {
            // Truncated-GUID call id correlates handshake + transaction logs.
            string callId = Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                Log("transaction START id={0} ip={1} port={2} code={3}", callId, ipAddress, port, transactionCode);

                // This is the cache key, so the same IP on another port is a separate session.
                string endpoint = ipAddress + ":" + port;
                byte[] sharedSecret, iv;
                bool fromCache = TryGetCachedSession(endpoint, out sharedSecret, out iv);
                if (fromCache)
                {
                    Log("session cache HIT id={0} endpoint={1}", callId, endpoint);
                }
                else
                {
                    Log("session cache MISS id={0} endpoint={1}", callId, endpoint);
                    // A failed handshake returns without touching the cache, so the next call
                    // tries a handshake again.
                    if (!EstablishSession(ipAddress, port, connectTimeoutMs, callId, out sharedSecret, out iv))
                    {
                        return new EDCWifiTransactionResult { Success = false, ErrorMessage = "EDC WIFI handshake failed (no K2 response)" };
                    }
                    StoreCachedSession(endpoint, sharedSecret, iv);
                    Thread.Sleep(InterConnectionDelayMs);
                }

                var txResult = SendEncryptedTransaction(ipAddress, port, sharedSecret, iv, innerCommandHex, transactionCode, connectTimeoutMs, responseTimeoutMs, callId, onControlSignal, completeOnControlSignal);

                // One retry per call when the cached session is likely stale.
                bool ackOnly = "06".Equals(txResult.RawControlBytes, StringComparison.OrdinalIgnoreCase);
                // Retry logic applies only when a cached session connected but failed. A failure
                // after a fresh handshake, or a connect failure, is returned as it is and the
                // cache is left intact.
                if (!txResult.Success && fromCache && !txResult.ConnectFailed && !ackOnly)
                {
                    InvalidateCachedSession(endpoint);

                    // Worked cases: a decrypt failure, or control bytes other than 06, trigger one
                    // re-handshake and resend. An empty read (RawControlBytes null, DecryptFailed
                    // false) only clears the cache, so the next call will handshake.
                    bool worthRetry = txResult.DecryptFailed || !string.IsNullOrEmpty(txResult.RawControlBytes);
                    if (worthRetry)
                    {
                        Log("cached session rejected, re-handshake + retry id={0}", callId);
                        Thread.Sleep(InterConnectionDelayMs);
                        // If this handshake fails, txResult keeps the first attempt's failure and
                        // the cache stays empty.
                        if (EstablishSession(ipAddress, port, connectTimeoutMs, callId, out sharedSecret, out iv))
                        {
                            StoreCachedSession(endpoint, sharedSecret, iv);
                            Thread.Sleep(InterConnectionDelayMs);
                            txResult = SendEncryptedTransaction(ipAddress, port, sharedSecret, iv, innerCommandHex, transactionCode, connectTimeoutMs, responseTimeoutMs, callId, onControlSignal);
                        }
                    }
                    else
                    {
                        Log("cached session got no response, cache cleared (no retry) id={0}", callId);
                    }
                }

                Log("transaction {0} id={1}", txResult.Success ? "OK" : "FAIL", callId);

                return txResult;
            }
            catch (Exception ex)
            {
                // Exceptions from any stage end here as a failed result, for example an invalid
                // device point or bad base64. The cache is not cleared on this path.
                Log("transaction EXCEPTION id={0} ex={1}", callId, ex.Message);
                return new EDCWifiTransactionResult { Success = false, ErrorMessage = ex.Message };
            }
        }
        /// <summary>
        /// ConnectWithTimeout calls this before the connect starts, so a connection still waiting
        /// on the network can be aborted.
        /// </summary>
        private void TrackConnection(WifiConnection connection)
        {
            lock (_connectionLock)
            {
                _openConnections.Add(connection);
            }
        }

        /// <summary>
        /// Tolerates null. Removing an entry that AbortIdleConnections already cleared just does
        /// nothing, so the finally blocks can call this every time.
        /// </summary>
        private void UntrackConnection(WifiConnection connection)
        {
            if (connection == null) { return; }
            lock (_connectionLock)
            {
                _openConnections.Remove(connection);
            }
        }

        /// <summary>
        /// All-or-nothing. With no open connections it returns Nothing. If any connection has
        /// received data, it returns BusyWithLiveTransaction and leaves all of them open. Otherwise
        /// it closes every tracked client and empties the list.
        /// </summary>
        public EDCWifiAbortOutcome AbortIdleConnections()
        {
            lock (_connectionLock)
            {
                if (_openConnections.Count == 0)
                {
                    return EDCWifiAbortOutcome.Nothing;
                }

                // Checked over all of them before any is closed, so nothing is cut off when one of the
                // connections turns out to hold a reply.
                foreach (var connection in _openConnections)
                {
                    if (connection.HasReceivedData)
                    {
                        Log("abort SKIPPED — live transaction in flight id={0} conn={1}", connection.CallId, connection.Label);
                        return EDCWifiAbortOutcome.BusyWithLiveTransaction;
                    }
                }

                foreach (var connection in _openConnections)
                {
                    try
                    {
                        // Close errors are swallowed, so one failing client does not stop the rest
                        // from closing or the list from being cleared.
                        connection.Client.Close();
                    }
                    catch
                    {
                    }
                    Log("abort idle connection id={0} conn={1}", connection.CallId, connection.Label);
                }
                // Cleared here, so the owners' later UntrackConnection calls find nothing to
                // remove.
                _openConnections.Clear();
                return EDCWifiAbortOutcome.Aborted;
            }
        }

        /// <summary>
        /// Hands back the cached array references. StoreCachedSession and InvalidateCachedSession
        /// only swap references and never write into an array.
        /// </summary>
        private bool TryGetCachedSession(string endpoint, out byte[] sharedSecret, out byte[] iv)
        {
            lock (_sessionLock)
            {
                // A null secret means no session, even when the endpoint matches.
                if (endpoint == _cachedEndpoint && _cachedSharedSecret != null)
                {
                    sharedSecret = _cachedSharedSecret;
                    iv = _cachedIv;
                    return true;
                }
            }
            sharedSecret = null;
            iv = null;
            return false;
        }

        private void StoreCachedSession(string endpoint, byte[] sharedSecret, byte[] iv)
        {
            lock (_sessionLock)
            {
                _cachedEndpoint = endpoint;
                _cachedSharedSecret = sharedSecret;
                _cachedIv = iv;
            }
        }

        private void InvalidateCachedSession(string endpoint)
        {
            lock (_sessionLock)
            {
                // Clears only when the endpoint still matches, so a session that a concurrent call
                // stored for another endpoint survives.
                if (endpoint == _cachedEndpoint)
                {
                    _cachedEndpoint = null;
                    _cachedSharedSecret = null;
                    _cachedIv = null;
                }
            }
        }

        /// <summary>
        /// Makes a fresh key pair for each handshake. The private key lives only for this call, and
        /// the derived secret and IV are the only state kept. Returns false when no K2 value comes
        /// back, including an empty one.
        /// </summary>
        private bool EstablishSession(string ipAddress, int port, int connectTimeoutMs, string callId, out byte[] sharedSecret, out byte[] iv)
        {
            sharedSecret = null;
            iv = null;

            AsymmetricCipherKeyPair keyPair;
            string posPublicKeyBase64;
            GenerateEphemeralKeyPair(out keyPair, out posPublicKeyBase64);

            string edcPublicKeyBase64 = PerformKeyExchange(ipAddress, port, posPublicKeyBase64, connectTimeoutMs, callId);
            if (string.IsNullOrEmpty(edcPublicKeyBase64))
            {
                return false;
            }

            // The cast holds because GenerateEphemeralKeyPair uses an EC key generator.
            sharedSecret = ComputeSharedSecret((ECPrivateKeyParameters)keyPair.Private, edcPublicKeyBase64);
            iv = DeriveIv(sharedSecret);
            return true;
        }

        /// <summary>
        /// Handshake connection (conn1). Sends our public key in a K1 field, waits up to
        /// HandshakeReadTimeoutMs for one reply, and returns its K2 value as base64 text, or null.
        /// Unlike conn2, no ACK is sent back.
        /// </summary>
        private string PerformKeyExchange(string ipAddress, int port, string posPublicKeyBase64, int connectTimeoutMs, string callId)
        {
            WifiConnection connection = null;
            try
            {
                connection = ConnectWithTimeout(ipAddress, port, connectTimeoutMs, callId, "conn1");
                if (connection == null)
                {
                    return null;
                }

                var stream = connection.Client.GetStream();
                SendFrame(stream, BuildK1Frame(posPublicKeyBase64));
                Log("conn1 SEND K1 id={0}", callId);

                string response = ReadFrame(stream, HandshakeReadTimeoutMs, connection);
                if (string.IsNullOrEmpty(response))
                {
                    Log("conn1 no K2 id={0}", callId);
                    return null;
                }

                Log("conn1 RECV K2 id={0}", callId);
                return ExtractFieldValue(response, EdcPublicKeyField);
            }
            finally
            {
                // Untracks and then closes the client on every exit path, including exceptions, so
                // no client outlives this call.
                if (connection != null)
                {
                    UntrackConnection(connection);
                    connection.Client.Close();
                }
            }
        }

        /// <summary>
        /// Transaction connection (conn2). Encrypts the command bytes with the session key and IV,
        /// sends them as PM and reads the reply. A framed reply gets a 06 ACK and then its PM field
        /// is decrypted. The same key and IV are used for every transaction on a cached session.
        /// </summary>
        private EDCWifiTransactionResult SendEncryptedTransaction(
            string ipAddress, int port,
            byte[] sharedSecret, byte[] iv,
            string innerCommandHex,
            string transactionCode,
            int connectTimeoutMs, int responseTimeoutMs,
            string callId,
            Action<string> onControlSignal = null,
            bool completeOnControlSignal = false)
        {
            WifiConnection connection = null;
            try
            {
                connection = ConnectWithTimeout(ipAddress, port, connectTimeoutMs, callId, "conn2");
                if (connection == null)
                {
                    return new EDCWifiTransactionResult { Success = false, ConnectFailed = true, ErrorMessage = "EDC WIFI conn#2 connect failed" };
                }

                var stream = connection.Client.GetStream();
                byte[] innerCommand = EDCHelper.Instance.HexStringToByteArray(innerCommandHex);
                string encryptedBase64 = EncryptToBase64(innerCommand, sharedSecret, iv);
                SendFrame(stream, WrapEncrypted(encryptedBase64, transactionCode));
                Log("conn2 SEND PM id={0}", callId);

                string response = ReadFrame(stream, responseTimeoutMs, connection, onControlSignal, completeOnControlSignal);
                if (string.IsNullOrEmpty(response))
                {
                    // An empty read is reported as control-byte-only with no RawControlBytes, and
                    // RunTransaction uses that null to skip the retry.
                    return new EDCWifiTransactionResult { Success = false, IsControlByteOnly = true, ErrorMessage = "no response" };
                }

                // Any reply that does not start with STX (02), such as a lone ACK, is returned raw
                // for RunTransaction to classify.
                if (!response.StartsWith("02", StringComparison.OrdinalIgnoreCase))
                {
                    Log("conn2 RECV control-byte id={0} raw={1}", callId, response);
                    return new EDCWifiTransactionResult { Success = false, IsControlByteOnly = true, RawControlBytes = response };
                }

                Log("conn2 RECV frame id={0}", callId);
                // The frame is acknowledged before decryption, so the device gets the ACK even if
                // decryption then fails.
                SendFrame(stream, "06");

                string encryptedResponse = ExtractFieldValue(response, EncryptedPayloadField);
                string decryptedHex;
                try
                {
                    // Without a PM field, the whole frame hex is returned undecrypted and still
                    // counts as success.
                    decryptedHex = encryptedResponse != null
                        ? EDCHelper.Instance.ByteArrayToHexString(DecryptFromBase64(encryptedResponse, sharedSecret, iv), false)
                        : response;
                }
                catch (InvalidCipherTextException ex)
                {
                    // GCM reports a failed tag check as InvalidCipherTextException from DoFinal,
                    // for example under a wrong key. DecryptFailed then makes RunTransaction
                    // re-handshake.
                    Log("conn2 decrypt FAIL id={0} ex={1}", callId, ex.Message);
                    return new EDCWifiTransactionResult { Success = false, DecryptFailed = true, ErrorMessage = "EDC WIFI response decrypt failed: " + ex.Message };
                }

                return new EDCWifiTransactionResult { Success = true, DecryptedHexString = decryptedHex };
            }
            finally
            {
                if (connection != null)
                {
                    UntrackConnection(connection);
                    connection.Client.Close();
                }
            }
        }

        /// <summary>
        /// Tracks the client before connecting. BeginConnect with WaitOne(timeoutMs) bounds the
        /// connect time. A timeout or an error untracks and closes the client and returns null. On
        /// success the caller owns the connection and must untrack and close it.
        /// </summary>
        private WifiConnection ConnectWithTimeout(string ipAddress, int port, int timeoutMs, string callId, string connLabel)
        {
            var client = new TcpClient();
            var connection = new WifiConnection { Client = client, CallId = callId, Label = connLabel };
            TrackConnection(connection);
            try
            {
                IAsyncResult connectResult = client.BeginConnect(ipAddress, port, null, null);
                // Connected is also checked because the wait handle signals as well when the
                // connect finished with an error.
                bool connected = connectResult.AsyncWaitHandle.WaitOne(timeoutMs) && client.Connected;
                if (!connected)
                {
                    Log("{0} connect TIMEOUT id={1} ip={2} port={3}", connLabel, callId, ipAddress, port);
                    UntrackConnection(connection);
                    client.Close();
                    return null;
                }

                // EndConnect completes the async call and rethrows any connect error, which the
                // catch turns into null.
                client.EndConnect(connectResult);
                Log("{0} connect OK id={1} ip={2} port={3}", connLabel, callId, ipAddress, port);
                return connection;
            }
            catch (Exception ex)
            {
                Log("{0} connect FAIL id={1} ip={2} port={3} ex={4}", connLabel, callId, ipAddress, port, ex.Message);
                UntrackConnection(connection);
                client.Close();
                return null;
            }
        }

        private void SendFrame(NetworkStream stream, string frameHex)
        {
            byte[] bytes = EDCHelper.Instance.HexStringToByteArray(frameHex);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        /// <summary>
        /// Collects bytes until a whole STX frame is buffered, the deadline passes, the peer
        /// closes, or a read times out. The buffer is examined before each read, so data from the
        /// previous read is parsed first. If the loop ends without a whole frame, it returns
        /// everything received so far as hex, or null if nothing came.
        /// </summary>
        private string ReadFrame(NetworkStream stream, int timeoutMs, WifiConnection connection, Action<string> onControlSignal = null, bool completeOnControlSignal = false)
        {
            var received = new List<byte>();
            // The deadline is checked only between reads. A blocked Read is bounded separately by
            // ReadTimeout.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            byte[] chunk = new byte[4096];
            bool controlSignalRaised = false;

            try
            {
                // With ReadTimeout set, a stalled Read throws IOException, which ends the loop. A
                // failure to set it is ignored.
                stream.ReadTimeout = timeoutMs;
            }
            catch
            {
            }

            while (DateTime.UtcNow < deadline)
            {
                // The first 0x02 anywhere in the buffer is taken as the frame start, and bytes
                // before it are left out of the returned frame. If STX is found but fewer than
                // three bytes are buffered, neither branch applies and the loop reads more.
                int start = received.IndexOf(0x02);
                if (start >= 0 && received.Count >= start + 3)
                {
                    // The two length bytes are read as hex digits and parsed as decimal. Bytes 01
                    // 23 give "0123", so 123 body bytes and a frame of 3 + 123 + 2 = 128 bytes.
                    // Digits A-F fail the parse, and the loop then keeps reading until the
                    // deadline.
                    string lengthHex = EDCHelper.Instance.ByteArrayToHexString(new[] { received[start + 1], received[start + 2] }, false);
                    int bodyLength;
                    if (int.TryParse(lengthHex, out bodyLength))
                    {
                        // STX + 2 length bytes + body + ETX + LRC
                        int frameLength = 3 + bodyLength + 2;
                        if (received.Count - start >= frameLength)
                        {
                            return EDCHelper.Instance.ByteArrayToHexString(received.GetRange(start, frameLength).ToArray(), false);
                        }
                    }
                }
                else if (start < 0)
                {
                    // No STX yet, so whatever has arrived is treated as control bytes. The
                    // callback fires at most once per ReadFrame call, at the first nonempty check,
                    // and its exceptions are swallowed. Unless completeOnControlSignal is set,
                    // reading continues in case a frame follows.
                    string controlHex = EDCHelper.Instance.ByteArrayToHexString(received.ToArray(), false);
                    if (!controlSignalRaised && !string.IsNullOrEmpty(controlHex))
                    {
                        controlSignalRaised = true;
                        if (onControlSignal != null)
                        {
                            try
                            {
                                onControlSignal(controlHex);
                            }
                            catch
                            {
                            }
                        }
                        if (completeOnControlSignal)
                        {
                            return controlHex;
                        }
                    }
                }

                try
                {
                    // Read returns 0 when the device closes the connection, which ends the loop.
                    int read = stream.Read(chunk, 0, chunk.Length);
                    if (read <= 0)
                    {
                        break;
                    }
                    if (connection != null)
                    {
                        // Marks the connection live from the first byte on, so
                        // AbortIdleConnections will no longer close it.
                        connection.HasReceivedData = true;
                    }
                    for (int i = 0; i < read; i++)
                    {
                        received.Add(chunk[i]);
                    }
                }
                catch (IOException)
                {
                    break;
                }
            }

            if (received.Count <= 0)
            {
                return null;
            }
            return EDCHelper.Instance.ByteArrayToHexString(received.ToArray(), false);
        }

        /// <summary>
        /// Field layout: the two ASCII type chars as hex, the value's character count as four
        /// decimal digits placed directly in the hex, the ASCII value as hex, then 1C as a
        /// separator. Example: type K1 with a 44-char key gives 4B31 + 0044 + 88 hex chars + 1C.
        /// </summary>
        private string BuildFieldHex(string fieldType, string asciiValue)
        {
            string typeHex = EDCHelper.Instance.AsciiToHexString(fieldType);
            string length = asciiValue.Length.ToString().PadLeft(4, '0');
            string valueHex = EDCHelper.Instance.AsciiToHexString(asciiValue);
            return typeHex + length + valueHex + "1C";
        }

        private string BuildK1Frame(string posPublicKeyBase64)
        {
            string fieldHex = BuildFieldHex(PosPublicKeyField, posPublicKeyBase64);
            return EDCHelper.Instance.GenerateMessageStructure(KeyExchangeRequestCode, fieldHex, IndicatorType.Response, MoreIndicatorType.LastMessage, "1");
        }

        private string WrapEncrypted(string encryptedPayloadBase64, string transactionCode)
        {
            string fieldHex = BuildFieldHex(EncryptedPayloadField, encryptedPayloadBase64);
            return EDCHelper.Instance.GenerateMessageStructure(transactionCode, fieldHex, IndicatorType.Response, MoreIndicatorType.LastMessage, "2");
        }

        /// <summary>
        /// Parses a frame's hex by skipping the header and trailer, splitting the rest on 1c, and
        /// returning the ASCII value of the first field whose type matches case-insensitively.
        /// Returns null for a short frame or no match, and "" for a matching zero-length field.
        /// </summary>
        private string ExtractFieldValue(string frameHex, string fieldType)
        {
            if (string.IsNullOrEmpty(frameHex) || frameHex.Length < HeaderHexLength)
            {
                return null;
            }

            string body = frameHex.Substring(HeaderHexLength, Math.Max(0, frameHex.Length - HeaderHexLength - TrailerHexLength));
            // Lowercased so that both 1C and 1c split the body.
            foreach (string field in body.ToLower().Split(new[] { "1c" }, StringSplitOptions.None))
            {
                if (field.Length < 8)
                {
                    continue;
                }

                string type = EDCHelper.Instance.HexStringToAscii(field.Substring(0, 4));
                int valueLength;
                // The 4 hex chars after the type hold the decimal length written by BuildFieldHex,
                // so "0044" means 44 ASCII chars, or 88 hex chars.
                if (!int.TryParse(field.Substring(4, 4), out valueLength))
                {
                    continue;
                }

                int valueHexLength = valueLength * 2;
                // A field whose declared value is longer than the text present is skipped. Extra
                // text after the value is ignored.
                if (valueHexLength > 0 && field.Length < 8 + valueHexLength)
                {
                    continue;
                }

                if (!type.Equals(fieldType, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return valueHexLength <= 0 ? "" : EDCHelper.Instance.HexStringToAscii(field.Substring(8, valueHexLength));
            }
            return null;
        }

        private static ECDomainParameters GetCurve()
        {
            // Both sides must use secp256r1 (P-256), because the device's key is decoded as a
            // point on this curve.
            X9ECParameters curve = SecNamedCurves.GetByName("secp256r1");
            return new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H);
        }

        private void GenerateEphemeralKeyPair(out AsymmetricCipherKeyPair keyPair, out string publicKeyBase64)
        {
            var domain = GetCurve();
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(domain, new SecureRandom()));
            keyPair = generator.GenerateKeyPair();

            ECPoint publicPoint = ((ECPublicKeyParameters)keyPair.Public).Q;
            // Compressed SEC encoding, 33 bytes, which base64 turns into 44 characters.
            publicKeyBase64 = Convert.ToBase64String(publicPoint.GetEncoded(true));
        }

        private byte[] ComputeSharedSecret(ECPrivateKeyParameters ourPrivateKey, string edcPublicKeyBase64)
        {
            var domain = GetCurve();
            // DecodePoint throws on bytes that are not a valid point on the curve, and that
            // exception reaches RunTransaction's catch.
            ECPoint edcPoint = domain.Curve.DecodePoint(Convert.FromBase64String(edcPublicKeyBase64));
            var edcPublicKey = new ECPublicKeyParameters(edcPoint, domain);

            var agreement = new ECDHBasicAgreement();
            agreement.Init(ourPrivateKey);
            BigInteger secret = agreement.CalculateAgreement(edcPublicKey);
            // The ECDH x-coordinate, left-padded to exactly 32 bytes, is used directly as the
            // AES-256 key.
            return BigIntegers.AsUnsignedByteArray(32, secret);
        }

        private byte[] DeriveIv(byte[] sharedSecret)
        {
            byte[] iv = new byte[sharedSecret.Length];
            for (int i = 0; i < iv.Length; i++)
            {
                // In C#, ^ is XOR, so each byte adds (2 XOR i) + 1, wrapping at 256: i=0 adds 3,
                // i=1 adds 4, i=2 adds 1, i=3 adds 2. The IV has the secret's 32-byte length and
                // stays fixed for the whole session.
                iv[i] = (byte)(sharedSecret[i] + ((byte)(2 ^ i) + 1));
            }
            return iv;
        }

        /// <summary>
        /// AES-GCM with a 128-bit tag. Encryption outputs the ciphertext followed by the 16-byte
        /// tag. Decryption checks the tag in DoFinal and throws InvalidCipherTextException on a
        /// mismatch.
        /// </summary>
        private byte[] GcmProcess(bool forEncryption, byte[] input, byte[] key, byte[] iv)
        {
            var cipher = new GcmBlockCipher(new AesEngine());
            cipher.Init(forEncryption, new AeadParameters(new KeyParameter(key), 128, iv));
            byte[] output = new byte[cipher.GetOutputSize(input.Length)];
            int written = cipher.ProcessBytes(input, 0, input.Length, output, 0);
            cipher.DoFinal(output, written);
            return output;
        }

        private string EncryptToBase64(byte[] plaintext, byte[] key, byte[] iv)
        {
            return Convert.ToBase64String(GcmProcess(true, plaintext, key, iv));
        }

        private byte[] DecryptFromBase64(string base64, byte[] key, byte[] iv)
        {
            return GcmProcess(false, Convert.FromBase64String(base64), key, iv);
        }

        /// <summary>
        /// Writes through Serilog with an [EDCWifi] prefix. Logging errors are swallowed, so they
        /// never fail a transaction.
        /// </summary>
        private static void Log(string template, params object[] args)
        {
            try
            {
                Serilog.Log.Information("[EDCWifi] " + template, args);
            }
            catch
            {
            }
        }
    }
}
