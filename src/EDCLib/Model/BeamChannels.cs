using System.Collections.Generic;

namespace solbeto.EDCLib.Model
{
	/// <summary>
	/// One member of the Beam↔EDC channel name mapping table.
	///
	///   EDC name        (DetailKey)  ↔  Beam channel       ↔  BeamMethod
	///
	/// - DetailKey: the camelCase key naming the payment method on the EDC side.
	///
	/// - Type: the Beam channel string.
	///
	/// - Method: the BeamMethod enum value.
	///
	/// - NameTh / NameEn: display names.
	/// </summary>
	public class BeamChannel
	{
		/// <summary>The payment-method enum value.</summary>
		public BeamMethod Method { get; set; }

		/// <summary>Beam channel string.</summary>
		public string Type { get; set; }

		/// <summary>
		/// The uppercase machine code, e.g. QR_PROMPT_PAY.
		/// </summary>
		public string MethodType { get; set; }

		/// <summary>
		/// EDC key (camelCase), e.g. qrPromptPay.
		/// </summary>
		public string DetailKey { get; set; }

		/// <summary>Thai display name.</summary>
		public string NameTh { get; set; }

		/// <summary>English display name.</summary>
		public string NameEn { get; set; }

		public BeamChannel(BeamMethod method, string type, string methodType,
				string detailKey, string nameTh, string nameEn)
		{
			Method = method;
			Type = type;
			MethodType = methodType;
			DetailKey = detailKey;
			NameTh = nameTh;
			NameEn = nameEn;
		}
	}

	/// <summary>
	/// The Beam↔EDC channel mapping table (card, promptpay, wechat, alipay,
	/// truemoney, linepay, shopeepay).
	/// </summary>
	public static class BeamChannels
	{
		/// <summary>
		/// Beam "credit/debit card" channel type.
		/// </summary>
		public const string TypeCreditDebit = "credit_debit";
		/// <summary>
		/// These constants are the Type values that FromType matches. Changing one changes which
		/// incoming channel strings resolve.
		/// </summary>
		public const string TypePromptPay = "promptpay";
		public const string TypeWeChatPay = "wechat_pay";
		public const string TypeTrueMoney = "truemoney";
		public const string TypeLinePay = "linepay";
		public const string TypeShopeePay = "shopeepay";
		public const string TypeAlipay = "alipay";

		/// <summary>
		/// Single authoritative table. DetailKey maps:
		/// credit_debit->card, promptpay->qrPromptPay,
		/// wechat_pay->weChatPay, alipay->alipay, truemoney->trueMoney,
		/// linepay->linePay, shopeepay->shopeePay.
		/// MethodType is the UPPERCASE machine code.
		/// </summary>
		public static readonly List<BeamChannel> All = new List<BeamChannel>()
		{
			new BeamChannel(BeamMethod.Card,          TypeCreditDebit, "CARD",          "card",         "เครดิต/เดบิต", "Credit/Debit"),
			new BeamChannel(BeamMethod.QrPromptPay,   TypePromptPay,   "QR_PROMPT_PAY", "qrPromptPay", "คิวอาร์โค้ด พร้อมเพย์", "QR PromptPay"),
			new BeamChannel(BeamMethod.WeChatPay,     TypeWeChatPay,   "WECHAT_PAY",    "weChatPay",    "วีแชท เพย์", "WeChat Pay"),
			new BeamChannel(BeamMethod.Alipay,        TypeAlipay,      "ALIPAY",        "alipay",       "อาลีเพย์", "Alipay"),
			new BeamChannel(BeamMethod.TrueMoney,     TypeTrueMoney,   "TRUE_MONEY",    "trueMoney",    "ทรูมันนี่ วอลเล็ท", "TrueMoney Wallet"),
			new BeamChannel(BeamMethod.LinePay,       TypeLinePay,     "LINE_PAY",      "linePay",      "ไลน์ เพย์", "LINE Pay"),
			new BeamChannel(BeamMethod.ShopeePay,     TypeShopeePay,   "SHOPEE_PAY",    "shopeePay",    "ช้อปปี้ เพย์", "ShopeePay"),
		};

		/// <summary>Look up by Beam channel type (case-insensitive).</summary>
		public static BeamChannel FromType(string type)
		{
			// Null, empty or whitespace input returns null without scanning. An unknown type also
			// returns null, so callers must handle null.
			if (string.IsNullOrWhiteSpace(type)) return null;
			foreach (var ch in All)
			{
				// Case is ignored, so "PromptPay" and "promptpay" resolve to the same row. The
				// first matching row in All wins.
				if (ch.Type.Equals(type, System.StringComparison.OrdinalIgnoreCase))
					return ch;
			}
			return null;
		}

		/// <summary>Look up by BeamMethod enum value.</summary>
		public static BeamChannel FromMethod(BeamMethod method)
		{
			// Returns the first row with this method, or null when the enum value has no row in
			// All.
			foreach (var ch in All)
			{
				if (ch.Method == method) return ch;
			}
			return null;
		}
	}
}
