namespace ZalriLor.Interface
{
	/// <summary>
	/// The kind of record an UpdateList row names; stored as int in Type_UpdateList.
	/// </summary>
	public enum UpdateType
	{
		Customer = 1,
		Product = 2,
		IndentBillOnNet = 3,
		SaleBill = 4,
		SaleRtnBill = 5,
		SaleOutBill = 6,
		ExpressDelivery = 7,
		ProductStocks = 8
	}
}
