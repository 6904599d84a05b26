-- HealthCare.sql: schema (T-SQL, SQL Server) of the HealthCare database objects that BRARARIO.Common uses:
-- 24 tables, 6 sequences, 2 scalar functions, 10 views. Only the columns the code reads or writes.
-- Plain subset: batches separated by GO lines; run in this order (tables, sequences, functions, views).
CREATE TABLE dbo.MedOrder (
  OrderNo varchar(20) NOT NULL PRIMARY KEY, VisitNo varchar(20) NULL, VsDrNo varchar(20) NULL, OrderUser varchar(20) NULL,
  OrderTime datetime NULL, TranTime datetime NULL, PreExecTime datetime NULL, ExecTime datetime NULL, ExpandTime datetime NULL,
  CheckTime datetime NULL, CheckUser varchar(20) NULL, VerifyFlag int NULL, LongOrTempFlag int NULL, DischargeMedication int NULL,
  PreExecLoc varchar(20) NULL, PreExecLocName nvarchar(50) NULL, PreExecBed varchar(20) NULL, MedSummary nvarchar(200) NULL,
  MedOptions nvarchar(200) NULL, ExecNo varchar(20) NULL, ExecLoc varchar(20) NULL, ExecLocName nvarchar(50) NULL,
  CipherPrescriptionID varchar(50) NULL, DoctorAdvise nvarchar(200) NULL, PtDivNo varchar(20) NULL, PtDepartNo varchar(20) NULL,
  OrderDepartNo varchar(20) NULL, OrderDivNo varchar(20) NULL, OrderDepartName nvarchar(50) NULL, OrderDivName nvarchar(50) NULL,
  CreateUser varchar(20) NULL, CreateTime datetime NULL DEFAULT (GETDATE()), UpdateUser varchar(20) NULL,
  UpdateTime datetime NULL DEFAULT (GETDATE()))
GO
CREATE TABLE dbo.MedItem (
  ItemNo varchar(20) NOT NULL PRIMARY KEY, OrderNo varchar(20) NOT NULL, PairItemNo varchar(20) NULL, PairNo varchar(20) NULL,
  SeqNo int NULL DEFAULT (1), OrderType int NULL, ItemCode varchar(20) NULL, ItemName nvarchar(100) NULL, Dose decimal(18,4) NULL,
  PrintDose varchar(50) NULL, DoseUnit nvarchar(20) NULL, SquareDose decimal(18,4) NULL DEFAULT (0), TotQty decimal(18,4) NULL,
  TotDrugQty decimal(18,4) NULL DEFAULT (0), TotDrugUnit nvarchar(20) NULL, EveryTotDrugQty varchar(50) NULL, UsageNo varchar(20) NULL,
  Usage nvarchar(50) NULL, WayNo varchar(20) NULL, WayName nvarchar(50) NULL, WayType varchar(10) NULL, KeepTime int NULL,
  DrugDays int NULL, Rate int NULL, RateUnit nvarchar(20) NULL, LucifugalFlag int NULL, TempNo int NULL, FirstDayNum int NULL,
  IsSelf bit NULL, IsCharge bit NULL, IsMill bit NULL, IsHalf bit NULL, Mark nvarchar(200) NULL, Advise nvarchar(200) NULL,
  InvNo varchar(20) NULL, InvLoc varchar(20) NULL, ChargeNo varchar(20) NULL, ApplyNo varchar(20) NULL, NhiLevel varchar(10) NULL,
  TakeMedWay varchar(20) NULL, MedicationSeq varchar(20) NULL, Divisor decimal(18,4) NULL, DivisorUnit nvarchar(20) NULL,
  DivisorUnitDose decimal(18,4) NULL, DrugSpec nvarchar(100) NULL, PreAccountDate datetime NULL DEFAULT (GETDATE()),
  TimeStamp int NULL DEFAULT (0), SelfScale decimal(18,4) NULL DEFAULT (0), ItemSource int NULL, BigType varchar(10) NULL,
  MedType int NULL DEFAULT (0), Price decimal(18,4) NULL, PIVAType int NULL, IsChemo int NULL DEFAULT (0), SkinTest int NULL,
  Feedback int NULL, SkinTestResult varchar(20) NULL, TreatTime datetime NULL, TreatStatus varchar(10) NULL,
  OrderStatus varchar(10) NULL, StatusChangeTime datetime NULL, FreezeFlag int NULL, FreezeTime datetime NULL,
  UnfreezeTime datetime NULL, UpdateUser varchar(20) NULL, UpdateTime datetime NULL)
