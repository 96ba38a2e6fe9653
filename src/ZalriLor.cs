/*
 * Runs as a Windows service that keeps a SQL Server database and a remote facade, reached through
 * .NET Remoting, in step. On start it reads settings from an XML profile beside the executable and
 * launches one worker thread. Each pass of that thread sends a batch of queued UpdateList rows
 * with their related records to the remote object, deleting each queue row once its sends succeed.
 * It then pulls new IndentBillOnNet orders from the remote side and inserts them. OnStop and
 * OnShutdown set a shared stop flag and block on a semaphore that the worker releases only after
 * its loop ends.
 */
namespace ZalriLor
{
	#region Using Directive
	using System;
	using System.Data.SqlClient;
	using System.Data;
	using System.Configuration.Install;
	using System.ServiceProcess;
	using System.Threading;
	using System.Diagnostics;
	using System.Runtime.InteropServices;
	using System.Text;
	using System.ComponentModel;

	using System.Collections;
	using System.Runtime.Remoting.Activation;
	using System.Runtime.Remoting.Channels;
	using System.Runtime.Remoting.Channels.Http;
	using System.Runtime.Remoting.Channels.Tcp;
	using System.Runtime.Remoting.Contexts;

	using global::ZalriLor.Interface;
	#endregion

	public class ZalriLor : System.ServiceProcess.ServiceBase
	{
		#region Constant
		/// <summary>
		/// File name joined to the executable's directory by ReadConfigFile and WriteConfigFile;
		/// the key names below are all read from the SECTIONNAME section of that file.
		/// </summary>
		private string PROFILENAME = "ZalriLor.Config";

		private string SECTIONNAME = "ZalriLorConfigure";

		private string READINTERVAL_KEYNAME = "ReadInterval";

		private string MAXRECORDONCEREAD_KEYNAME = "MaxRecordOnceRead";

		private string SQLCONNECTSTRING_KEYNAME = "SqlConnectString";

		private string SERVERNAME_KEYNAME = "ServerName";

		private string PORT_KEYNAME = "Port";

		private string PROTOCAL_KEYNAME = "Protocal";

		private string SERVICE_NAME = "ZalriLor";

		/// <summary>
		/// {0} is filled with _MaxRecordOnceRead, so with the default of 20 each pass takes at most
		/// the 20 oldest queue rows by Date_UpdateList.
		/// </summary>
		private string GETUPDATELIST_CMD = "SELECT TOP {0} * FROM UpdateList ORDER BY Date_UpdateList";

		/// <summary>
		/// Removes one queue row by its ID; run only after both transfers for that row return true.
		/// </summary>
		private string DELETEUPDATELIST_CMD = "DELETE UpdateList WHERE ID_UpdateList = '{0}' ";

		private string SELECTCUSTOMER_CMD = @"SELECT ID_Customer, No_Customer, ShortName_Customer, Name_Customer, RegistedAddress_Customer, Country_Customer,PostalCode_Customer,Type_Customer,IsGeneric_Customer,PayLimitCurrency,
                PayLimit_Customer, GetMethod_Customer, CreateDate_Customer,SendAddr_Customer, Comment_Customer, Industry_Customer, Zone_Customer, Source_Customer, Level_Customer, Bank_Customer, Account_Customer, RevenueRegisterNo_Customer,
                SuspendDate_Customer,ToGetBalance_Customer, PrePayBalance_Customer,DunDate_Customer,LastModDate_Customer from Customer WHERE ID_Customer = '{0}'";

		/// <summary>
		/// Sums stock over all ProductStocks rows of the product; the LEFT JOIN with ISNULL keeps a
		/// product that has no stock rows and reports its Quantity_Product as 0.
		/// </summary>
		private string SELECTPRODUCT_CMD = @"SELECT B.ID_Product, B.No_Product, B.Name_Product, B.Unit_Product,B.InvoiceName_Product, B.Type_Product,B.Currency_Product,B.Price_Product, B.Property_Product, B.Source_Product, B.Comment_Product, B.CreateDate_Product, B.SuspendDate_Product, B.BarCode_Product, SUM(ISNULL(A.AvailableQty_ProductStocks, 0)) AS Quantity_Product
                FROM Product  B LEFT JOIN  ProductStocks A ON A.ID_Product = B.ID_PRODUCT WHERE B.ID_Product = '{0}' GROUP BY B.ID_Product, B.No_Product, B.Name_Product, B.Unit_Product,B.InvoiceName_Product, B.Type_Product, B.Currency_Product, B.Price_Product, B.Property_Product, B.Source_Product,B.Comment_Product,B.CreateDate_Product, B.SuspendDate_Product, B.BarCode_Product";

