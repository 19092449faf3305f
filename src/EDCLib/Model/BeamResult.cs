namespace solbeto.EDCLib.Model
{
	/// <summary>
	/// Outcome of a Beam sale / slip check / void (refund).
	/// </summary>
	public class BeamResult
	{
		/// <summary>
		/// true -> approved / found.
		/// </summary>
		public bool Approved { get; set; }

		/// <summary>
		/// Beam charge id. Empty unless set.
		/// </summary>
		public string ChargeId { get; set; }

		/// <summary>Beam intent id.</summary>
		public string IntentId { get; set; }

		/// <summary>Beam refund id.</summary>
		public string RefundId { get; set; }

		/// <summary>
		/// Beam machine message code. Empty when not available.
		/// </summary>
		public string Code { get; set; }

		/// <summary>Message shown to the cashier.</summary>
		public string Message { get; set; }

		/// <summary>
		/// true when the result could not be confirmed. Distinct from a
		/// definite failure (Approved=false, ResultUnknown=false).
		/// </summary>
		public bool ResultUnknown { get; set; }

		public BeamResult()
		{
			// Strings start empty rather than null, so any field can be read without a null check.
			ChargeId = "";
			IntentId = "";
			RefundId = "";
			Code = "";
			Message = "";
		}

		public static BeamResult Fail(string message)
		{
			// A null message becomes "". ResultUnknown stays false, which marks a definite
			// failure.
			return new BeamResult { Approved = false, Message = message ?? "" };
		}

		/// <summary>
		/// Result unknown: not approved, and the outcome could not be confirmed.
		/// </summary>
		public static BeamResult Unknown(string message)
		{
			// Same as Fail but flagged unknown, so the caller can tell a result that could not be
			// confirmed from a decline.
			return new BeamResult { Approved = false, Message = message ?? "", ResultUnknown = true };
		}
	}

	/// <summary>
	/// Outcome of a Beam pair / connect request.
	/// </summary>
	public class BeamPairResult
	{
		/// <summary>true -> connection_id captured / pair confirmed.</summary>
		public bool Success { get; set; }

		/// <summary>
		/// Beam connection_id. Empty unless set.
		/// </summary>
		public string ConnectionId { get; set; }

		/// <summary>Display message for the cashier.</summary>
		public string Message { get; set; }

		public BeamPairResult()
		{
			// Empty defaults mean an unpaired result never carries a null id or message.
			ConnectionId = "";
			Message = "";
		}
	}
}
