// Stand-in for the online shop's server, for running ZalriLor where that server can't be had: it
// publishes ICommon at ZalriLor.Facade.rem over tcp and http, writes each set it is sent into a
// folder, and serves the orders that it reads from an XML file at each call.
// Usage: mono Facade.exe TCP-PORT HTTP-PORT ORDERS-FILE OUTPUT-FOLDER
namespace ZalriLor.Stubs
{
	#region Using Directive
	using System;
	using System.Data;
	using System.IO;
	using System.Runtime.Remoting;
	using System.Runtime.Remoting.Channels;
	using System.Runtime.Remoting.Channels.Http;
	using System.Runtime.Remoting.Channels.Tcp;
	using System.Text.RegularExpressions;
	using System.Threading;

	using global::ZalriLor.Interface;
	#endregion

	public class Facade : MarshalByRefObject, ICommon
	{
		#region Private variable
		private static string _OrdersFile;

		private static string _Folder;
		#endregion

		public static void Main(string[] args)
		{
			_OrdersFile = args[2];
			_Folder = args[3];
			Directory.CreateDirectory(_Folder);
			ChannelServices.RegisterChannel(new TcpChannel(int.Parse(args[0])), false);
			ChannelServices.RegisterChannel(new HttpChannel(int.Parse(args[1])), false);
			RemotingConfiguration.RegisterWellKnownServiceType(typeof(Facade), "ZalriLor.Facade.rem", WellKnownObjectMode.Singleton);
			Console.WriteLine("Shop server stand-in on tcp " + args[0] + " and http " + args[1]);
			Thread.Sleep(Timeout.Infinite);
		}

		#region ICommon
		public bool SendData(Guid ID, UpdateType Type, UpdateState State, DataSet Data)
		{
			return Write(Type + "_" + ID + "_" + State, Data);
		}

		public bool SendDataProduct(Guid ID, UpdateType Type, UpdateState State, DataSet Data)
		{
			return Write(Type + "_" + ID + "_" + State + ".Product", Data);
		}

		/// <summary>
		/// The orders that stand after LastIndentBillOnNetID in the orders file (all of them when it
		/// is not there) in table 0, and their lines in table 1.
		/// </summary>
		public DataSet GetData(Guid LastIndentBillOnNetID)
		{
			DataSet orders = new DataSet("Orders");
			DataTable table = AddTable(orders, "IndentBillOnNet", "ID_IndentBillOnNet,No_IndentBillOnNet,Date_IndentBillOnNet,ID_Customer,GetMethod_IndentBillOnNet,Name_Linkman,Tel_IndentBillOnNet,Fax_IndentBillOnNet,SendAddr_IndentBillOnNet,InvoiceAddress_Company,InvoiceTitle_Company,TaxCurrency_IndentBillOnNet,Currency_IndentBillOnNet,Amount_IndentBillOnNet,GoodsAmount_IndentBillOnNet,TaxAmount_IndentBillOnNet,Comment_IndentBillOnNet,CreateDate_IndentBillOnNet,Name_CustomerAccount,Postcode_IndentBillOnNet");
			DataTable lines = AddTable(orders, "IndentBillOnNetProduct", "ID_IndentBillOnNetProduct,No_IndentBillOnNetProduct,ID_IndentBillOnNet,ID_Product,Quantity_IndentBillOnNetProduct,UnitPrice_IndentBillOnNetProduct,Comment_IndentBillOnNetProduct");
			orders.ReadXml(_OrdersFile, XmlReadMode.IgnoreSchema);

			DataRow last = table.Rows.Find(LastIndentBillOnNetID);
			for (int count = last == null ? 0 : table.Rows.IndexOf(last) + 1; count > 0; count--)
				table.Rows.RemoveAt(0);
			foreach (DataRow line in lines.Select())
			{
				if (table.Rows.Find(line["ID_IndentBillOnNet"]) == null)
					lines.Rows.Remove(line);
			}
			orders.AcceptChanges();
			Console.WriteLine("GetData " + LastIndentBillOnNetID + ": " + table.Rows.Count + " orders");
			return orders;
		}
		#endregion

		private static bool Write(string name, DataSet Data)
		{
			string file = Path.Combine(_Folder, name + ".xml");
			if (Data == null)
				File.WriteAllText(file, "null");
			else
				Data.WriteXml(file, XmlWriteMode.WriteSchema);
			Console.WriteLine("Received " + file);
			return true;
		}

		/// <summary>
		/// Columns are typed by name: ID_ Guid, dates DateTime, amounts, quantities and prices
		/// Decimal, the rest String; the first column is the key.
		/// </summary>
		private static DataTable AddTable(DataSet dataSet, string name, string columns)
		{
			DataTable table = dataSet.Tables.Add(name);
			foreach (string column in columns.Split(','))
				table.Columns.Add(column, column.StartsWith("ID_") ? typeof(Guid) : column.Contains("Date_") ? typeof(DateTime) : Regex.IsMatch(column, "Amount|Quantity|Price") ? typeof(decimal) : typeof(string));
			table.PrimaryKey = new DataColumn[] { table.Columns[0] };
			return table;
		}
	}
}