		private string SELECTINDENTBILLONNET_CMD = @"SELECT ID_IndentBillOnNet, Comment_IndentBillOnNet, Disable_IndentBillOnNet,ID_Assessor, AppUser.Name_User AS Assessor_IndentBillOnNet, AssessDate_IndentBillOnNet,FeedbackComment_IndentBillOnNet  FROM IndentBillOnNet LEFT JOIN AppUser ON AppUser.ID_User = IndentBillOnNet.ID_Assessor WHERE ID_IndentBillOnNet = '{0}' ";

		/// <summary>
		/// Two SELECT statements in one batch, so the DataSet read from it holds two tables: the
		/// bill header first, then its product lines with the linked online order ID.
		/// </summary>
		private string SELECTSALEBILL_CMD = @"SELECT ID_SaleBill, No_SaleBill, Date_SaleBill, TaxCurrency_SaleBill, Currency_SaleBill, AssessDate_SaleBill, CreateDate_SaleBill, LastModDate_SaleBill, Amount_SaleBill, GoodsAmount_SaleBill, TaxAmount_SaleBill,  Name_Employee AS Principal_SaleBill,OutStatus_SaleBill FROM SaleBill LEFT JOIN Employee ON SaleBill.ID_Principal = Employee.ID_Employee WHERE ID_SaleBill = '{0}'
                SELECT ID_SaleBillProduct, No_SaleBillProduct, ID_SaleBill, Type_FromBill, No_FromBill, No_FromBillProduct, No_Product, Name_Product, Quantity_SaleBillProduct, UnitPrice_SaleBillProduct, IndentBillOnNetProduct.ID_IndentBillOnNet FROM SaleBillProduct LEFT JOIN Product ON SaleBillProduct.ID_Product = Product.ID_Product LEFT JOIN IndentBillOnNetProduct ON SaleBillProduct.ID_IndentBillOnNetProduct = IndentBillOnNetProduct.ID_IndentBillOnNetProduct WHERE ID_SaleBill = '{0}'";

		private string SELECTSALERTNBILL_CMD = @"SELECT ID_SaleRtnBill, No_SaleRtnBill, Date_SaleRtnBill, AssessDate_SaleRtnBill, CreateDate_SaleRtnBill, LastModDate_SaleRtnBill, Name_Employee AS Principal_SaleRtnBill FROM SaleRtnBill LEFT JOIN Employee ON SaleRtnBill.ID_Principal = Employee.ID_Employee WHERE ID_SaleRtnBill = '{0}'
                SELECT ID_SaleRtnBillProduct, No_SaleRtnBillProduct, ID_SaleRtnBill, Type_FromBill, No_FromBill, No_FromBillProduct, No_Product, Name_Product, Quantity_SaleRtnBillProduct, IndentBillOnNetProduct.ID_IndentBillOnNet FROM SaleRtnBillProduct LEFT JOIN Product ON SaleRtnBillProduct.ID_Product = Product.ID_Product LEFT JOIN IndentBillOnNetProduct ON SaleRtnBillProduct.ID_IndentBillOnNetProduct = IndentBillOnNetProduct.ID_IndentBillOnNetProduct WHERE ID_SaleRtnBill = '{0}'";

		private string SELECTSALEOUTBILL_CMD = @"SELECT ID_SaleOutDepotBill, No_SaleOutDepotBill, Date_SaleOutDepotBill, AssessDate_SaleOutDepotBill, CreateDate_SaleOutDepotBill, LastModDate_SaleOutDepotBill FROM SaleOutDepotBill WHERE ID_SaleOutDepotBill = '{0}'
                SELECT ID_SaleOutDepotBillProduct, No_SaleOutDepotBillProduct, ID_SaleOutDepotBill, Type_FromBill, No_FromBill, No_FromBillProduct, No_Product, Name_Product, Quantity_SaleOutDepotBillProduct, IndentBillOnNetProduct.ID_IndentBillOnNet FROM SaleOutDepotBillProduct LEFT JOIN Product ON SaleOutDepotBillProduct.ID_Product = Product.ID_Product LEFT JOIN IndentBillOnNetProduct ON SaleOutDepotBillProduct.ID_IndentBillOnNetProduct = IndentBillOnNetProduct.ID_IndentBillOnNetProduct WHERE ID_SaleOutDepotBill = '{0}'";