GO
CREATE TABLE dbo.MedExpanOrder (
  RecordId int NOT NULL PRIMARY KEY, OrderNo varchar(20) NULL, VisitNo varchar(20) NULL, VsDrNo varchar(50) NULL,
  OrderUser varchar(50) NULL, OrderTime datetime NULL, ExpandTime datetime NULL, PreExecTime datetime NULL,
  PreExecLoc varchar(50) NULL, PreExecLocName nvarchar(50) NULL, PreExecBed varchar(50) NULL, MedSummary nvarchar(200) NULL,
  MedOptions nvarchar(200) NULL, ExecNo varchar(50) NULL, ExecTime datetime NULL, ExecLoc varchar(50) NULL,
  ExecLocName nvarchar(50) NULL, CreateUser varchar(50) NULL, CreateTime datetime NULL, UpdateUser varchar(50) NULL,
  UpdateTime datetime NULL, Zone varchar(20) NULL, CipherPrescriptionID varchar(50) NULL, DoctorAdvise nvarchar(200) NULL,
  PtDivNo varchar(20) NULL, PtDepartNo varchar(20) NULL, OrderDepartNo varchar(20) NULL, OrderDivNo varchar(20) NULL,
  OrderDepartName nvarchar(50) NULL, OrderDivName nvarchar(50) NULL)
GO
CREATE TABLE dbo.MedExpanItem (
  RecordId int NOT NULL, ItemNo varchar(20) NOT NULL, OrderNo varchar(20) NULL, SeqNo int NULL, ItemCode varchar(20) NULL,
  Dose decimal(18,4) NULL, DoseUnit nvarchar(20) NULL, SquareDose decimal(18,4) NULL, UsageNo varchar(20) NULL, WayNo varchar(20) NULL,
  WayType varchar(10) NULL, KeepTime int NULL, TotQty decimal(18,4) NULL, ExecQty decimal(18,4) NULL, IsSelf smallint NULL,
  IsMill smallint NULL, Mark nvarchar(200) NULL, Advise nvarchar(200) NULL, InvNo varchar(20) NULL, InvLoc varchar(20) NULL,
  PreAccountDate datetime NULL, IsCharge smallint NULL, ChargeNo varchar(20) NULL, TimeStamp int NULL, PairNo varchar(20) NULL,
  PairItemNo varchar(20) NULL, ApplyNo varchar(20) NULL, SelfScale decimal(18,4) NULL, NhiLevel varchar(10) NULL,
  TotDrugQty decimal(18,4) NULL, TotDrugUnit nvarchar(20) NULL, ItemSource int NULL, UpdateUser varchar(20) NULL,
  UpdateTime datetime NULL, DrugDays int NULL, ItemName nvarchar(100) NULL, BigType varchar(10) NULL, OrderType int NULL,
  Rate decimal(18,4) NULL, RateUnit nvarchar(20) NULL, TakeMedWay varchar(20) NULL, LucifugalFlag int NULL,
  MedicationSeq varchar(20) NULL, Usage nvarchar(50) NULL, WayName nvarchar(50) NULL, LongOrTempFlag int NULL, MedType int NULL,
  TempNo int NULL, FreezeFlag int NULL, FreezeTime datetime NULL, UnfreezeTime datetime NULL, DischargeMedication int NULL,
  ExecStatus int NULL, StatusChangeTime datetime NULL, CheckStatus int NULL, CheckUser varchar(20) NULL, CheckTime datetime NULL,
  ExecuteUserId1 varchar(20) NULL, ExecuteUserName1 nvarchar(50) NULL, ExecuteTime datetime NULL, DrugExpandType int NULL,
  CurrStatusFlag int NULL, CreateTime datetime NULL, PrintDose varchar(50) NULL, Divisor decimal(18,4) NULL,
  DivisorUnit nvarchar(20) NULL, DivisorUnitDose decimal(18,4) NULL, EveryTotDrugQty decimal(18,4) NULL, PrintFlag varchar(20) NULL,
  DrugSpec nvarchar(100) NULL, RetreatNum decimal(18,4) NULL, SupplementFlag int NULL,
  PRIMARY KEY (RecordId, ItemNo))
