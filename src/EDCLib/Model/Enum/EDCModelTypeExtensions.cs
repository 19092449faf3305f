namespace solbeto.EDCLib.Model.Enum
{
	public static class EDCModelTypeExtensions
	{
		public static bool IsWifi(this EDCModelType model)
		{
			// Other checks build on this. Adding a WIFI model here also changes combined QR type,
			// kiosk support and ACK handling.
			return model == EDCModelType.A80_WIFI || model == EDCModelType.A920PRO_WIFI;
		}

		/// <summary>
		/// true for the WIFI models and BPS_A80.
		/// </summary>
		public static bool UsesCombinedQRWalletType(this EDCModelType model)
		{
			return model.IsWifi() || model == EDCModelType.BPS_A80;
		}

		/// <summary>
		/// true for every model except the WIFI models and BPS_A80.
		/// </summary>
		public static bool SupportsKioskMode(this EDCModelType model)
		{
			// This is the exact complement of UsesCombinedQRWalletType, so both model lists must
			// stay in step.
			return !model.IsWifi() && model != EDCModelType.BPS_A80;
		}

		/// <summary>
		/// true for the WIFI models and BPS_A80.
		/// </summary>
		public static bool AcceptsAckAsConnectionTest(this EDCModelType model)
		{
			return model.IsWifi() || model == EDCModelType.BPS_A80;
		}

		/// <summary>
		/// true only for BPS_A80.
		/// </summary>
		public static bool ReportsSaleCodeOnVoid(this EDCModelType model)
		{
			return model == EDCModelType.BPS_A80;
		}
	}
}
