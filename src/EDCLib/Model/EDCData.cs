/*
 * Holds one transaction record reported by a payment terminal, as plain string properties. Where a
 * JsonProperty attribute is present, Newtonsoft.Json reads and writes that camelCase key in place
 * of the snake_case property name. Properties with no attribute use their own names as keys. Every
 * value stays a string, so codes such as "00" keep their leading zeros and nothing is parsed or
 * checked here.
 */
namespace solbeto.EDCLib.Model
{
	public class EDCData
	{
		[Newtonsoft.Json.JsonProperty("responseCode")]
		public string response_code { get; set; } //ex.00

		[Newtonsoft.Json.JsonProperty("responseText")]
		public string response_text { get; set; } //APPROVED
		
		[Newtonsoft.Json.JsonProperty("transactionType")]
		public string transaction_type { get; set; } //VOID,CASH ADVANCE,SALE,REFUND,STATEMENT,SETTLEMENT

		[Newtonsoft.Json.JsonProperty("paymentType")]
		public string payment_type { get; set; } //CreditCard,Wallet

		/// <summary>
		/// No JsonProperty here, so the JSON key is the property name itself, as for merchant_name,
		/// timestamp and the other unattributed fields.
		/// </summary>
		public string status { get; set; }

		[Newtonsoft.Json.JsonProperty("merchantId")]
		public string merchant_id { get; set; }//merchant number

		/// <summary>
		/// "mid" is a separate key from "merchantId", so the two merchant properties are filled
		/// independently and may differ.
		/// </summary>
		[Newtonsoft.Json.JsonProperty("mid")]
		public string merchant_number { get; set; }

		public string merchant_name { get; set; }

		/// <summary>
		/// Date and time arrive as separate MMdd and HHmmss strings with no year; only timestamp
		/// carries the full date and time.
		/// </summary>
		[Newtonsoft.Json.JsonProperty("txnDate")]
		public string date { get; set; }//MMdd

		[Newtonsoft.Json.JsonProperty("txnTime")]
		public string time { get; set; }//HHmmss

		public string timestamp { get; set; }//yyyy-MM-dd HH:mm:ss

		[Newtonsoft.Json.JsonProperty("approveCode")]
		public string approval_code { get; set; }

		[Newtonsoft.Json.JsonProperty("systemTrace")]
		public string system_trace { get; set; }

		[Newtonsoft.Json.JsonProperty("traceInvoice")]
		public string invoice_number { get; set; }

		[Newtonsoft.Json.JsonProperty("tid")]
		public string terminal_identification_number { get; set; }

		//card Only------------------
		[Newtonsoft.Json.JsonProperty("cardNumber")]
		public string account_number { get; set; }

		public string card_issuer_id { get; set; }

		[Newtonsoft.Json.JsonProperty("cardHolderName")]
		public string card_holder_name { get; set; }
		//card Only------------------

		[Newtonsoft.Json.JsonProperty("cardLabel")]
		public string card_issuer_name { get; set; }//VISA / QRPAY

		public string card_issuer_type { get; set; }

		[Newtonsoft.Json.JsonProperty("currencyAbbreviation")]
		public string currency_abbreviation { get; set; } //THB

		[Newtonsoft.Json.JsonProperty("currencyCode")]
		public string currency_code { get; set; } //764

		[Newtonsoft.Json.JsonProperty("cardExpireDate")]
		public string card_expiration_date { get; set; }

		[Newtonsoft.Json.JsonProperty("batchNumber")]
		public string batch_number { get; set; }

		/// <summary>
		/// Kept as the raw string sent; no conversion to a number happens in this class.
		/// </summary>
		public string amount { get; set; }

		public string retrieval_reference_number { get; set; }

		public string wallet_type { get; set; }
		
		[Newtonsoft.Json.JsonProperty("referenceNumber")]
		public string reference { get; set; }

		public string unique_id { get; set; }
	}
}