GO
CREATE TABLE dbo.MedExpandItemCharge (
  ChargeID int NOT NULL PRIMARY KEY, VisitNo varchar(20) NULL, SiteNo varchar(10) NULL, Zone varchar(20) NULL, ItemNo varchar(20) NULL,
  RecordId int NULL, FeeItemCode varchar(20) NULL, FeeItemName nvarchar(100) NULL, FeeType varchar(10) NULL, number decimal(18,4) NULL,
  Unit nvarchar(20) NULL, StandardPrice decimal(18,4) NULL, BillingPrice decimal(18,4) NULL, OutOrInFlag varchar(10) NULL,
  OrderUserId varchar(20) NULL, OrderDivNo varchar(20) NULL, ExecDivNo varchar(20) NULL, ExecDivName nvarchar(50) NULL,
  ChargeDate datetime NULL, systemTime datetime NULL, ApplyNo varchar(20) NULL, SelfScale decimal(18,4) NULL, NhiLevel varchar(10) NULL,
  BedNo varchar(20) NULL, DivNo varchar(20) NULL, Ward varchar(20) NULL, MedicalGroup varchar(20) NULL, AttendingDoctor varchar(20) NULL,
  ChargeNo varchar(20) NULL, Remark nvarchar(200) NULL, DisposeNhiCode varchar(20) NULL, IsContinue bit NULL, IsDel bit NULL,
  ChargeFlag varchar(10) NULL, UpdateUser varchar(20) NULL, UpdateTime datetime NULL, IsSelf bit NULL)
GO
CREATE TABLE dbo.ExpandMedOrderQueue (OrderNo varchar(20) NOT NULL PRIMARY KEY)
GO
CREATE TABLE dbo.Bed (
  Zone varchar(20) NULL, Ward varchar(20) NOT NULL, BedNo varchar(20) NOT NULL, LocArea varchar(20) NULL, DepartNo varchar(20) NULL,
  VisitNo varchar(20) NULL, UDDTime datetime NULL, UpdateUser varchar(20) NULL, UpdateTime datetime NULL, PRIMARY KEY (Ward, BedNo))
GO
CREATE TABLE dbo.UddMakeSchedule (Zone varchar(20) NOT NULL, MakeDate date NOT NULL, IsMake bit NULL, PRIMARY KEY (Zone, MakeDate))
GO
CREATE TABLE dbo.WardExpandSchedule (
  Zone varchar(20) NULL, Ward varchar(20) NULL, OrderType int NULL, PreExpandHm varchar(8) NULL, ExecTime varchar(8) NULL,
  ProvideDrugTime varchar(8) NULL, StartDate datetime NULL, EndDate datetime NULL, UpdateUser varchar(20) NULL, UpdateTime datetime NULL)
GO
CREATE TABLE dbo.Depart (
  DepartCode varchar(20) NOT NULL PRIMARY KEY, DepartName nvarchar(50) NULL, Zone varchar(20) NULL, DepartType varchar(10) NULL,
  IsDel bit NULL)
GO
CREATE TABLE dbo.DrugSet (
  ItemCode varchar(20) NOT NULL PRIMARY KEY, SaleUnit nvarchar(20) NULL, Dividend decimal(18,4) NULL, DoseUnit nvarchar(20) NULL,
  Divisor decimal(18,4) NULL, DosegeUnit nvarchar(20) NULL, Dosege decimal(18,4) NULL, Unit nvarchar(20) NULL, Volume decimal(18,4) NULL,
  IsAddCount bit NULL, ExpireHour int NULL DEFAULT (0), Form nvarchar(50) NULL)
GO
CREATE TABLE dbo.MedUsageTime (
  UsageNo varchar(20) NOT NULL, DivNo varchar(10) NOT NULL, TimePoint varchar(288) NULL, RepeatType varchar(10) NULL,
  RepeatValue varchar(20) NULL, PRIMARY KEY (UsageNo, DivNo))
GO
CREATE TABLE dbo.ApplictionRef (source int NULL, OrderType int NULL, Application varchar(20) NULL)
GO
CREATE TABLE dbo.MedCodeSpecialSet (
  ItemCode varchar(20) NOT NULL PRIMARY KEY, ItemName nvarchar(50) NULL, VisibleType int NULL, VisibleName nvarchar(20) NULL)
GO
CREATE TABLE dbo.MedOrderAddons (
  VisitNo varchar(20) NULL, VisibleType int NULL, VisibleName nvarchar(20) NULL, ItemCode varchar(20) NULL, ItemName nvarchar(50) NULL,
  UpdateTime date NULL, UpdateUser varchar(20) NULL)