		/// <summary>
		/// The second statement makes one detail row per distinct online order reached through
		/// sale-out bills (Type_FromBill = 2) of this delivery, each with a fresh newid() and the
		/// delivery ID cast back to uniqueidentifier.
		/// </summary>
		private string EXPRESSDELIVERY_CMD = @"SELECT ID_ExpressDelivery, No_ExpressDelivery, Date_ExpressDelivery, Transporter.Name_Transporter AS Transporter_ExpressDelivery, ConsignTel_ExpressDelivery, Consignor_ExpressDelivery, CreateDate_ExpressDelivery, LastModDate_ExpressDelivery, AssessDate_ExpressDelivery FROM ExpressDelivery 
                LEFT JOIN Transporter ON ExpressDelivery.ID_Transporter = Transporter.ID_Transporter WHERE ID_ExpressDelivery = '{0}'
                SELECT newid() AS ID_ExpressDeliveryDetail, CAST('{0}' AS uniqueidentifier) AS ID_ExpressDelivery, ID_IndentBillOnNet
                FROM
                (
                    SELECT DISTINCT(ID_IndentBillOnNet) AS ID_IndentBillOnNet FROM ExpressDeliveryDetail LEFT JOIN SaleOutDepotBill ON ExpressDeliveryDetail.No_FromBill = SaleOutDepotBill.No_SaleOutDepotBill
                    LEFT JOIN SaleOutDepotBillProduct ON SaleOutDepotBill.ID_SaleOutDepotBill = SaleOutDepotBillProduct.ID_SaleOutDepotBill
                    LEFT JOIN IndentBillOnNetProduct ON SaleOutDepotBillProduct.ID_IndentBillOnNetProduct = IndentBillOnNetProduct.ID_IndentBillOnNetProduct
                    WHERE ExpressDeliveryDetail.Type_FromBill = 2 AND ID_IndentBillOnNet IS NOT NULL AND ID_ExpressDelivery = '{0}'
                 ) A";

		private string PRODUCTSTOCKS_CMD = @"SELECT ID_Product, SUM(ISNULL(ProductStocks.AvailableQty_ProductStocks, 0)) AS Quantity_Product FROM ProductStocks WHERE ID_Product = '{0}'GROUP BY ID_Product";

		/// <summary>
		/// The if not exists guard skips an order whose ID is already present, so an order received
		/// twice is inserted only once.
		/// </summary>
		private string INSERTINDENTBILLONNET_CMD = @"if not exists (Select * from IndentBillOnNet Where ID_IndentBillOnNet = @ID_IndentBillOnNet) Begin INSERT INTO IndentBillOnNet (ID_IndentBillOnNet, No_IndentBillOnNet, Date_IndentBillOnNet, ID_Customer, GetMethod_IndentBillOnNet, Name_Linkman, Tel_IndentBillOnNet, Fax_IndentBillOnNet,SendAddr_IndentBillOnNet,InvoiceAddress_Company,InvoiceTitle_Company, TaxCurrency_IndentBillOnNet, Currency_IndentBillOnNet, Disable_IndentBillOnNet, Amount_IndentBillOnNet,GoodsAmount_IndentBillOnNet,TaxAmount_IndentBillOnNet,Comment_IndentBillOnNet,CreateDate_IndentBillOnNet,Name_CustomerAccount,Postcode_IndentBillOnNet) VALUES(@ID_IndentBillOnNet, @No_IndentBillOnNet, @Date_IndentBillOnNet, @ID_Customer, @GetMethod_IndentBillOnNet, @Name_Linkman, @Tel_IndentBillOnNet, @Fax_IndentBillOnNet, @SendAddr_IndentBillOnNet,@InvoiceAddress_Company, @InvoiceTitle_Company, @TaxCurrency_IndentBillOnNet, @Currency_IndentBillOnNet, 0,@Amount_IndentBillOnNet,@GoodsAmount_IndentBillOnNet, @TaxAmount_IndentBillOnNet,@Comment_IndentBillOnNet,@CreateDate_IndentBillOnNet,@Name_CustomerAccount,@Postcode_IndentBillOnNet) end";

		private string INSERTINDENTBILLONNETPRODUCT_CMD = @"If not exists (select * from IndentBillOnNetProduct where ID_IndentBillOnNetProduct = @ID_IndentBillOnNetProduct) Begin INSERT INTO IndentBillOnNetProduct (ID_IndentBillOnNetProduct, No_IndentBillOnNetProduct, ID_IndentBillOnNet, ID_Product, Quantity_IndentBillOnNetProduct, UnitPrice_IndentBillOnNetProduct, Comment_IndentBillOnNetProduct) VALUES(@ID_IndentBillOnNetProduct, @No_IndentBillOnNetProduct, @ID_IndentBillOnNet, @ID_Product, @Quantity_IndentBillOnNetProduct, @UnitPrice_IndentBillOnNetProduct, @Comment_IndentBillOnNetProduct) END";

		/// <summary>
		/// Gives the starting point for order import when no last order ID is held in memory: the
		/// order with the highest No_IndentBillOnNet.
		/// </summary>
		private string GETLASTINDENTBILLONNET_CMD = "SELECT TOP 1 ID_IndentBillOnNet FROM IndentBillOnNet ORDER BY No_IndentBillOnNet DESC";

		/// <summary>
		/// Product lines of one online order; this is the only query PrepareSendDataProduct runs.
		/// </summary>
		private string SELECTINDENTBILLONNETPRODUCT_CMD = "Select ID_IndentBillOnNet,ID_Product,Comment_IndentBillOnNetProduct From IndentBillOnNetProduct Where ID_IndentBillOnNet = '{0}'";

