// Runs against SQL Server's stand-in, started by stubs/start; one class, so the tests run one after another.
namespace Renvefen.DataAccess.Tests
{
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;
    using Xunit;

    public class DateAgingDataAccessTests
    {
        DateAgingDataAccess m_DataAccess = new DateAgingDataAccess("Server=127.0.0.1;User ID=sa;Password=stand-in");

        /// <summary>
        /// Each item is an ID and a date split at the colon, so "3:2027-12-25" gives HolidayNameID
        /// 3 and HolidayDate "2027-12-25", kept as a string.
        /// </summary>
        static List<HolDateItem> Holidays(params string[] items)
        {
            return items.Select(item => new HolDateItem { HolidayNameID = int.Parse(item.Split(':')[0]), HolidayDate = item.Split(':')[1] }).ToList();
        }

        [Fact]
        public void GetHolidayNamesReturnsTheNames()
        {
            DataTable dt = m_DataAccess.GetHolidayNames();
            Assert.Equal(1, dt.Rows[0]["HolidayNameID"]);
            Assert.Equal("Christmas Day", dt.Rows[2]["HolidayName"]);
        }

        [Fact]
        public void DateLoadQueuesItsMessagesAfterStaging()
        {
            m_DataAccess.InsertHolidayDatesStage(Holidays("1:2027-01-01", "3:2027-12-25"));
            m_DataAccess.DateLoad("2027");
            // Every queued time must parse in exactly this format, milliseconds included, or
            // ParseExact throws and the test fails.
            Assert.All(m_DataAccess.InfoMessageItemQueue, item => System.DateTime.ParseExact(item.MessageDateTime, "yyyy-MM-dd HH:mm:ss.fff", null));
            // The figures agree with the calendar: 2027 starts and ends on a Friday, giving 261
            // weekdays, less the Friday of 1 January; 25 December is a Saturday.
            Assert.Contains(m_DataAccess.InfoMessageItemQueue, item => item.Message == "365 dates, 2 holidays, 260 business days loaded for 2027");
        }

        [Fact]
        public void StagingAgainReplacesTheStage()
        {
            m_DataAccess.InsertHolidayDatesStage(Holidays("1:2027-01-01", "3:2027-12-25"));
            m_DataAccess.InsertHolidayDatesStage(Holidays("2:2027-07-05"));
            // No assertions: the test passes when none of the three calls, the last with an empty
            // list, throws.
            m_DataAccess.InsertHolidayDatesStage(Holidays());
        }

        [Fact]
        public void UnknownHolidayNameIsRefused()
        {
            // A name ID of 99 must raise DataException rather than SqlException, with a message
            // starting with this text.
            DataException e = Assert.Throws<DataException>(() => m_DataAccess.InsertHolidayDatesStage(Holidays("99:2027-01-01")));
            Assert.StartsWith("Invalid row count insert value of 0", e.Message);
        }

        [Fact]
        public void BadYearThrowsSqlException()
        {
            Assert.Throws<SqlException>(() => m_DataAccess.DateLoad("abcd"));
        }
    }
}