GO
CREATE TABLE dbo.FreezeControl (SiteNo varchar(10) NOT NULL, Zone varchar(20) NOT NULL, ControlType varchar(10) NULL, PRIMARY KEY (SiteNo, Zone))
GO
CREATE TABLE dbo.SiteParamCtrl (SiteNo varchar(10) NOT NULL, ParamID nvarchar(100) NOT NULL, ParamValue nvarchar(500) NULL, PRIMARY KEY (SiteNo, ParamID))
GO
CREATE TABLE dbo.SendMessage (
  ID varchar(50) NOT NULL PRIMARY KEY, MessageId varchar(20) NULL, MessageType varchar(10) NULL, SendUserId nvarchar(50) NULL,
  SendUserName nvarchar(50) NULL, RecUserType varchar(10) NULL, RelatedVisitNo varchar(20) NULL, RelatedVisitName nvarchar(50) NULL,
  IsEmg int NULL, SendTime datetime NULL, MessageTitle nvarchar(100) NULL, MessageContent nvarchar(1000) NULL,
  RelatedRecordId varchar(50) NULL, RecObjectId varchar(20) NULL, RecObjectName nvarchar(50) NULL, SiteNo varchar(10) NULL,
  ReadFlag int NULL, TimeLimit varchar(20) NULL)
GO
CREATE TABLE dbo.VisitRecord (VisitNo varchar(20) NOT NULL PRIMARY KEY, ChartNo varchar(20) NULL, VisitType varchar(2) NULL)
GO
CREATE TABLE dbo.Patient (ChartNo varchar(20) NOT NULL PRIMARY KEY, PtName nvarchar(50) NULL)
GO
CREATE TABLE dbo.InPatient (
  VisitNo varchar(20) NOT NULL PRIMARY KEY, DepartNo varchar(20) NULL, Ward varchar(20) NULL, Zone varchar(20) NULL, BedNo varchar(20) NULL,
  MotherVisitNo varchar(20) NULL, FreezeFlag int NULL, CheckInTime datetime NULL)
GO
CREATE TABLE dbo.Log_MedExpandMt (
  LogMtID varchar(20) NOT NULL PRIMARY KEY, ExpandStartTime datetime NULL, ExpandEndTime datetime NULL, UpdateTime datetime NULL,
  DepartNo varchar(20) NULL, DepartCode varchar(20) NULL, DepartName nvarchar(50) NULL, ExpandType int NULL, ExpandStatus int NULL,
  ReMark nvarchar(4000) NULL)
GO
CREATE TABLE dbo.Log_MedExpandDt (
  LogDtID varchar(20) NOT NULL PRIMARY KEY, LogMtID varchar(20) NULL, PtName nvarchar(50) NULL, VisitNo varchar(20) NULL,
  CharNo varchar(20) NULL, ItemNo varchar(20) NULL, ItemName nvarchar(100) NULL, PreExecTime datetime NULL, ErrorType int NULL,
  ErrorMsg nvarchar(4000) NULL, Remark nvarchar(200) NULL, UpdateTime datetime NULL)
GO
CREATE TABLE dbo.SITask (
  TaskId bigint NOT NULL PRIMARY KEY, ChartNo varchar(20) NULL, VisitNo varchar(20) NULL, OtherNo1 varchar(50) NULL,
  OtherNo2 varchar(50) NULL, OtherNo3 varchar(50) NULL, OtherName varchar(200) NULL, TaskType int NULL, CreateTime datetime NULL)
