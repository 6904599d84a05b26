/*
 * Writes rows for one medication-expansion order, its item lines and their charge records, and
 * reads supporting data, all through one Sql helper passed into every method. Each method rebuilds
 * the helper's shared command from scratch: it clears it, adds one statement, binds named
 * parameters, then executes. A call therefore replaces whatever an earlier call left in the
 * helper. Inserts report success as a positive affected-row count, reads return a DataTable, and
 * GetMedExpanOrder_RecordId draws the next value of a named database sequence for use as a key.
 * Because that sequence call also clears the command, InsertMedExpandItemCharge draws its key
 * before building its own statement. ExpandModel groups the values of one expansion request,
 * including the helper and a LogModel.
 */
using BRARARIO.Common.Expand.Log;
using System;
using System.Linq;

using System.Linq.Expressions;
using System.Data;

using System.Text.RegularExpressions;
using BRARARIO.Common.Expand;

namespace BRARARIO.Common
{
    /// <summary>
    /// Holds no fields, so all state lives in the Sql helper each caller passes. Two methods
    /// sharing one helper must run one after the other, not interleaved, or one will clear the
    /// command the other is building.
    /// </summary>
    public class PubMedExpanHelper
    {
        /// <summary>
        /// 插入医嘱
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        public bool InsertMedExpanOrder(Sql dbHelper, MedExpanOrderEntity entity)
        {
            // Three columns are not taken from the entity. PreExecLocName is looked up in the
            // database by dbo.GetDepartName from the same @PreExecLoc value, and CreateTime and
            // UpdateTime are stamped with the server's GetDate(), so the entity's PreExecLocName
            // and CreateTime are never read here. The text after each -- is an SQL line comment
            // that only labels the replaced parameter. The column and value lists must keep the
            // same order and count, so a new column needs an entry in both lists and a bound
            // parameter below.
            string strSql = @"INSERT dbo.MedExpanOrder
                                ( RecordId ,
                                    OrderNo ,
                                    VisitNo ,
                                    VsDrNo ,
                                    OrderUser ,
                                    OrderTime ,
                                    ExpandTime ,
                                    PreExecTime ,
                                    PreExecLoc ,
                                    PreExecLocName ,
                                    PreExecBed ,
                                    MedSummary ,
                                    MedOptions ,
                                    ExecNo ,
                                    ExecTime ,
                                    ExecLoc ,
                                    ExecLocName ,
                                    CreateUser ,
                                    CreateTime ,
                                    UpdateUser ,
                                    UpdateTime ,
                                    Zone ,
                                    CipherPrescriptionID ,
                                    DoctorAdvise ,
                                    PtDivNo ,
                                    PtDepartNo ,
                                    OrderDepartNo ,
                                    OrderDivNo ,
                                    OrderDepartName ,
                                    OrderDivName
                                )
                        VALUES  (   @RecordId ,
                                    @OrderNo ,
                                    @VisitNo ,
                                    @VsDrNo ,
                                    @OrderUser ,
                                    @OrderTime ,
                                    @ExpandTime ,
                                    @PreExecTime ,
                                    @PreExecLoc ,
                                    dbo.GetDepartName(@PreExecLoc),--@PreExecLocName ,
                                    @PreExecBed ,
                                    @MedSummary ,
                                    @MedOptions ,
                                    @ExecNo ,
                                    @ExecTime ,
                                    @ExecLoc ,
                                    @ExecLocName ,
                                    @CreateUser ,
                                     GetDate(),--@CreateTime ,
                                    @UpdateUser ,
                                     GetDate(),--@UpdateTime ,
                                    @Zone ,
                                    @CipherPrescriptionID ,
                                    @DoctorAdvise ,
                                    @PtDivNo ,
                                    @PtDepartNo ,
                                    @OrderDepartNo ,
                                    @OrderDivNo ,
                                    @OrderDepartName ,
                                    @OrderDivName
                                )";

            // The helper is shared by every method here, so its command is cleared before this
            // statement is added. Otherwise text left from the previous call could still be part
            // of the command when this one runs.
            dbHelper.Command.Clear();
            dbHelper.Command.Add(strSql);
            // Each name matches an @name in the SQL above. RecordId is bound as Int32, the time
            // fields as DateTime, and the rest as strings.
            dbHelper.ParamByName("RecordId").SetInt32(entity.RecordId);
            dbHelper.ParamByName("OrderNo").SetString(entity.OrderNo);
            dbHelper.ParamByName("VisitNo").SetString(entity.VisitNo);
            dbHelper.ParamByName("VsDrNo").SetString(entity.VsDrNo);
            dbHelper.ParamByName("OrderUser").SetString(entity.OrderUser);
            dbHelper.ParamByName("OrderTime").SetDateTime(entity.OrderTime);
            dbHelper.ParamByName("ExpandTime").SetDateTime(entity.ExpandTime);
            dbHelper.ParamByName("PreExecTime").SetDateTime(entity.PreExecTime);
            dbHelper.ParamByName("PreExecLoc").SetString(entity.PreExecLoc);
            dbHelper.ParamByName("PreExecBed").SetString(entity.PreExecBed);
            dbHelper.ParamByName("MedSummary").SetString(entity.MedSummary);
            dbHelper.ParamByName("MedOptions").SetString(entity.MedOptions);
            dbHelper.ParamByName("ExecNo").SetString(entity.ExecNo);
            dbHelper.ParamByName("ExecTime").SetDateTime(entity.ExecTime);
            dbHelper.ParamByName("ExecLoc").SetString(entity.ExecLoc);
            dbHelper.ParamByName("ExecLocName").SetString(entity.ExecLocName);
            dbHelper.ParamByName("CreateUser").SetString(entity.CreateUser);
            dbHelper.ParamByName("UpdateUser").SetString(entity.UpdateUser);
            dbHelper.ParamByName("UpdateTime").SetDateTime(entity.UpdateTime);
            dbHelper.ParamByName("Zone").SetString(entity.Zone);
            dbHelper.ParamByName("CipherPrescriptionID").SetString(entity.CipherPrescriptionID);
            dbHelper.ParamByName("DoctorAdvise").SetString(entity.DoctorAdvise);
            dbHelper.ParamByName("PtDivNo").SetString(entity.PtDivNo);
            dbHelper.ParamByName("PtDepartNo").SetString(entity.PtDepartNo);
            dbHelper.ParamByName("OrderDepartNo").SetString(entity.OrderDepartNo);
            dbHelper.ParamByName("OrderDivNo").SetString(entity.OrderDivNo);
            dbHelper.ParamByName("OrderDepartName").SetString(entity.OrderDepartName);
            dbHelper.ParamByName("OrderDivName").SetString(entity.OrderDivName);
            // A single-row INSERT affects one row on success, so this returns true for 1 and false
            // for 0. Any exception from ExecuteNonQuery is not caught here.
            return dbHelper.ExecuteNonQuery() > 0;
        }
        /// <summary>
        /// 插入医嘱明细
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        public bool InsertMedExpanItem(Sql dbHelper, MedExpanItemEntity entity)
        {
            // This text is a string.Format template. {0} sits in the column list right after
            // CheckUser and {1} in the values list after @CheckUser; both are filled below.
            // Because it goes through string.Format, any literal brace added to this SQL must be
            // doubled or Format throws a FormatException. Lines starting with -- inside the string
            // are SQL comments, so those columns are not inserted. StatusChangeTime, UpdateTime
            // and CreateTime get the server's GetDate(), and SupplementFlag is always written as
            // the literal 0.
            string strSql = @"INSERT INTO dbo.MedExpanItem
                                    ( ItemNo ,
                                      OrderNo ,
                                      SeqNo ,
                                      ItemCode ,
                                      Dose ,
                                      DoseUnit ,
                                      SquareDose ,
                                      UsageNo ,
                                      WayNo ,
                                      WayType ,
                                      KeepTime ,
                                      TotQty ,
                                      ExecQty ,
                                      IsSelf ,
                                      IsMill ,
                                      Mark ,
                                      Advise ,
                                      InvNo ,
                                      InvLoc ,
                                      PreAccountDate ,
                                      IsCharge ,
                                      ChargeNo ,
                                      TimeStamp ,
                                      PairNo ,
                                      PairItemNo ,
                                      ApplyNo ,
                                      SelfScale ,
                                      NhiLevel ,
                                      TotDrugQty ,
                                      TotDrugUnit ,
                                      ItemSource ,
                                      UpdateUser ,
                                      UpdateTime ,
                                      DrugDays ,
                                      ItemName ,
                                      BigType ,
                                      OrderType ,
                                      Rate ,
                                      RateUnit ,
                                      TakeMedWay ,
                                      LucifugalFlag ,
                                      MedicationSeq ,
                                      Usage ,
                                      WayName ,
                                      LongOrTempFlag ,
                                      MedType ,
                                      TempNo ,
                                      FreezeFlag ,
                                      FreezeTime,
                                      UnfreezeTime ,
                                      DischargeMedication ,
                                      ExecStatus ,
                                      StatusChangeTime ,
                                      --StatusChangeUser ,
                                      CheckStatus ,CheckUser, {0}
                                      ExecuteUserId1 ,
                                      ExecuteUserName1 ,
                                      --ExecuteUserId2 ,
                                      --ExecuteUserName2 ,
                                      ExecuteTime ,
                                      RecordId ,
                                      DrugExpandType ,
                                      CurrStatusFlag ,
                                      --CurrStatusTime ,
                                      --OldRecordId ,
                                      --StopCheckTime ,
                                      --StopCheckUser ,
                                      CreateTime ,
                                      PrintDose ,
                                      Divisor ,
                                      DivisorUnit ,
                                      DivisorUnitDose ,
                                      EveryTotDrugQty ,
                                      PrintFlag,DrugSpec,RetreatNum,SupplementFlag
                                    )
                            VALUES (  @ItemNo ,
                                      @OrderNo ,
                                      @SeqNo ,
                                      @ItemCode ,
                                      @Dose ,
                                      @DoseUnit ,
                                      @SquareDose ,
                                      @UsageNo ,
                                      @WayNo ,
                                      @WayType ,
                                      @KeepTime ,
                                      @TotQty ,
                                      @ExecQty ,
                                      @IsSelf ,
                                      @IsMill ,
                                      @Mark ,
                                      @Advise ,
                                      @InvNo ,
                                      @InvLoc ,
                                      @PreAccountDate ,
                                      @IsCharge ,
                                      @ChargeNo ,
                                      @TimeStamp ,
                                      @PairNo ,
                                      @PairItemNo ,
                                      @ApplyNo ,
                                      @SelfScale ,
                                      @NhiLevel ,
                                      @TotDrugQty ,
                                      @TotDrugUnit ,
                                      @ItemSource ,
                                      @UpdateUser ,
                                       GetDate(),--@UpdateTime ,
                                      @DrugDays ,
                                      @ItemName ,
                                      @BigType ,
                                      @OrderType ,
                                      @Rate ,
                                      @RateUnit ,
                                      @TakeMedWay ,
                                      @LucifugalFlag ,
                                      @MedicationSeq ,
                                      @Usage ,
                                      @WayName ,
                                      @LongOrTempFlag ,
                                      @MedType ,
                                      @TempNo ,
                                      @FreezeFlag ,
                                      @FreezeTime,
                                      @UnfreezeTime ,
                                      @DischargeMedication ,
                                      @ExecStatus ,
                                      GetDate() ,
                                      --@StatusChangeUser ,
                                      @CheckStatus ,@CheckUser,{1}
                                      @ExecuteUserId1 ,
                                      @ExecuteUserName1 ,
                                      --@ExecuteUserId2 ,
                                      --@ExecuteUserName2 ,
                                      @ExecuteTime ,
                                      @RecordId ,
                                      @DrugExpandType ,
                                      @CurrStatusFlag ,
                                      --@CurrStatusTime ,
                                      --@OldRecordId ,
                                      --@StopCheckTime ,
                                      --@StopCheckUser ,
                                      GetDate() ,
                                      @PrintDose ,
                                      @Divisor ,
                                      @DivisorUnit ,
                                      @DivisorUnitDose ,
                                      @EveryTotDrugQty ,
                                      @PrintFlag,@DrugSpec,@RetreatNum,0
                                    )"; ;
            // Only a CheckStatus of exactly 1 adds the CheckTime column, paired with a GetDate()
            // value. Example: CheckStatus 1 turns {0} into "CheckTime," and {1} into "
            // GetDate(),", so the row is stamped with the server time. CheckStatus 0 or 2 empties
            // both, and the insert does not set CheckTime at all.
            if (entity.CheckStatus == 1)
            {
                strSql = string.Format(strSql, "CheckTime,", " GetDate(),");
            }
            else
            {
                // Both placeholders are emptied together so the column and value lists keep the
                // same count.
                strSql = string.Format(strSql, "", "");
            }
            dbHelper.Command.Clear();
            dbHelper.Command.Add(strSql);
            // Parameters are bound after the Format step, so they match the final SQL. CheckTime
            // has no parameter because its value is the literal GetDate() text.
            dbHelper.ParamByName("ItemNo").SetString(entity.ItemNo);
            dbHelper.ParamByName("OrderNo").SetString(entity.OrderNo);
            dbHelper.ParamByName("SeqNo").SetInt32(entity.SeqNo);
            dbHelper.ParamByName("ItemCode").SetString(entity.ItemCode);
            dbHelper.ParamByName("Dose").SetDecimal(entity.Dose);
            dbHelper.ParamByName("DoseUnit").SetString(entity.DoseUnit);
            dbHelper.ParamByName("SquareDose").SetDecimal(entity.SquareDose);
            dbHelper.ParamByName("UsageNo").SetString(entity.UsageNo);
            dbHelper.ParamByName("WayNo").SetString(entity.WayNo);
            dbHelper.ParamByName("WayType").SetString(entity.WayType);
            dbHelper.ParamByName("KeepTime").SetString(entity.KeepTime);
            dbHelper.ParamByName("TotQty").SetDecimal(entity.TotQty);
            dbHelper.ParamByName("ExecQty").SetDecimal(entity.ExecQty);
            // IsSelf, IsMill and IsCharge are bound as 16-bit integers, while the other flag
            // fields below use Int32.
            dbHelper.ParamByName("IsSelf").SetInt16(entity.IsSelf);
            dbHelper.ParamByName("IsMill").SetInt16(entity.IsMill);
            dbHelper.ParamByName("Mark").SetString(entity.Mark);
            dbHelper.ParamByName("Advise").SetString(entity.Advise);
            dbHelper.ParamByName("InvNo").SetString(entity.InvNo);
            dbHelper.ParamByName("InvLoc").SetString(entity.InvLoc);
            dbHelper.ParamByName("PreAccountDate").SetDateTime(entity.PreAccountDate);
            dbHelper.ParamByName("IsCharge").SetInt16(entity.IsCharge);
            dbHelper.ParamByName("ChargeNo").SetString(entity.ChargeNo);
            dbHelper.ParamByName("TimeStamp").SetString(entity.TimeStamp);
            dbHelper.ParamByName("PairNo").SetString(entity.PairNo);
            dbHelper.ParamByName("PairItemNo").SetString(entity.PairItemNo);
            dbHelper.ParamByName("ApplyNo").SetString(entity.ApplyNo);
            dbHelper.ParamByName("SelfScale").SetDecimal(entity.SelfScale);
            dbHelper.ParamByName("NhiLevel").SetString(entity.NhiLevel);
            dbHelper.ParamByName("TotDrugQty").SetDecimal(entity.TotDrugQty);
            dbHelper.ParamByName("TotDrugUnit").SetString(entity.TotDrugUnit);
            dbHelper.ParamByName("ItemSource").SetInt32(entity.ItemSource);
            dbHelper.ParamByName("UpdateUser").SetString(entity.UpdateUser);
            dbHelper.ParamByName("UpdateTime").SetDateTime(entity.UpdateTime);
            dbHelper.ParamByName("DrugDays").SetInt32(entity.DrugDays);
            dbHelper.ParamByName("ItemName").SetString(entity.ItemName);
            dbHelper.ParamByName("BigType").SetString(entity.BigType);
            dbHelper.ParamByName("OrderType").SetInt32(entity.OrderType);
            dbHelper.ParamByName("Rate").SetDecimal(entity.Rate);
            dbHelper.ParamByName("RateUnit").SetString(entity.RateUnit);
            dbHelper.ParamByName("TakeMedWay").SetString(entity.TakeMedWay);
            dbHelper.ParamByName("LucifugalFlag").SetInt32(entity.LucifugalFlag);
            dbHelper.ParamByName("MedicationSeq").SetString(entity.MedicationSeq);
            dbHelper.ParamByName("Usage").SetString(entity.Usage);
            dbHelper.ParamByName("WayName").SetString(entity.WayName);
            dbHelper.ParamByName("LongOrTempFlag").SetInt32(entity.LongOrTempFlag);
            dbHelper.ParamByName("MedType").SetInt32(entity.MedType);
            dbHelper.ParamByName("TempNo").SetInt32(entity.TempNo);
            dbHelper.ParamByName("FreezeFlag").SetInt32(entity.FreezeFlag);
            dbHelper.ParamByName("FreezeTime").SetDateTime(entity.FreezeTime);
            dbHelper.ParamByName("UnfreezeTime").SetDateTime(entity.UnfreezeTime);
            dbHelper.ParamByName("DischargeMedication").SetInt32(entity.DischargeMedication);
            dbHelper.ParamByName("ExecStatus").SetString(entity.ExecStatus);
            // CheckStatus is stored only as 1 or 0: any other value, such as 2 or -1, is written
            // as 0. In that case CheckUser is written as a database null even if the entity holds
            // a user. This matches the CheckTime choice above, so a checked row carries user and
            // time together.
            if (entity.CheckStatus == 1)
            {
                dbHelper.ParamByName("CheckStatus").SetString(1);
                dbHelper.ParamByName("CheckUser").SetString(entity.CheckUser);
            }
            else
            {
                dbHelper.ParamByName("CheckStatus").SetString(0);
                dbHelper.ParamByName("CheckUser").SetString(DBNull.Value);
            }
            dbHelper.ParamByName("ExecuteUserId1").SetString(entity.ExecuteUserId1);
            dbHelper.ParamByName("ExecuteUserName1").SetString(entity.ExecuteUserName1);
            // ExecuteTime is nullable. With no value, the parameter is bound as a database null
            // instead of passing the empty nullable to SetDateTime.
            if (entity.ExecuteTime.HasValue)
            {
                dbHelper.ParamByName("ExecuteTime").SetDateTime(entity.ExecuteTime);
            }
            else
            {
                dbHelper.ParamByName("ExecuteTime").SetDBNull(null);
            }
            dbHelper.ParamByName("RecordId").SetInt32(entity.RecordId);
            dbHelper.ParamByName("DrugExpandType").SetInt32(entity.DrugExpandType);
            dbHelper.ParamByName("CurrStatusFlag").SetInt32(entity.CurrStatusFlag);
            dbHelper.ParamByName("PrintDose").SetString(entity.PrintDose);
            dbHelper.ParamByName("Divisor").SetDecimal(entity.Divisor);
            dbHelper.ParamByName("DivisorUnit").SetString(entity.DivisorUnit);
            dbHelper.ParamByName("DivisorUnitDose").SetDecimal(entity.DivisorUnitDose);
            dbHelper.ParamByName("EveryTotDrugQty").SetDecimal(entity.EveryTotDrugQty);
            dbHelper.ParamByName("PrintFlag").SetString(entity.PrintFlag);
            dbHelper.ParamByName("DrugSpec").SetString(entity.DrugSpec);
            dbHelper.ParamByName("RetreatNum").SetString(entity.RetreatNum);

            // Returns true when the insert affected at least one row.
            return dbHelper.ExecuteNonQuery() > 0;
        }
        /// <summary>
        /// 医嘱项目
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <param name="itemNo"></param>
        /// <param name="itemCode"></param>
        internal DataTable GetMedItemCharge(Sql dbHelper, string itemNo, string itemCode)
        {
            // Both keys must match, and the WHERE 1=1 prefix does not change the result. Every
            // column of the view comes back in whatever table ExecuteQuery yields, so callers
            // should check it for rows.
            var strSql = @"SELECT * from dbo.V_In_OrderCharge WHERE 1=1 AND ItemNo=@ItemNo AND ItemCode=@ItemCode";
            dbHelper.Command.Clear();
            dbHelper.Command.Add(strSql);
            dbHelper.ParamByName("ItemNo").SetString(itemNo);
            dbHelper.ParamByName("ItemCode").SetString(itemCode);
            DataTable table = dbHelper.ExecuteQuery();
            return table;
        }