		#endregion

		#region Public declaration
		
		// Struct used by various Win32/2000 API calls.
		private SERVICE_STATUS myServiceStatus;
		
		/// <summary>
		/// Reports the service state to the service control manager, using the handle from
		/// ServiceHandle and the state held in myServiceStatus.
		/// </summary>
		[DllImport("ADVAPI32.DLL")]
		public static extern bool SetServiceStatus (IntPtr hServiceStatus, ref SERVICE_STATUS lpServiceStatus);
		
		/// <summary>
		/// With hModule 0 this returns the full path of the running executable; both config methods
		/// use it to find the profile.
		/// </summary>
		[DllImport("kernel32.dll")]
		public static extern int GetModuleFileName(int hModule,StringBuilder strFullPath,int nSize);
		
		#endregion
	
		#region Private variable
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Milliseconds the worker sleeps after each pass; kept when the profile has no
		/// ReadInterval key.
		/// </summary>
		private int _ReadInterval = 5000;

		/// <summary>
		/// Batch size used in GETUPDATELIST_CMD; kept when the profile has no MaxRecordOnceRead
		/// key.
		/// </summary>
		private int _MaxRecordOnceRead = 20;

		private string _SqlConnectString = "";

		/// <summary>
		/// Host and port placed into every remote URL built by GetURL.
		/// </summary>
		public string _ServerName = "";

		public string _Port = "";

		/// <summary>
		/// Chooses the URL scheme in GetURL and the case taken in RegisterChannel; read from the
		/// profile as the enum's integer value.
		/// </summary>
		private RequestProtocal _Protocal = RequestProtocal.Tcp;

		/// <summary>
		/// Guid.Empty means not yet known, and NewIndentBillOnNet then loads it from the database;
		/// after each committed import it holds the ID of the last order received.
		/// </summary>
		private Guid _LastIndentBillOnNetID = Guid.Empty;

		/// <summary>
		/// Set by OnStop and OnShutdown; the worker checks it before each pass and before each
		/// queue row.
		/// </summary>
		private bool _StopService = false;

		private System.Runtime.Remoting.Channels.IChannel _Channel = null;

		private Thread _WorkThread = null;	

		/// <summary>
		/// Starts at 0 with a maximum of 1: the worker releases it once as it exits, and the stop
		/// handlers block on WaitOne until then.
		/// </summary>
		private Semaphore _HasStopped = new Semaphore(0, 1);

		#endregion

		#region Construct

		/// <summary>
		/// Only sets the service properties; configuration is read later, in OnStart.
		/// </summary>
		public ZalriLor()
		{
			InitializeComponent();
		}

		#endregion

		#region Service Overrides

		/// <summary>
		/// Reports start pending, starts the worker, then reports running; only currentState is set
		/// in myServiceStatus, the other fields keep their values.
		/// </summary>
		protected override void OnStart(string[] args)
		{
			IntPtr handle = ServiceHandle;

			// Update the service state to Start Pending.
			myServiceStatus.currentState = (int)State.SERVICE_START_PENDING;
			SetServiceStatus (handle, ref myServiceStatus);

            StartDTS();

			// Update the service state to Running.
			myServiceStatus.currentState = (int)State.SERVICE_RUNNING;
			SetServiceStatus (handle, ref myServiceStatus);
		}

		/// <summary>
		/// Waits for the worker to finish its current pass, including a sleep of up to
		/// _ReadInterval, before writing the profile and logging the thread state.
		/// </summary>
		protected override void OnShutdown()
		{
			_StopService = true;

			_HasStopped.WaitOne();

			WriteConfigFile();

			EventLog.WriteEntry(SERVICE_NAME + ".OnShutdown", DateTime.Now.ToLongTimeString() + " - OnStop Worker thread state = " + _WorkThread.ThreadState.ToString());

			this.ExitCode = 0;
		}

		/// <summary>
		/// Same handshake as OnShutdown: set the flag, wait for the worker's release, then log and
		/// return exit code 0.
		/// </summary>
		protected override void OnStop()
		{
			_StopService = true;

			_HasStopped.WaitOne();

			EventLog.WriteEntry(SERVICE_NAME + ".OnStop", DateTime.Now.ToLongTimeString() + " - OnStop Worker thread state = " + _WorkThread.ThreadState.ToString());
			
			this.ExitCode = 0;

			base.OnStop();
		}

		#endregion

		#region Core methods

