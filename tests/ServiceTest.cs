/*
 * Runs ZalriLor end to end against a fresh Shop for each test. Rows are put straight into the
 * database through Shop.Scalar and Shop.Change, then Facade and the service are started, and the
 * test polls with Shop.WaitUntil until the service has acted. What the service sent is read back
 * from the XML files that Facade writes under the Shop's received folder, and what it imported is
 * read from the database again. Disposing each Shop kills its processes and deletes its folder.
 */
namespace ZalriLor.Tests
{
	#region Using Directive
	using System;
	using System.Data;
	using System.IO;
	using System.Text.RegularExpressions;
	using System.Threading;
	using Xunit;

	using global::ZalriLor.Interface;
	#endregion

	/// <summary>
	/// What ZalriLor does, run as its users run it; the tests run one after another.
	/// </summary>
	public class ServiceTest
	{
		/// <summary>
		/// Five UpdateList rows cover three states and four types. The Modified and Consigning rows
		/// name IDs that have no row in any table, so their files are expected to hold "null",
		/// which is what Facade writes when it is sent no set.
		/// </summary>
		[Fact]
		public void SendsEachChangeByItsTypeAndStateThenDeletesIt()
		{
			using (Shop shop = new Shop(RequestProtocal.Tcp))
			{
				Guid customer = Guid.NewGuid(), order = Guid.NewGuid(), product = Guid.NewGuid(), modified = Guid.NewGuid(), consigned = Guid.NewGuid(), sale = Guid.NewGuid();
				shop.Scalar("INSERT INTO Customer (ID_Customer, Name_Customer) VALUES (@p0, @p1)", customer, "Customer A");
				shop.Scalar("INSERT INTO IndentBillOnNet (ID_IndentBillOnNet, Comment_IndentBillOnNet) VALUES (@p0, @p1)", order, "Order A");
				shop.Scalar("INSERT INTO IndentBillOnNetProduct (ID_IndentBillOnNetProduct, ID_IndentBillOnNet, ID_Product) VALUES (@p0, @p1, @p2)", Guid.NewGuid(), order, product);
				shop.Scalar("INSERT INTO SaleBill (ID_SaleBill, No_SaleBill) VALUES (@p0, @p1)", sale, "S001");
				shop.Scalar("INSERT INTO SaleBillProduct (ID_SaleBillProduct, ID_SaleBill, Quantity_SaleBillProduct) VALUES (@p0, @p1, @p2)", Guid.NewGuid(), sale, 2.5m);
				shop.Change(customer, UpdateType.Customer, UpdateState.Added);
				shop.Change(order, UpdateType.IndentBillOnNet, UpdateState.Added);
				shop.Change(modified, UpdateType.IndentBillOnNet, UpdateState.Modified);
				shop.Change(consigned, UpdateType.SaleOutBill, UpdateState.Consigning);
				shop.Change(sale, UpdateType.SaleBill, UpdateState.Added);
				// Facade is started before the service, so it is already listening when the
				// service starts.
				shop.StartFacade();
				shop.StartService();

				// An empty UpdateList means the service handled and deleted every row; WaitUntil
				// gives it up to 20 seconds.
				Assert.True(Shop.WaitUntil(() => (int)shop.Scalar("SELECT COUNT(*) FROM UpdateList") == 0));
				Assert.Equal("Customer A", Read(shop, "Customer_" + customer + "_Added").Tables[0].Rows[0]["Name_Customer"]);
				Assert.Equal("Order A", Read(shop, "IndentBillOnNet_" + order + "_Added").Tables[0].Rows[0]["Comment_IndentBillOnNet"]);
				// The added order is expected twice: once as its own set, and once in a second
				// set, named with .Product, whose first table holds its lines.
				Assert.Equal(product, Read(shop, "IndentBillOnNet_" + order + "_Added.Product").Tables[0].Rows[0]["ID_Product"]);
				Assert.Equal("null", shop.Received("IndentBillOnNet_" + modified + "_Modified"));
				Assert.Equal("null", shop.Received("SaleOutBill_" + consigned + "_Consigning.Product"));
				DataSet saleBill = Read(shop, "SaleBill_" + sale + "_Added");
				Assert.Equal("S001", saleBill.Tables[0].Rows[0]["No_SaleBill"]);
				// The value 2.5 checks that a decimal keeps its value through the database, the
				// sent set and its XML.
				Assert.Equal(2.5m, saleBill.Tables[1].Rows[0]["Quantity_SaleBillProduct"]);
				Assert.True(shop.StopService());
				// Exactly one OnStart entry shows that the service started only once during the
				// run.
				Assert.Equal(1, Regex.Matches(shop.EventLog, "ZalriLor.OnStart").Count);
			}
		}