        /// <summary>
        /// Copies one charge row into MedExpandItemCharge. The row must carry every column read
        /// below by name, or the DataRow indexer throws an ArgumentException before the statement
        /// executes. Values reach the setters as the row's own objects, DBNull included.
        /// </summary>
        internal bool InsertMedExpandItemCharge(Sql dbHelper, DataRow row)
        {
            // The key comes from the database sequence before this method clears the helper's
            // command, because GetMedExpanOrder_RecordId clears and replaces that command itself.
            // Drawing it after the parameters were bound would discard this statement. A drawn
            // sequence value is used up even if the insert below fails, so ChargeID values can
            // have gaps.
            int chargeId = GetMedExpanOrder_RecordId(dbHelper, "dbo.Seq_MedExpandItemCharge_ChargeID");
            string strSql = @"insert into dbo.MedExpandItemCharge
                 ( ChargeID ,
                   VisitNo ,
                   SiteNo ,
                   Zone ,
                   ItemNo ,
                   RecordId ,
                   FeeItemCode ,
                   FeeItemName ,
                   FeeType ,
                   number ,
                   Unit ,
                   StandardPrice ,
                   BillingPrice ,
                   OutOrInFlag ,
                   OrderUserId ,
                   OrderDivNo ,
                   ExecDivNo ,
                   ExecDivName ,
                   ChargeDate ,
                   systemTime ,
                   ApplyNo ,
                   SelfScale ,
                   NhiLevel ,
                   BedNo ,
                   DivNo ,
                   Ward ,
                   MedicalGroup ,
                   AttendingDoctor ,
                   ChargeNo ,
                   Remark ,
                   DisposeNhiCode ,
                   IsContinue ,
                   IsDel ,
                   ChargeFlag ,
                   UpdateUser ,
                   UpdateTime ,
                   IsSelf
                 )  VALUES  
                (  @ChargeID ,
                   @VisitNo ,
                   @SiteNo ,
                   @Zone ,
                   @ItemNo ,
                   @RecordId ,
                   @FeeItemCode ,
                   @FeeItemName ,
                   @FeeType ,
                   @number ,
                   @Unit ,
                   @StandardPrice ,
                   @BillingPrice ,
                   @OutOrInFlag ,
                   @OrderUserId ,
                   @OrderDivNo ,
                   @ExecDivNo ,
                   @ExecDivName ,
                   GETDATE() ,
                   GETDATE() ,
                   @ApplyNo ,
                   @SelfScale ,
                   @NhiLevel ,
                   @BedNo ,
                   @DivNo ,
                   @Ward ,
                   @MedicalGroup ,
                   @AttendingDoctor ,
                   @ChargeNo ,
                   @Remark ,
                   @DisposeNhiCode ,
                   @IsContinue ,
                   @IsDel ,
                   @ChargeFlag ,
                   @UpdateUser ,
                   GETDATE(),
                   @IsSelf
                 )";
            // Clearing here discards the SELECT NEXT VALUE statement left by the sequence call
            // above.
            dbHelper.Command.Clear();
            dbHelper.Command.Add(strSql);
            dbHelper.ParamByName("ChargeID").SetString(chargeId);
            dbHelper.ParamByName("VisitNo").SetString(row["VisitNo"]);
            dbHelper.ParamByName("SiteNo").SetString(row["SiteNo"]);
            dbHelper.ParamByName("Zone").SetString(row["Zone"]);
            dbHelper.ParamByName("ItemNo").SetString(row["ItemNo"]);
            dbHelper.ParamByName("RecordId").SetString(row["RecordId"]);
            dbHelper.ParamByName("FeeItemCode").SetString(row["FeeItemCode"]);
            dbHelper.ParamByName("FeeItemName").SetString(row["FeeItemName"]);
            dbHelper.ParamByName("FeeType").SetString(row["FeeType"]);
            dbHelper.ParamByName("number").SetDecimal(row["number"]);
            dbHelper.ParamByName("Unit").SetString(row["Unit"]);
            dbHelper.ParamByName("StandardPrice").SetDecimal(row["StandardPrice"]);
            dbHelper.ParamByName("BillingPrice").SetDecimal(row["BillingPrice"]);
            dbHelper.ParamByName("OutOrInFlag").SetString(row["OutOrInFlag"]);
            dbHelper.ParamByName("OrderUserId").SetString(row["OrderUserId"]);
            dbHelper.ParamByName("OrderDivNo").SetString(row["OrderDivNo"]);
            dbHelper.ParamByName("ExecDivNo").SetString(row["ExecDivNo"]);
            dbHelper.ParamByName("ExecDivName").SetString(row["ExecDivName"]);
            dbHelper.ParamByName("ApplyNo").SetString(row["ApplyNo"]);
            dbHelper.ParamByName("SelfScale").SetString(row["SelfScale"]);
            dbHelper.ParamByName("NhiLevel").SetString(row["NhiLevel"]);
            dbHelper.ParamByName("BedNo").SetString(row["BedNo"]);
            dbHelper.ParamByName("DivNo").SetString(row["DivNo"]);
            dbHelper.ParamByName("Ward").SetString(row["Ward"]);
            dbHelper.ParamByName("MedicalGroup").SetString(row["MedicalGroup"]);
            dbHelper.ParamByName("AttendingDoctor").SetString(row["AttendingDoctor"]);
            // ChargeNo is always written as "0" and IsDel as 0, whatever the source row holds.
            // ChargeDate, systemTime and UpdateTime come from GETDATE() in the SQL.
            dbHelper.ParamByName("ChargeNo").SetString("0");
            dbHelper.ParamByName("Remark").SetString(row["Remark"]);
            dbHelper.ParamByName("DisposeNhiCode").SetString(row["DisposeNhiCode"]);
            // IsContinue and IsSelf are passed to SetBool straight from the row's values.
            dbHelper.ParamByName("IsContinue").SetBool(row["IsContinue"]);
            dbHelper.ParamByName("IsDel").SetBool(0);
            dbHelper.ParamByName("ChargeFlag").SetString(row["ChargeFlag"]);
            dbHelper.ParamByName("UpdateUser").SetString(row["UpdateUser"]);
            dbHelper.ParamByName("IsSelf").SetBool(row["IsSelf"]);
            // True only when the insert reports a positive affected-row count.
            bool ret = dbHelper.ExecuteNonQuery() > 0;
            return ret;
        }
        /// <summary>
        /// Returns true when MedItem has at least one line for the order with TreatStatus 'C' and
        /// OrderStatus '16'. It returns false when none match or ExecuteQuery returns null.
        /// </summary>
        public bool HasCancleItem(Sql dbHelper, string orderNo)
        {
            // The WITH(NOLOCK) hint reads without shared locks, so rows from uncommitted
            // transactions can be seen and counted.
            string strSql = @"SELECT ItemNo FROM dbo.MedItem  WITH(NOLOCK)  WHERE OrderNo=@OrderNo AND TreatStatus='C' AND OrderStatus='16'";
            dbHelper.Command.Clear();
            dbHelper.Command.Add(strSql);
            dbHelper.ParamByName("OrderNo").SetString(orderNo);
            DataTable table = dbHelper.ExecuteQuery();
            return table != null && table.Rows.Count > 0;
        }
        /// <summary>
        /// 获取医嘱患者首页RecordId
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <param name="sequeueName"></param>
        /// <returns></returns>
        public int GetMedExpanOrder_RecordId(Sql dbHelper, string sequeueName)
        {
            // A sequence name cannot be sent as a parameter, so it is placed into the SQL text,
            // and this check runs first. It accepts only one or more letters, digits, underscores,
            // dots and square brackets. Example: "dbo.Seq_MedExpandItemCharge_ChargeID" passes,
            // while "dbo.Seq x" fails on the space. A null name is tested as empty text, which the
            // + quantifier rejects, so null and empty both raise the ArgumentException.
            if (!Regex.IsMatch(sequeueName ?? string.Empty, @"^[A-Za-z0-9_\.\[\]]+$"))
            {
                throw new ArgumentException("无效的序列名", "sequeueName");
            }
            // Each execution advances the sequence, so two calls with the same name yield two
            // different values.
            var strSql = string.Format(@"SELECT NEXT VALUE FOR {0}", sequeueName);
            dbHelper.Command.Clear();
            dbHelper.Command.Add(strSql);
            DataTable table = dbHelper.ExecuteQuery();
            // The first cell of the first row goes through StrHelper.Obj2StrTrim and then
            // int.Parse. An empty result throws on Rows[0], and a sequence value beyond
            // Int32.MaxValue, such as 2147483648, throws an OverflowException rather than
            // wrapping.
            return int.Parse(StrHelper.Obj2StrTrim(table.Rows[0][0]));
        }
    }