		/// <summary>
		/// The path is cut just after its last backslash, so a path such as dir\ZalriLor.exe
		/// becomes dir\ and the profile is read from dir\ZalriLor.Config. Numeric settings default
		/// to their current values passed as strings, so a missing key leaves them unchanged, while
		/// text that is not a number makes Convert throw.
		/// </summary>
		private void ReadConfigFile()
		{
			XMLProfile xmlProfile = new XMLProfile();

			StringBuilder path = new StringBuilder(256);
			GetModuleFileName(0, path, path.Capacity);
			string pathName = System.Convert.ToString(path);
			pathName = pathName.Remove(pathName.LastIndexOf("\\") + 1);

			xmlProfile.ReadFile(pathName + this.PROFILENAME);
			_ReadInterval = System.Convert.ToInt32(xmlProfile.GetProfileString(this.SECTIONNAME, this.READINTERVAL_KEYNAME, _ReadInterval.ToString()));
			_MaxRecordOnceRead = System.Convert.ToInt32(xmlProfile.GetProfileString(this.SECTIONNAME, this.MAXRECORDONCEREAD_KEYNAME, _MaxRecordOnceRead.ToString()));
			_SqlConnectString = xmlProfile.GetProfileString(this.SECTIONNAME, this.SQLCONNECTSTRING_KEYNAME, "");
			_ServerName = xmlProfile.GetProfileString(this.SECTIONNAME, this.SERVERNAME_KEYNAME, "");
			_Port = xmlProfile.GetProfileString(this.SECTIONNAME, this.PORT_KEYNAME, "");
			_Protocal = (RequestProtocal)System.Convert.ToInt16(xmlProfile.GetProfileString(this.SECTIONNAME, PROTOCAL_KEYNAME, ((int)RequestProtocal.Tcp).ToString()));
		}

		/// <summary>
		/// Locates the profile the same way as ReadConfigFile, loads it and writes it back to the
		/// same path.
		/// </summary>
		private void WriteConfigFile()
		{
			XMLProfile xmlProfile = new XMLProfile();

			StringBuilder path = new StringBuilder(256);
			GetModuleFileName(0, path, path.Capacity);
			string pathName = System.Convert.ToString(path);
			pathName = pathName.Remove(pathName.LastIndexOf("\\") + 1);

			xmlProfile.ReadFile(pathName + PROFILENAME);

			xmlProfile.WriteFile(pathName + PROFILENAME);
		}

		/// <summary>
		/// The profile must be read before the thread starts, because the worker builds its
		/// connection from _SqlConnectString at once.
		/// </summary>
		private void StartDTS()
		{
			ReadConfigFile();

			_WorkThread = new Thread(new ThreadStart(WorkThread));
			_WorkThread.Start();

			EventLog.WriteEntry(SERVICE_NAME + ".OnStart", DateTime.Now.ToLongTimeString() + " - Worker thread state = " + _WorkThread.ThreadState.ToString());

		}

		/// <summary>
		/// Each pass opens the connection if needed, sends the queue batch, imports new orders and
		/// closes the connection. An exception is logged and ends only that pass; rows not yet
		/// deleted stay queued and are sent again on a later pass.
		/// </summary>
		public void WorkThread()
		{
			SqlConnection conn = new SqlConnection(_SqlConnectString);
			bool bSleep = true;

			while(!_StopService)
			{
				try
				{
					if(conn.State == ConnectionState.Closed) 
						conn.Open();
					DataTable table = DataEngine.ReadDataToTable(conn, string.Format(GETUPDATELIST_CMD, _MaxRecordOnceRead));
					// Checking _StopService per row lets a stop take effect without finishing the
					// whole batch.
					for(int i=0; i<table.Rows.Count && !_StopService; i++)
					{
						// PrepareSendData runs before TransferData as its argument; && means the
						// product query and send are skipped when TransferData returns false, and
						// the row is deleted only when both return true.
						if(TransferData(table.Rows[i], PrepareSendData(conn, table.Rows[i])) && TransferDataProduct(table.Rows[i], PrepareSendDataProduct(conn, table.Rows[i])))
							DataEngine.ExecuteCommand(conn, string.Format(DELETEUPDATELIST_CMD, table.Rows[i]["ID_UpdateList"]));
					}

					// Runs on every pass, even when the queue batch was empty.
					NewIndentBillOnNet(conn);
				}
				catch(Exception e)
				{
					Trace.WriteLine(e.ToString());
					EventLog.WriteEntry(SERVICE_NAME + ".WorkerThread", DateTime.Now.ToLongTimeString() + " - Worker thread state = " + _WorkThread.ThreadState.ToString() + "\r\n Exception: " + e.ToString());
					if(conn.State != ConnectionState.Closed) 
						conn.Close();
				}
				// The connection is closed after every pass, so each pass starts with a fresh
				// open.
				if(conn.State != ConnectionState.Closed) 
					conn.Close();
				if(bSleep)
					Thread.Sleep(_ReadInterval);
			}

			// Closes a connection still open after the loop ends.
			if(conn.State == ConnectionState.Connecting || conn.State == ConnectionState.Open) 
				conn.Close();

			// Must be reached for OnStop and OnShutdown to return; they block until this release.
			_HasStopped.Release();
		}