GO
CREATE SEQUENCE dbo.Seq_MedExpanOrder_RecordId AS bigint START WITH 1 INCREMENT BY 1
GO
CREATE SEQUENCE dbo.Seq_MedExpandItemCharge_ChargeID AS bigint START WITH 1 INCREMENT BY 1
GO
CREATE SEQUENCE dbo.Seq_LogMedExpandMt_ID AS bigint START WITH 1 INCREMENT BY 1
GO
CREATE SEQUENCE dbo.Seq_LogMedExpandDt_ID AS bigint START WITH 1 INCREMENT BY 1
GO
CREATE SEQUENCE dbo.Seq_SendMessage_MessageId AS bigint START WITH 1 INCREMENT BY 1
GO
CREATE SEQUENCE dbo.Seq_SITask_TaskId AS bigint START WITH 1 INCREMENT BY 1
GO
CREATE FUNCTION dbo.GetDepartName(@DepartCode varchar(20)) RETURNS nvarchar(50) AS BEGIN RETURN (SELECT DepartName FROM dbo.Depart WHERE DepartCode = @DepartCode) END
GO
-- a zone's name is the name of the Depart row whose DepartCode is the zone code
CREATE FUNCTION dbo.GetZoneName(@Zone varchar(20)) RETURNS nvarchar(50) AS BEGIN RETURN (SELECT DepartName FROM dbo.Depart WHERE DepartCode = @Zone) END
GO
-- order detail: one row per order item (per MedUsageTime division), every column the expansion reads; base of the other order views
CREATE VIEW dbo.V_In_ExpandDispose AS
SELECT o.OrderNo, i.ItemNo, i.PairItemNo, i.PairNo, i.SeqNo, i.OrderType, d.DivNo AS DDivNo, d.TimePoint, d.RepeatType, d.RepeatValue,
  i.FirstDayNum, o.VisitNo, ip.MotherVisitNo, v.ChartNo, p.PtName, v.VisitType, ip.Zone, ip.Ward, o.LongOrTempFlag,
  o.DischargeMedication, i.UsageNo, i.Usage, o.TranTime, ISNULL(i.TreatTime, '9999-12-31') AS TreatTime, o.OrderTime, o.PreExecTime,
  ISNULL(o.ExpandTime, o.PreExecTime) AS ExpandTime, ISNULL(o.CheckTime, o.TranTime) AS CheckTime, o.CheckUser, o.VerifyFlag,
  ISNULL(o.ExecTime, o.PreExecTime) AS ExecTime, o.CreateTime, o.UpdateTime, o.UpdateUser, i.UpdateUser AS ItemUpdateUser,
  o.OrderUser, o.VsDrNo, o.PreExecLoc, o.PreExecLocName, o.PreExecBed, o.MedSummary, o.MedOptions, o.ExecNo, o.ExecLoc,
  o.ExecLocName, o.CreateUser, o.CipherPrescriptionID, o.DoctorAdvise, o.PtDivNo, o.PtDepartNo, o.OrderDepartNo, o.OrderDivNo,
  o.OrderDepartName, o.OrderDivName, i.ItemCode, i.ItemName, i.TotQty, i.Dose, i.PrintDose, i.DoseUnit, i.SquareDose, i.WayNo,
  i.WayName, i.WayType, i.KeepTime, i.DrugDays, i.Rate, i.RateUnit, i.LucifugalFlag, i.TempNo, i.IsSelf, i.IsCharge, i.IsMill,
  i.IsHalf, i.Mark, i.Advise, i.InvNo, i.InvLoc, i.ChargeNo, i.ApplyNo, i.NhiLevel, i.TakeMedWay, i.MedicationSeq, i.Divisor,
  i.DivisorUnit, i.DivisorUnitDose, i.DrugSpec, i.PreAccountDate, i.TimeStamp, i.SelfScale, i.ItemSource, i.BigType, i.MedType,
  i.FreezeFlag, i.FreezeTime, i.UnfreezeTime, i.EveryTotDrugQty, i.TotDrugQty, i.TotDrugUnit, i.TreatStatus, i.OrderStatus,
  i.PIVAType, i.IsChemo, i.SkinTest, i.Feedback, i.SkinTestResult, ds.SaleUnit, ds.IsAddCount, ds.ExpireHour, ds.Form,
  CONVERT(decimal(18,4), 0) AS UsedQty, CONVERT(decimal(18,4), 0) AS ExpireQty, CONVERT(datetime, NULL) AS ExpireTime
FROM dbo.MedOrder o
  JOIN dbo.MedItem i ON i.OrderNo = o.OrderNo
  LEFT JOIN dbo.VisitRecord v ON v.VisitNo = o.VisitNo
  LEFT JOIN dbo.Patient p ON p.ChartNo = v.ChartNo
  LEFT JOIN dbo.InPatient ip ON ip.VisitNo = o.VisitNo
  LEFT JOIN dbo.MedUsageTime d ON d.UsageNo = i.UsageNo
  LEFT JOIN dbo.DrugSet ds ON ds.ItemCode = i.ItemCode
