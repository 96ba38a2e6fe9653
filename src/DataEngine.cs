namespace ZalriLor
{
	#region Using Directive
	using System.Data;
	using System.Data.SqlClient;
	#endregion

	/// <summary>
	/// Reads and writes the local database; keeps the one transaction that Begin opens, for
	/// CreateCommand and RollBack.
	/// </summary>
	public static class DataEngine
	{
		#region Private variable
		private static SqlTransaction _Transaction = null;
		#endregion

		#region Read and execute
		public static DataTable ReadDataToTable(SqlConnection conn, string sql)
		{
			return ReadDataToDataSet(conn, sql).Tables[0];
		}

		public static DataSet ReadDataToDataSet(SqlConnection conn, string sql)
		{
			DataSet dataSet = new DataSet();
			SqlDataAdapter adapter = new SqlDataAdapter(CreateCommand(conn, sql));
			adapter.Fill(dataSet);
			return dataSet;
		}

		public static int ExecuteCommand(SqlConnection conn, string sql)
		{
			return CreateCommand(conn, sql).ExecuteNonQuery();
		}

		/// <summary>
		/// Marks every unchanged row Added, so that a data adapter inserts it.
		/// </summary>
		public static void ChangeRowState(DataSet dataSet)
		{
			foreach (DataTable table in dataSet.Tables)
			{
				foreach (DataRow row in table.Rows)
				{
					if (row.RowState == DataRowState.Unchanged)
						row.SetAdded();
				}
			}
		}
		#endregion

		#region Transaction
		/// <summary>
		/// Begins a transaction on conn, opening it first when Open is set, and keeps it.
		/// </summary>
		public static SqlTransaction Begin(SqlConnection conn, bool Open)
		{
			if (Open && conn.State == ConnectionState.Closed)
				conn.Open();
			_Transaction = conn.BeginTransaction();
			return _Transaction;
		}

		/// <summary>
		/// Makes a command on conn, in the kept transaction while one is open.
		/// </summary>
		public static SqlCommand CreateCommand(SqlConnection conn, string sql)
		{
			SqlCommand cmd = new SqlCommand(sql, conn);
			if (_Transaction != null && _Transaction.Connection == conn)
				cmd.Transaction = _Transaction;
			return cmd;
		}

		/// <summary>
		/// Commits the transaction and, when Forget is set, no longer keeps it.
		/// </summary>
		public static void Commit(SqlTransaction transaction, bool Forget)
		{
			transaction.Commit();
			if (Forget && transaction == _Transaction)
				_Transaction = null;
		}

		public static void RollBack()
		{
			if (_Transaction != null && _Transaction.Connection != null)
				_Transaction.Rollback();
			_Transaction = null;
		}
		#endregion
	}
}
