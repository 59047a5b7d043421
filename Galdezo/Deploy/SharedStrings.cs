namespace Galdezo.Deploy
{
	/// <summary>
	/// Tokens shared by the agent, the zone server and the content servers: the placeholder of the content id in
	/// a content server location, and the query options the agent appends to content requests.
	/// </summary>
	public static class SharedStrings
	{
		public const string DeliveryId = "$deliveryId$";
		public const string NoRedirect301 = "noRedirect301";
		public const string Authorize = "authorize";

		public const string DELIVERY_ID = DeliveryId;
		public const string TASK_ID = DeliveryId;
		public const string OPTION_NO_REDIRECT_301 = NoRedirect301;
		public const string OPTION_AUTHORIZE = Authorize;
	}
}