GO
CREATE VIEW dbo.V_In_ExpandDrug AS
SELECT * FROM dbo.V_In_ExpandDispose WHERE OrderType = 2 AND ISNULL(VisitType, '') <> '04'
GO
CREATE VIEW dbo.V_In_ExpandChemoDrug AS
SELECT * FROM dbo.V_In_ExpandDrug
GO
CREATE VIEW dbo.V_Emg_ExpandDrug AS
SELECT * FROM dbo.V_In_ExpandDispose WHERE OrderType = 2 AND VisitType = '04'
GO
-- ward batch: live long-term orders (not temporary, not discharge medication, not cancelled/stopped, not past their end)
CREATE VIEW dbo.V_In_WardOrderNoDrug AS
SELECT * FROM dbo.V_In_ExpandDispose
WHERE OrderType <> 2 AND ISNULL(LongOrTempFlag, 1) = 1 AND ISNULL(DischargeMedication, 0) = 0
  AND ISNULL(TreatStatus, '') NOT IN ('C', '9', 'D') AND TreatTime > ExpandTime
GO
CREATE VIEW dbo.V_In_WardOrderDrug AS
SELECT * FROM dbo.V_In_ExpandDispose
WHERE OrderType = 2 AND ISNULL(LongOrTempFlag, 1) = 1 AND ISNULL(DischargeMedication, 0) = 0
  AND ISNULL(TreatStatus, '') NOT IN ('C', '9', 'D') AND TreatTime > ExpandTime
GO
-- online queue: queued orders with their item, visit type and review flag
CREATE VIEW dbo.V_In_ExpandOnLine AS
SELECT q.OrderNo, o.VisitNo, v.VisitType, i.ItemNo, i.PairItemNo, i.OrderType, i.IsChemo AS ChemoNum, o.VerifyFlag
FROM dbo.ExpandMedOrderQueue q
  JOIN dbo.MedOrder o ON o.OrderNo = q.OrderNo
  JOIN dbo.MedItem i ON i.OrderNo = q.OrderNo
  LEFT JOIN dbo.VisitRecord v ON v.VisitNo = o.VisitNo
GO
-- fee lines charged per dose: every item with IsCharge = 1 is one fee line at its own price
CREATE VIEW dbo.V_In_OrderCharge AS
SELECT i.ItemNo, i.ItemCode, o.VisitNo, '0000' AS SiteNo, ip.Zone, 0 AS RecordId, i.ItemCode AS FeeItemCode, i.ItemName AS FeeItemName,
  i.BigType AS FeeType, i.TotQty AS number, i.TotDrugUnit AS Unit, i.Price AS StandardPrice, i.Price AS BillingPrice,
  v.VisitType AS OutOrInFlag, o.OrderUser AS OrderUserId, o.OrderDivNo, o.ExecLoc AS ExecDivNo, o.ExecLocName AS ExecDivName,
  i.ApplyNo, i.SelfScale, i.NhiLevel, ip.BedNo, o.PtDivNo AS DivNo, ip.Ward, '' AS MedicalGroup, o.VsDrNo AS AttendingDoctor,
  i.Mark AS Remark, '' AS DisposeNhiCode, CASE WHEN o.LongOrTempFlag = 2 THEN 0 ELSE 1 END AS IsContinue, '' AS ChargeFlag,
  o.UpdateUser, i.IsSelf
FROM dbo.MedItem i
  JOIN dbo.MedOrder o ON o.OrderNo = i.OrderNo
  LEFT JOIN dbo.VisitRecord v ON v.VisitNo = o.VisitNo
  LEFT JOIN dbo.InPatient ip ON ip.VisitNo = o.VisitNo
WHERE i.IsCharge = 1
GO
-- live items of a visit that are not frozen yet
CREATE VIEW dbo.V_In_NoFrozenOrder AS
SELECT o.VisitNo, i.OrderNo, i.ItemNo
FROM dbo.MedOrder o JOIN dbo.MedItem i ON i.OrderNo = o.OrderNo
WHERE ISNULL(i.FreezeFlag, 0) = 0 AND ISNULL(i.TreatStatus, '') NOT IN ('C', '9', 'D')
GO
CREATE VIEW dbo.V_Select_InPatientNoNurse AS
SELECT ip.VisitNo, ip.BedNo, p.PtName, ip.Ward, v.ChartNo, ip.DepartNo, dp.DepartName, v.VisitType, ip.CheckInTime,
  ip.MotherVisitNo, ip.Zone AS VisitZone
FROM dbo.InPatient ip
  LEFT JOIN dbo.VisitRecord v ON v.VisitNo = ip.VisitNo
  LEFT JOIN dbo.Patient p ON p.ChartNo = v.ChartNo
  LEFT JOIN dbo.Depart dp ON dp.DepartCode = ip.DepartNo
GO