		[Fact]
		public void ImportsTheNewOrdersWithTheirLinesOnceOverHttp()
		{
			using (Shop shop = new Shop(RequestProtocal.Http))
			{
				// The order held is in both the local database and the orders file, with the
				// comment "shop" there and "local" here. The orders first and last are only in the
				// file, and the order numbered 009 is only here.
				Guid first = Guid.NewGuid(), held = Guid.NewGuid(), last = Guid.NewGuid();
				shop.Scalar("INSERT INTO IndentBillOnNet (ID_IndentBillOnNet, No_IndentBillOnNet, Comment_IndentBillOnNet) VALUES (@p0, @p1, @p2)", held, "002", "local");
				shop.Scalar("INSERT INTO IndentBillOnNet (ID_IndentBillOnNet, No_IndentBillOnNet) VALUES (@p0, @p1)", Guid.NewGuid(), "009");
				File.WriteAllText(Path.Combine(shop.Folder, "orders.xml"), "<Orders>" + Order(first, "001") + Order(held, "002") + Order(last, "003") + "</Orders>");
				shop.StartFacade();
				shop.StartService();

				// Three lines, one for each order in the file, show that the import has run.
				Assert.True(Shop.WaitUntil(() => (int)shop.Scalar("SELECT COUNT(*) FROM IndentBillOnNetProduct") == 3));
				// With a read interval of 300 ms, this wait lets several more passes run, so the
				// counts below would catch an order or line imported twice.
				Thread.Sleep(1000);
				// Four orders are the two local ones plus first and last, so held is not added
				// again. Its comment is expected to stay "local", not be overwritten with "shop".
				Assert.Equal(4, shop.Scalar("SELECT COUNT(*) FROM IndentBillOnNet"));
				Assert.Equal(3, shop.Scalar("SELECT COUNT(*) FROM IndentBillOnNetProduct"));
				Assert.Equal("local", shop.Scalar("SELECT Comment_IndentBillOnNet FROM IndentBillOnNet WHERE ID_IndentBillOnNet = @p0", held));
				// The amounts 12.5 and 6.25 that Order writes are expected to reach the database
				// as decimals.
				Assert.Equal(12.5m, shop.Scalar("SELECT Amount_IndentBillOnNet FROM IndentBillOnNet WHERE ID_IndentBillOnNet = @p0", last));
				Assert.Equal(6.25m, shop.Scalar("SELECT UnitPrice_IndentBillOnNetProduct FROM IndentBillOnNetProduct WHERE ID_IndentBillOnNet = @p0", first));
				Assert.True(shop.StopService());
			}
		}

		[Fact]
		public void KeepsChangesWhileTheShopIsDownSendsThemOnceUpAndStops()
		{
			using (Shop shop = new Shop(RequestProtocal.Tcp))
			{
				Guid customer = Guid.NewGuid();
				shop.Scalar("INSERT INTO Customer (ID_Customer, Name_Customer) VALUES (@p0, @p1)", customer, "Customer B");
				shop.Change(customer, UpdateType.Customer, UpdateState.Added);
				// Only the service is started; Facade is not running, so the change has nowhere to
				// go.
				shop.StartService();

				// A log entry naming ZalriLor.WorkerThread shows that the worker has run. EventLog
				// is read only once the log folder exists, because it throws before then.
				Assert.True(Shop.WaitUntil(() => Directory.Exists(Path.Combine(shop.Folder, "eventlog")) && shop.EventLog.Contains("ZalriLor.WorkerThread")));
				Thread.Sleep(1000);
				// The row is expected to stay in UpdateList while nothing could be sent.
				Assert.Equal(1, shop.Scalar("SELECT COUNT(*) FROM UpdateList"));
				// Once Facade is up, the same row is expected to go out and be deleted without the
				// service being restarted.
				shop.StartFacade();
				Assert.True(Shop.WaitUntil(() => (int)shop.Scalar("SELECT COUNT(*) FROM UpdateList") == 0));
				Assert.NotNull(shop.Received("Customer_" + customer + "_Added"));
				Assert.True(shop.StopService());
				Assert.Contains("ZalriLor.OnStop", shop.EventLog);
			}
		}

		[Fact]
		public void StartsWithAReadIntervalOfAMinute()
		{
			// With a read interval of a minute, OnStart is still expected in the log within
			// WaitUntil's 20 seconds. This test never calls StopService; Dispose kills the
			// service.
			using (Shop shop = new Shop(RequestProtocal.Tcp, 60000))
			{
				shop.StartService();

				Assert.True(Shop.WaitUntil(() => Directory.Exists(Path.Combine(shop.Folder, "eventlog")) && shop.EventLog.Contains("ZalriLor.OnStart")));
			}
		}

		/// <summary>
		/// Parses a file that Facade wrote together with its schema, so columns come back with
		/// their types, such as Guid and decimal, for the comparisons.
		/// </summary>
		private static DataSet Read(Shop shop, string name)
		{
			DataSet dataSet = new DataSet();
			dataSet.ReadXml(new StringReader(shop.Received(name)), XmlReadMode.ReadSchema);
			return dataSet;
		}

		/// <summary>
		/// Builds one order and its one line as Facade's orders file holds them. Each call gives
		/// the line a new ID, and every order gets amount 12.5, comment "shop" and a line price of
		/// 6.25.
		/// </summary>
		private static string Order(Guid ID, string No)
		{
			return string.Format("<IndentBillOnNet><ID_IndentBillOnNet>{0}</ID_IndentBillOnNet><No_IndentBillOnNet>{1}</No_IndentBillOnNet><Amount_IndentBillOnNet>12.5</Amount_IndentBillOnNet><Comment_IndentBillOnNet>shop</Comment_IndentBillOnNet></IndentBillOnNet>"
				+ "<IndentBillOnNetProduct><ID_IndentBillOnNetProduct>{2}</ID_IndentBillOnNetProduct><ID_IndentBillOnNet>{0}</ID_IndentBillOnNet><UnitPrice_IndentBillOnNetProduct>6.25</UnitPrice_IndentBillOnNetProduct></IndentBillOnNetProduct>", ID, No, Guid.NewGuid());
		}
	}
}