		/// <summary>
		/// Returns null for a modified online order or any row in the Consigning state, so those
		/// are sent with no data. A type not listed in the switch yields an empty DataSet; a listed
		/// type yields the tables of its query, two for the multi-statement bills.
		/// </summary>
		private DataSet PrepareSendData(SqlConnection conn, DataRow row)
		{
			if(conn.State == ConnectionState.Closed) 
				conn.Open();
			
			if(((UpdateState)row["Status_UpdateList"] == UpdateState.Modified && (UpdateType)row["Type_UpdateList"] == UpdateType.IndentBillOnNet ) || (UpdateState)row["Status_UpdateList"] == UpdateState.Consigning)
				return null;

			DataSet dataSet = new DataSet();

			switch((UpdateType)row["Type_UpdateList"])
			{
				case UpdateType.Customer:
					dataSet = DataEngine.ReadDataToDataSet(conn, string.Format(SELECTCUSTOMER_CMD, (row["IDObject_UpdateList"]).ToString()));
					break;
				case UpdateType.Product:
					dataSet = DataEngine.ReadDataToDataSet(conn, string.Format(SELECTPRODUCT_CMD, (row["IDObject_UpdateList"]).ToString()));
					break;
				case UpdateType.IndentBillOnNet:
					dataSet = DataEngine.ReadDataToDataSet(conn, string.Format(SELECTINDENTBILLONNET_CMD, (row["IDObject_UpdateList"]).ToString()));
					break;
				case UpdateType.SaleBill:
					dataSet = DataEngine.ReadDataToDataSet(conn, string.Format(SELECTSALEBILL_CMD, (row["IDObject_UpdateList"]).ToString()));
					break;
				case UpdateType.SaleRtnBill:
					dataSet = DataEngine.ReadDataToDataSet(conn, string.Format(SELECTSALERTNBILL_CMD, (row["IDObject_UpdateList"]).ToString()));
					break;
				case UpdateType.SaleOutBill:
					dataSet = DataEngine.ReadDataToDataSet(conn, string.Format(SELECTSALEOUTBILL_CMD, (row["IDObject_UpdateList"]).ToString()));
					break;
				case UpdateType.ExpressDelivery:
					dataSet = DataEngine.ReadDataToDataSet(conn, string.Format(EXPRESSDELIVERY_CMD, (row["IDObject_UpdateList"]).ToString()));
					break;
				case UpdateType.ProductStocks:
					dataSet = DataEngine.ReadDataToDataSet(conn, string.Format(PRODUCTSTOCKS_CMD, (row["IDObject_UpdateList"]).ToString()));
					break;
			}

			return dataSet;
		}

		/// <summary>
		/// Applies the same null rule as PrepareSendData; only an IndentBillOnNet row gets its
		/// product lines, every other type gets an empty DataSet.
		/// </summary>
		private DataSet PrepareSendDataProduct(SqlConnection conn, DataRow row)
		{
			if(conn.State == ConnectionState.Closed) 
				conn.Open();

			if(((UpdateState)row["Status_UpdateList"] == UpdateState.Modified && (UpdateType)row["Type_UpdateList"] == UpdateType.IndentBillOnNet ) || (UpdateState)row["Status_UpdateList"] == UpdateState.Consigning)
				return null;

			DataSet dataSet = new DataSet();

			switch((UpdateType)row["Type_UpdateList"])
			{
				case UpdateType.IndentBillOnNet:
					dataSet = DataEngine.ReadDataToDataSet(conn, string.Format(SELECTINDENTBILLONNETPRODUCT_CMD, (row["IDObject_UpdateList"]).ToString()));
					break;
				default:
					break;
			}
			return dataSet;
		}

		/// <summary>
		/// Writes the exception to the trace and rethrows it, so the worker's catch logs it and the
		/// queue row is kept.
		/// </summary>
		private bool TransferData(DataRow row, DataSet dataSet)
		{
			try
			{
				return RequestObj.SendData((Guid)row["IDObject_UpdateList"], (UpdateType)row["Type_UpdateList"], (UpdateState)row["Status_UpdateList"], dataSet);
			}
			catch(Exception e)
			{
				System.Diagnostics.Trace.WriteLine( e.ToString());
				throw(e);
			}
		}
		/// <summary>
		/// Same pattern as TransferData for the product-line call; it is reached only when
		/// TransferData returned true.
		/// </summary>
		private bool TransferDataProduct(DataRow row,DataSet dataSetProduct)
		{
			try
			{
				return RequestObj.SendDataProduct((Guid)row["IDObject_UpdateList"], (UpdateType)row["Type_UpdateList"], (UpdateState)row["Status_UpdateList"], dataSetProduct);
			}
			catch(Exception e)
			{
				System.Diagnostics.Trace.WriteLine( e.ToString());
				throw(e);
			}
		}

