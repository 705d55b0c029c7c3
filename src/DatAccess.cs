/*
 * Runs SQL Server stored procedures for holiday and date work: it reads holiday names into a
 * DataTable, stages a list of holiday dates, and runs a date load for one year. Each public method
 * sets a procedure name and timeout through SqlCommandInitProps, then opens a new connection with
 * SqlCommandSetConnection, which stores it in m_Connection. Its finally block closes that
 * connection if it is still open. Every connection routes server info messages to
 * SqlMessageEventHandler. That handler parses messages from the procedure PrintInfoMessage into
 * InfoMessageItemQueue, which DateLoad creates afresh on each call.
 */
namespace Renvefen.DataAccess
{
    using System;
    using System.Data;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Reflection;
    using System.Diagnostics;

    /// <summary>
    /// HolidayDate is a string, but it becomes the value of a SmallDateTime parameter, so it must
    /// be text that converts to a date.
    /// </summary>
    public struct HolDateItem
    {
        public int HolidayNameID;
        public string HolidayDate;
    }

    /// <summary>
    /// Built by SqlMessageEventHandler, which splits one server message into a timestamp part and a
    /// text part.
    /// </summary>
    public struct InfoMessageItem
    {
        public string MessageDateTime;
        public string Message;
    }

    public class DateAgingDataAccess
    {

        #region members

        /// <summary>
        /// Holds only the most recently opened connection, which is the one each finally block
        /// checks and closes.
        /// </summary>
        SqlConnection m_Connection;
        string m_ConnectionString = String.Empty;
        Queue<InfoMessageItem> m_InfoMessageItemQueue;

        #endregion

        #region constructors

        public DateAgingDataAccess()
        {
        }

        public DateAgingDataAccess(string ConnectionString)
        {
            m_ConnectionString = ConnectionString;
        }

        #endregion

        #region properties

        public string ConnectionString
        {
            get
            {
                return m_ConnectionString;
            }
            set
            {
                m_ConnectionString = value;
            }
        }

        public Queue<InfoMessageItem> InfoMessageItemQueue
        {
            get
            {
                return m_InfoMessageItemQueue;
            }
        }

        #endregion

        #region public

        public DataTable GetHolidayNames()
        {
            SqlCommand cmm = new SqlCommand();
            try
            {
                // The procedure name is taken by reflection from the current method, so here it is
                // GetHolidayNames.
                SqlCommandInitProps(cmm, System.Reflection.MethodBase.GetCurrentMethod().Name);
                SqlCommandSetConnection(cmm);
                SqlDataAdapter da = new SqlDataAdapter();
                da.SelectCommand = cmm;
                DataTable dt = new DataTable();
                da.Fill(dt);
                // The connection is closed on success, and the finally block skips a second Close
                // because the state is then Closed.
                m_Connection.Close();
                return dt;
            }
            finally
            {

                if (!(m_Connection == null ||
                m_Connection.State == ConnectionState.Closed))
                {
                    m_Connection.Close();
                }
            }
        }

