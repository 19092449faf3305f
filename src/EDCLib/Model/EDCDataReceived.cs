/*
 * Holds one raw terminal message as hex text, bytes and provider.
 */
using solbeto.EDCLib.Model.Enum;

namespace solbeto.EDCLib.Model
{
	public class EDCDataReceived
	{
		public string hexString { get; set; }
		public byte[] bytes { get; set; }
		public ProviderType provider { get; set; }
	}
}