		/// <summary>
		/// Finds the last known order ID, asks the remote object for orders through GetData, and
		/// inserts orders from Tables[0] and their lines from Tables[1]. If the database holds no
		/// orders, the ID stays Guid.Empty and that is what GetData receives. Always returns true;
		/// failures surface as exceptions.
		/// </summary>
		private bool NewIndentBillOnNet(SqlConnection conn)
		{
			if(conn.State == ConnectionState.Closed) 
				conn.Open();
			if(_LastIndentBillOnNetID == Guid.Empty)
			{
				DataTable tableMaxNo = DataEngine.ReadDataToTable(conn, GETLASTINDENTBILLONNET_CMD);
				if(tableMaxNo.Rows.Count == 1)
				{
					_LastIndentBillOnNetID = (Guid)tableMaxNo.Rows[0]["ID_IndentBillOnNet"];
				}
			}

			DataSet dataSet = RequestObj.GetData(_LastIndentBillOnNetID);
			if(dataSet != null && dataSet.Tables[0].Rows.Count > 0)
			{
				// adapter.Update runs InsertCommand only for rows whose RowState is Added, so the
				// received rows need that state after this call for any insert to happen.
				DataEngine.ChangeRowState(dataSet);
				try
				{
					DataEngine.Begin(conn, true);
					SqlCommand cmd = DataEngine.CreateCommand(conn, INSERTINDENTBILLONNET_CMD);

					// Each parameter names a source column, so Update copies that column of every
					// row into the parameter before running the insert.
					cmd.Parameters.Add("@ID_IndentBillOnNet", SqlDbType.UniqueIdentifier, 16, "ID_IndentBillOnNet");
					cmd.Parameters.Add("@No_IndentBillOnNet", SqlDbType.NVarChar, 64, "No_IndentBillOnNet");
					cmd.Parameters.Add("@Date_IndentBillOnNet", SqlDbType.DateTime, 9, "Date_IndentBillOnNet");
					cmd.Parameters.Add("@ID_Customer", SqlDbType.UniqueIdentifier, 16, "ID_Customer");
					cmd.Parameters.Add("@GetMethod_IndentBillOnNet", SqlDbType.NVarChar, 64, "GetMethod_IndentBillOnNet");
					cmd.Parameters.Add("@Name_Linkman", SqlDbType.NVarChar, 64, "Name_Linkman");
					cmd.Parameters.Add("@Tel_IndentBillOnNet", SqlDbType.NVarChar, 128, "Tel_IndentBillOnNet");
					cmd.Parameters.Add("@Fax_IndentBillOnNet", SqlDbType.NVarChar, 128, "Fax_IndentBillOnNet");
					cmd.Parameters.Add("@SendAddr_IndentBillOnNet", SqlDbType.NVarChar, 256, "SendAddr_IndentBillOnNet");
					cmd.Parameters.Add("@InvoiceAddress_Company", SqlDbType.NVarChar, 256, "InvoiceAddress_Company");
					cmd.Parameters.Add("@InvoiceTitle_Company", SqlDbType.NVarChar, 64, "InvoiceTitle_Company");
					cmd.Parameters.Add("@TaxCurrency_IndentBillOnNet", SqlDbType.NVarChar, 64, "TaxCurrency_IndentBillOnNet");
					cmd.Parameters.Add("@Currency_IndentBillOnNet", SqlDbType.NVarChar, 64, "Currency_IndentBillOnNet");
					cmd.Parameters.Add("@Amount_IndentBillOnNet", SqlDbType.Decimal, 9, "Amount_IndentBillOnNet");
					cmd.Parameters.Add("@GoodsAmount_IndentBillOnNet", SqlDbType.Decimal, 9, "GoodsAmount_IndentBillOnNet");
					cmd.Parameters.Add("@TaxAmount_IndentBillOnNet", SqlDbType.Decimal, 9, "TaxAmount_IndentBillOnNet");
					cmd.Parameters.Add("@Comment_IndentBillOnNet", SqlDbType.NVarChar, 256, "Comment_IndentBillOnNet");
					cmd.Parameters.Add("@CreateDate_IndentBillOnNet", SqlDbType.DateTime, 9, "CreateDate_IndentBillOnNet");
					cmd.Parameters.Add("@Name_CustomerAccount", SqlDbType.NVarChar, 64, "Name_CustomerAccount");
					cmd.Parameters.Add("@Postcode_IndentBillOnNet", SqlDbType.NVarChar, 64, "Postcode_IndentBillOnNet");

					SqlDataAdapter adapter = new SqlDataAdapter();
					
					adapter.InsertCommand = cmd;
					
					SqlCommandBuilder commandBuilder = new SqlCommandBuilder(adapter);
					// Runs INSERTINDENTBILLONNET_CMD once per order row in Tables[0].
					adapter.Update(dataSet.Tables[0]);

					cmd = DataEngine.CreateCommand(conn, INSERTINDENTBILLONNETPRODUCT_CMD);
					cmd.Parameters.Add("@ID_IndentBillOnNetProduct", SqlDbType.UniqueIdentifier, 16, "ID_IndentBillOnNetProduct");
					cmd.Parameters.Add("@No_IndentBillOnNetProduct", SqlDbType.NVarChar, 64, "No_IndentBillOnNetProduct");
					cmd.Parameters.Add("@ID_IndentBillOnNet", SqlDbType.UniqueIdentifier, 16, "ID_IndentBillOnNet");
					cmd.Parameters.Add("@ID_Product", SqlDbType.UniqueIdentifier, 16, "ID_Product");
					cmd.Parameters.Add("@Quantity_IndentBillOnNetProduct", SqlDbType.Decimal, 9, "Quantity_IndentBillOnNetProduct");
					cmd.Parameters.Add("@UnitPrice_IndentBillOnNetProduct", SqlDbType.Decimal, 9, "UnitPrice_IndentBillOnNetProduct");
					cmd.Parameters.Add("@Comment_IndentBillOnNetProduct", SqlDbType.NVarChar, 256, "Comment_IndentBillOnNetProduct");

					adapter = new SqlDataAdapter();
					adapter.InsertCommand = cmd;
					commandBuilder = new SqlCommandBuilder(adapter);
					// Runs the product-line insert once per row in Tables[1]; both tables are
					// written before the commit, so orders and their lines are committed together.
					adapter.Update(dataSet.Tables[1]);

					DataEngine.Commit(cmd.Transaction, true);

					// The last row of Tables[0] is taken as the newest; for example, with three
					// orders returned, the third order's ID is passed to the next GetData call.
					_LastIndentBillOnNetID =  (Guid)(dataSet.Tables[0].Rows[dataSet.Tables[0].Rows.Count-1]["ID_IndentBillOnNet"]);
					EventLog.WriteEntry(SERVICE_NAME + ".WorkerThread", DateTime.Now.ToLongTimeString() + " Insert Success" + dataSet.Tables[0].Rows.Count.ToString() + " items.\r\nLastIndentBillOnNet No:" + (dataSet.Tables[0].Rows[dataSet.Tables[0].Rows.Count-1]["No_IndentBillOnNet"]).ToString());
				}
				catch(Exception e)
				{
					// Rolls back and rethrows, leaving _LastIndentBillOnNetID unchanged so the
					// same starting ID is sent to GetData on the next pass.
					DataEngine.RollBack();
					throw(e);
				}
			}

			return true;
		}

