/*
 * Runs one pass of online expansion, then lists the stored dose rows. Main asks ExpandHelper for
 * the queued order table and calls ExpandOnLine with four console-printing callbacks only when
 * that table has rows. It then reads MedExpanItem joined to MedExpanOrder through a new Sql on the
 * "HealthCare" connection.
 */
using System;
using System.Data;
using BRARARIO.Common;

namespace ExpandOnLine
{
    /// <summary>
    /// Does what the online expansion program does once: expands every queued order, prints what the
    /// callbacks report, then prints the dose rows (MedExpanItem) in the database.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            ExpandHelper helper = new ExpandHelper();
            // The queue is read here only to choose between the two messages and to decide whether
            // ExpandOnLine runs; with zero rows the listing below still runs.
            int queued = helper.GetNewExpandMedOrderQueue().Rows.Count;
            if (queued == 0)
            {
                Console.WriteLine("Nothing left to expand.");
            }
            else
            {
                Console.WriteLine("Expanding {0} queued order row(s).", queued);
                helper.ExpandOnLine(
                    (orderNo, msg, time) => Console.WriteLine("SetSuccess {0}: {1}", orderNo, msg),
                    (orderNo, msg, time) => Console.WriteLine("SetErr     {0}: {1}", orderNo, msg),
                    msg => Console.WriteLine("SendMessage: {0}", msg),
                    msg => Console.WriteLine("SendMail:    {0}", msg));
            }

            Sql query = new Sql("HealthCare");
            query.Command.Clear();
            query.Command.Add("SELECT o.PreExecTime, i.OrderNo, i.ItemNo, i.ItemName, i.Dose, i.DoseUnit, i.TotDrugQty, i.TotDrugUnit, i.RecordId");
            query.Command.Add("  FROM dbo.MedExpanItem i JOIN dbo.MedExpanOrder o ON o.RecordId = i.RecordId");
            // Sorting by order number keeps each order's rows together, and within one order the
            // rows follow the planned execution time.
            query.Command.Add(" ORDER BY i.OrderNo, o.PreExecTime");
            DataTable items = query.ExecuteQuery();
            Console.WriteLine("MedExpanItem: {0} dose row(s)", items.Rows.Count);
            foreach (DataRow row in items.Rows)
            {
                // {1,-8} and {2,-10} left-align into fixed widths, and {4:0.##} drops trailing
                // zeros, so a decimal Dose of 2.500 prints as 2.5.
                Console.WriteLine("  {0:yyyy-MM-dd HH:mm}  {1,-8} {2,-10} {3}  {4:0.##} {5}  qty {6:0.##} {7}  record {8}",
                                  row["PreExecTime"], row["OrderNo"], row["ItemNo"], row["ItemName"], row["Dose"], row["DoseUnit"],
                                  row["TotDrugQty"], row["TotDrugUnit"], row["RecordId"]);
            }
        }
    }
}
