/*
 * Reads and writes the special-rule tables used in order handling. These are MedCodeSpecialSet
 * rows for an item code and MedOrderAddons request rows for a visit, which can be listed by type,
 * deleted by item code, or inserted from a DataRow. Each method takes the caller's Sql helper and
 * clears its Command first, so the caller must finish with its previous command and any result it
 * still needs before calling. Values are passed as named parameters rather than joined into the
 * SQL text.
 */
using System.Data;
using BRARARIO.Common;

namespace BRARARIO.Common
{
    public class PubSpecialHelper
    {
        /// <summary>
        /// 判断特殊规则
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <param name="itemCode"></param>
        public System.Data.DataTable IsSpecialCode(Sql dbHelper, string itemCode)
        {
            string sql = "SELECT * FROM dbo.MedCodeSpecialSet WHERE ItemCode=@ItemCode";
            dbHelper.Command.Clear();
            dbHelper.Command.Add(sql);
            dbHelper.ParamByName("ItemCode").SetString(itemCode);
            DataTable dt = dbHelper.ExecuteQuery();
            return dt;
        }
        /// <summary>
        /// 判断是否有处置性请求，类型(检验，检查，处置)
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <param name="visibleType"></param>
        /// <param name="visitNo"></param>
        /// <returns></returns>
        public System.Data.DataTable IsSpacialOrder(Sql dbHelper, string visibleType, string visitNo)
        {
            string sql = "SELECT * FROM dbo.MedOrderAddons WHERE VisitNo=@VisitNo AND VisibleType=@VisibleType";
            dbHelper.Command.Clear();
            dbHelper.Command.Add(sql);
            dbHelper.ParamByName("VisibleType").SetString(visibleType);
            dbHelper.ParamByName("VisitNo").SetString(visitNo);
            DataTable dt = dbHelper.ExecuteQuery();
            return dt;
        }
        /// <summary>
        /// 删除请求
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <param name="itemCode"></param>
        /// <param name="visitNo"></param>
        /// <returns></returns>
        public System.Data.DataTable DeleteSpacialOrder(Sql dbHelper, string itemCode, string visitNo)
        {
            string sql = "Delete dbo.MedOrderAddons WHERE ItemCode=@ItemCode AND VisitNo=@VisitNo";
            dbHelper.Command.Clear();
            dbHelper.Command.Add(sql);
            dbHelper.ParamByName("ItemCode").SetString(itemCode);
            dbHelper.ParamByName("VisitNo").SetString(visitNo);
            DataTable dt = dbHelper.ExecuteQuery();
            return dt;
        }
        /// <summary>
        /// 新增请求
        /// </summary>
        /// <param name="visitNo"></param>
        /// <param name="empNo"></param>
        /// <returns></returns>
        public void NewSpacialOrder(Sql dbHelper, DataRow rowData, string visitNo, string empNo)
        {
            string sql = @"INSERT INTO dbo.MedOrderAddons
                            (   VisitNo ,
                                VisibleType ,
                                VisibleName ,
                                ItemCode ,
                                ItemName ,
                                UpdateTime ,
                                UpdateUser
                            )
                    VALUES  (   @VisitNo , -- VisitNo - varchar(20)
                                @VisibleType , -- VisibleType - int
                                @VisibleName , -- VisibleName - varchar(20)
                                @ItemCode , -- ItemCode - varchar(20)
                                @ItemName , -- ItemName - varchar(50)
                                GETDATE() , -- UpdateTime - date
                                @UpdateUser  -- UpdateUser - varchar(20)
                            )";
            dbHelper.Command.Clear();
            dbHelper.Command.Add(sql);
            dbHelper.ParamByName("VisitNo").SetString(visitNo);
            dbHelper.ParamByName("VisibleType").SetString(rowData["VisibleType"]);
            dbHelper.ParamByName("VisibleName").SetString(rowData["VisibleName"]);
            dbHelper.ParamByName("ItemCode").SetString(rowData["ItemCode"]);
            dbHelper.ParamByName("ItemName").SetString(rowData["ItemName"]);
            dbHelper.ParamByName("UpdateUser").SetString(empNo);
            dbHelper.ExecuteNonQuery();

        }
    }
}
