// Lists the holiday names, stages the holiday dates given as HolidayNameID:yyyy-MM-dd, loads the
// year given first and prints the load's progress messages.
namespace Renvefen.Example
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using Renvefen.DataAccess;

    /// <summary>
    /// Main drives one DateAgingDataAccess through three steps in a fixed order: it lists holiday
    /// names, stages the dates parsed from the arguments in one call, then runs DateLoad. The
    /// messages are read only after DateLoad returns.
    /// </summary>
    class Program
    {
        // SQL Server's stand-in, started by stubs/start.
        const string ConnectionString = "Server=127.0.0.1;User ID=sa;Password=stand-in";

        static void Main(string[] args)
        {
            DateAgingDataAccess dataAccess = new DateAgingDataAccess(ConnectionString);
            foreach (DataRow row in dataAccess.GetHolidayNames().Rows)
            {
                Console.WriteLine(row["HolidayNameID"] + " " + row["HolidayName"]);
            }

            List<HolDateItem> holidayList = new List<HolDateItem>();
            for (int i = 1; i < args.Length; i++)
            {
                // HolDateItem must be a struct, since its fields are assigned without new.
                HolDateItem holDateItem;
                holDateItem.HolidayNameID = int.Parse(args[i].Split(':')[0]);
                // An argument with no colon throws here, after its ID was already parsed.
                holDateItem.HolidayDate = args[i].Split(':')[1];
                holidayList.Add(holDateItem);
            }
            dataAccess.InsertHolidayDatesStage(holidayList);
            Console.WriteLine(holidayList.Count + " holiday dates staged");

            dataAccess.DateLoad(args[0]);
            // The queue is read once the load has returned.
            foreach (InfoMessageItem infoMessageItem in dataAccess.InfoMessageItemQueue)
            {
                Console.WriteLine(infoMessageItem.MessageDateTime + "  " + infoMessageItem.Message);
            }
        }
    }
}