    /// <summary>
    /// Carries the inputs of one expansion request as settable properties, with no behavior beyond
    /// the constructor's default.
    /// </summary>
    class ExpandModel
    {
        /// <summary>
        /// Only ExpandType gets a default here. The nullable properties and reference properties
        /// start as null and DeleteQueue as false until a caller sets them.
        /// </summary>
        public ExpandModel()
        {
            this.ExpandType = 1;//医嘱
        }
        public string OrderNo { get; set; }
        public bool DeleteQueue { get; set; }
        public DateTime? NowExpandTime { get; set; }
        public decimal? ExecQty { get; set; }
        /// <summary>
        /// The Sql helper the request runs through. The helper methods above clear and rebuild its
        /// command on every call, so code using it must not rely on a command left in it.
        /// </summary>
        public Sql DbSql { get; set; }
        public string PreExecLoc { get; set; }
        public DateTime? PreExecTime { get; set; }
        public string UpdateUser { get; set; }
        public string ItemNo { get; set; }
        public LogModel Log { get; set; }
        public DateTime? EndTime { get; set; }
        /// <summary>
        /// Starts at 1 from the constructor, so a caller needing another type must assign it, for
        /// example in an object initializer, which runs after the constructor.
        /// </summary>
        public int ExpandType { get; set; }
        public DataSet FrozenDataSet { get; set; }
    }


}
