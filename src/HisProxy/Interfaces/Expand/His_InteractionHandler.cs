/*
 * Delegate type that receives a data table, employee details and trade type, returning a DataSet.
 */
namespace HisProxy.Interfaces.Expand
{
    public delegate System.Data.DataSet His_InteractionHandler(System.Data.DataTable table, string EmpNo, string EmpName, BriviviaHisProxy.TradeType tradeType);
}