        public void InsertHolidayDatesStage( List<HolDateItem> HolidayList)
        {

            int numRowsInserted = 0;
            int rowCount = 0;

            SqlCommand cmm = new SqlCommand();
            
            try
            {
                // Empties the staging table before any insert, and the same command and connection
                // are then reused for each later procedure.
                SqlCommandInitProps(cmm, "HolidayDatesStageDeleteAll");
                SqlCommandSetConnection(cmm);
                cmm.ExecuteNonQuery(); 

                SqlCommandInitProps(cmm, "InsertHolidayDateStage");

                SqlParameter pHolidayNameID = cmm.Parameters.Add("@HolidayNameID", SqlDbType.Int);
                SqlParameter pHolidayDate = cmm.Parameters.Add("@HolidayDate", SqlDbType.SmallDateTime);
                SqlParameter pNumRows = cmm.Parameters.Add("@RowsInserted", SqlDbType.Int);
                pNumRows.Direction = ParameterDirection.Output;

                foreach (HolDateItem holDateItem in HolidayList)
                {

                    pHolidayNameID.Value = holDateItem.HolidayNameID;
                    pHolidayDate.Value = holDateItem.HolidayDate;

                    cmm.ExecuteNonQuery();

                    // The procedure reports how many rows it inserted, and anything other than
                    // exactly 1 stops the loop at that item.
                    numRowsInserted = Convert.ToInt32(pNumRows.Value);

                    if (numRowsInserted != 1)
                        throw new DataException("Invalid row count insert value of " + Convert.ToString(numRowsInserted) + " returned. Rows may need to be deleted from the staging holiday table.");

                }

                // verify that the staging row count matches the count of holidays to import
                SqlCommandInitProps(cmm, "GetHolidayDateStageRowCount");
                // The count procedure takes only @NumRows, so the three insert parameters are
                // cleared before it runs.
                cmm.Parameters.Clear();
                SqlParameter pRowCount = cmm.Parameters.Add("@NumRows", SqlDbType.Int);
                pRowCount.Direction = ParameterDirection.Output;
                cmm.ExecuteNonQuery();
                rowCount = Convert.ToInt32(pRowCount.Value);

                // With 12 holidays passed in but 11 staged rows counted, this throws even though
                // each insert reported 1.
                if (rowCount != HolidayList.Count)
                    throw new DataException("Stage table row count: " + rowCount.ToString() + " does not match the expected number of rows: " + HolidayList.Count.ToString());

            }
            finally
            {

                if (!(m_Connection == null ||
                m_Connection.State == ConnectionState.Closed))
                {
                    m_Connection.Close();
                }
            }
        }

        public void DateLoad(string LoadYear)
        {
            try
            {
                // A new queue per call means messages from an earlier load are not carried into
                // this one.
                m_InfoMessageItemQueue = new Queue<InfoMessageItem>();
                SqlCommand cmm = new SqlCommand();
                SqlCommandInitProps(cmm, System.Reflection.MethodBase.GetCurrentMethod().Name);
                SqlCommandSetConnection(cmm);
                SqlParameter pLoadYear = cmm.Parameters.Add("@LoadYear", SqlDbType.VarChar, 4);
                pLoadYear.Value = LoadYear;
                SqlParameter pSuccess = cmm.Parameters.Add("@Success", SqlDbType.Char,1);
                pSuccess.Direction = ParameterDirection.Output;
                cmm.ExecuteNonQuery();
            }
            finally
            {

                if (!(m_Connection == null ||
                m_Connection.State == ConnectionState.Closed))
                {
                    m_Connection.Close();
                }
            }
        }

        #endregion
        #region private

        private void SqlMessageEventHandler(object sender, SqlInfoMessageEventArgs e)
        {

            foreach (SqlError err in e.Errors)
            {
                if (err.Procedure == "PrintInfoMessage")
                {
                    InfoMessageItem infoMessageItem;
                    // Expects at least 26 characters: characters 0 to 22 are the timestamp, 23 to
                    // 25 are skipped, and the message text starts at 26.
                    infoMessageItem.MessageDateTime = err.Message.Substring(0, 23);
                    infoMessageItem.Message = err.Message.Substring(26, err.Message.Length - 26);
                    m_InfoMessageItemQueue.Enqueue(infoMessageItem);
                    Debug.WriteLine(infoMessageItem.Message);
                }
            }
        }

        private void SqlCommandInitProps(SqlCommand cmm, string spName)
        {
            cmm.CommandType = CommandType.StoredProcedure;
            cmm.CommandText = spName;
            // SqlCommand timeouts are in seconds, so each procedure may run up to two minutes.
            cmm.CommandTimeout = 120;
        }

        private void SqlCommandSetConnection(SqlCommand cmm)
        {
            // Each call builds a new connection and overwrites the field, and subscribes the
            // info-message handler before Open so messages from the procedure are caught.
            m_Connection = null;
            m_Connection = new SqlConnection();
            m_Connection.ConnectionString = m_ConnectionString;
            m_Connection.InfoMessage +=  new SqlInfoMessageEventHandler(SqlMessageEventHandler);
            m_Connection.Open();
            cmm.Connection = m_Connection;
        }

        #endregion

    } //end class
}