		#endregion

		#region Property
		/// <summary>
		/// Each access builds a new remoting proxy for ZalriLor.Facade.rem at the URL from GetURL;
		/// Activator.GetObject makes no network call until a method is invoked on the proxy.
		/// </summary>
		private ICommon RequestObj
		{
			get
			{
				return (ICommon)Activator.GetObject(typeof(ICommon), GetURL("ZalriLor.Facade.rem"));
			}
		}
		

		#endregion

		#region RemotingFoundation 
		/// <summary>
		/// Builds an HttpChannel named ZalriLor with SOAP client and server formatter sinks and
		/// registers it with security enabled.
		/// </summary>
		private void RegisterChannel()
		{
			IDictionary properties = new Hashtable();
			properties["name"] = "ZalriLor";
			switch(_Protocal)
			{
				case RequestProtocal.Tcp:
					_Channel = new HttpChannel(properties, new SoapClientFormatterSinkProvider(), new SoapServerFormatterSinkProvider()); 
					break;
				case RequestProtocal.Http:
					_Channel = new HttpChannel(properties, new SoapClientFormatterSinkProvider(), new SoapServerFormatterSinkProvider()); 
					break;
			}
		
			
			ChannelServices.RegisterChannel(_Channel,true);
		}

		/// <summary>
		/// Clearing _Channel after unregistering means a second call does nothing.
		/// </summary>
		private void UnRegisterChannel()
		{
			if(_Channel != null)
			{
				ChannelServices.UnregisterChannel(_Channel);
				_Channel = null;
			}
		}

		public string GetURL(string link)
		{
			StringBuilder url = new StringBuilder();
			switch(_Protocal)
			{
				case RequestProtocal.Tcp:
					url.Append("tcp");
					break;
				case RequestProtocal.Http:
					url.Append("http");
					break;
			}
			url.AppendFormat("://{0}:{1}/{2}", _ServerName, _Port, link);

			return url.ToString();
		}
		#endregion

		#region Component Designer generated code
		
		/// <summary>
		/// CanStop and CanShutdown let the service control manager deliver OnStop and OnShutdown;
		/// AutoLog writes the standard start and stop entries to the event log.
		/// </summary>
		private void InitializeComponent()
		{
			this.ServiceName = "ZalriLor";
			this.AutoLog = true;
			this.CanStop = true;
            this.CanShutdown = true;
        }

        /// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// components stays null unless designer code assigns it, so usually only the base
			// class releases resources here.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion
	}
}
