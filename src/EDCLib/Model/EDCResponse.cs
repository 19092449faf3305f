using Newtonsoft.Json.Linq;

namespace solbeto.EDCLib.Model
{
	/// <summary>
	/// Envelope for one terminal call. On the normal path, success is set and data holds the parsed
	/// reply.
	/// </summary>
	public class EDCResponse
	{
		public bool success { get; set; }
		public EDCData data { get; set; }


		//these are use when there is any error
		public string transactionCode { get; set; }
		public string responseCode { get; set; }
		public string responseText { get; set; }
		public string message { get; set; }
	}
}
