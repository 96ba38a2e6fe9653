namespace ZalriLor.Interface
{
	using System;
	using System.Data;

	/// <summary>
	/// The online shop's server, published through .NET Remoting at ZalriLor.Facade.rem.
	/// </summary>
	public interface ICommon
	{
		bool SendData(Guid ID, UpdateType Type, UpdateState State, DataSet Data);

		bool SendDataProduct(Guid ID, UpdateType Type, UpdateState State, DataSet Data);

		DataSet GetData(Guid LastIndentBillOnNetID);
	}
}
