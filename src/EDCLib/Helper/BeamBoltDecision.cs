namespace solbeto.EDCLib.Helper
{
	/// <summary>
	/// Pure decision layer: maps Beam status codes to the outcomes the POS
	/// acts on. Free of I/O so it can be tested on its own.
	/// </summary>
	public static class BeamBoltDecision
	{
		/// <summary>
		/// Beam intent lifecycle outcome.
		/// </summary>
		public enum IntentOutcome
		{
			/// <summary>not done yet — keep polling.</summary>
			Pending,
			/// <summary>latest_charge_status == SUCCEEDED (or result == CH_SUCCEEDED).</summary>
			Approved,
			/// <summary>latest_charge_status == FAILED.</summary>
			Declined,
			/// <summary>status == EXPIRED.</summary>
			Expired,
			/// <summary>status == VOIDED.</summary>
			Cancelled,
		}

		/// <summary>
		/// Beam refund lifecycle outcome.
		/// </summary>
		public enum RefundOutcome
		{
			/// <summary>any status other than SUCCEEDED / FAILED — keep polling.</summary>
			Pending,
			/// <summary>status SUCCEEDED.</summary>
			Succeeded,
			/// <summary>status FAILED.</summary>
			Failed,
		}

		/// <summary>
		/// Result of <see cref="DecideIntent"/>.
		/// </summary>
		public class IntentDecision
		{
			/// <summary>The intent outcome.</summary>
			public IntentOutcome Outcome { get; set; }

			/// <summary>
			/// Beam charge id.
			/// Populated only for <see cref="IntentOutcome.Approved"/>.
			/// </summary>
			public string ChargeId { get; set; }

			/// <summary>
			/// Beam failure code for
			/// <see cref="IntentOutcome.Declined"/>; empty for the other outcomes.
			/// </summary>
			public string Code { get; set; }

			public IntentDecision(IntentOutcome outcome, string chargeId, string code)
			{
				Outcome = outcome;
				// Null ids and codes become "", so a decision never carries a null string.
				ChargeId = chargeId ?? "";
				Code = code ?? "";
			}
		}

		/// <summary>
		/// Result of <see cref="DecideRefund"/>.
		/// </summary>
		public class RefundDecision
		{
			/// <summary>The refund outcome.</summary>
			public RefundOutcome Outcome { get; set; }

			/// <summary>
			/// Beam failure code
			/// for <see cref="RefundOutcome.Failed"/>; empty for the other outcomes.
			/// </summary>
			public string Code { get; set; }

			public RefundDecision(RefundOutcome outcome, string code)
			{
				Outcome = outcome;
				Code = code ?? "";
			}
		}

		/// <summary>
		/// Intent lifecycle decision, based on result /
		/// latest_charge_status and status.
		/// </summary>
		public static IntentDecision DecideIntent(string status, string result,
				string latestChargeStatus, string latestChargeId, string latestChargeFailureCode)
		{
			// Check order matters. A succeeded charge wins even when status is EXPIRED or VOIDED,
			// and a failed charge wins over an expired or voided status. All comparisons are
			// case-sensitive, and null or unknown values fall through to Pending.
			if (latestChargeStatus == "SUCCEEDED" || result == "CH_SUCCEEDED")
				return new IntentDecision(IntentOutcome.Approved, latestChargeId, "");
			if (latestChargeStatus == "FAILED")
				return new IntentDecision(IntentOutcome.Declined, "", latestChargeFailureCode);
			if (status == "EXPIRED")
				return new IntentDecision(IntentOutcome.Expired, "", "");
			if (status == "VOIDED")
				return new IntentDecision(IntentOutcome.Cancelled, "", "");
			// anything else - keep polling
			return new IntentDecision(IntentOutcome.Pending, "", "");
		}

		/// <summary>
		/// Refund decision over the status field (SUCCEEDED / FAILED);
		/// everything else is Pending. Case-sensitive.
		/// </summary>
		public static RefundDecision DecideRefund(string status, string failureCode)
		{
			// Only exact "SUCCEEDED" and "FAILED" end polling. failureCode is kept only for
			// FAILED.
			if (status == "SUCCEEDED")
				return new RefundDecision(RefundOutcome.Succeeded, "");
			if (status == "FAILED")
				return new RefundDecision(RefundOutcome.Failed, failureCode);
			// anything else → keep polling
			return new RefundDecision(RefundOutcome.Pending, "");
		}

		/// <summary>
		/// Amount in satang (THB x 100, midpoint rounded away from zero).
		/// </summary>
		public static int Satang(double amountBaht)
		{
			// The value is converted to decimal before multiplying, so 10.005 baht gives 1000.5,
			// rounded to 1001, and -1.005 gives -101. NaN, infinity or values beyond decimal's
			// range throw OverflowException. The int cast throws above 21,474,836.47 baht.
			decimal rounded = System.Math.Round(
					(decimal)amountBaht * 100m,
					0,
					System.MidpointRounding.AwayFromZero
			);
			return (int)rounded;
		}
	}
}
