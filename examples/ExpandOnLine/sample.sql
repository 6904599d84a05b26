-- Sample rows for examples/ExpandOnLine: one inpatient of ward W01 (zone A) with one queued long-term treatment order
-- (T0001, twice a day) and one queued drug order (D0001, twice a day). Load with
--   bash stubs/start-db.sh examples/ExpandOnLine/sample.sql
-- Times are relative to GETDATE(): the orders start today at 07:00 and the ward's schedule expands up to today 22:00,
-- so ExpandOnLine writes the doses of 08:00 and 16:00 today for each order.
INSERT INTO dbo.Depart (DepartCode, DepartName, Zone, DepartType, IsDel)
VALUES ('A', N'住院一区', NULL, '98', 0), ('W01', N'内科一病房', 'A', '99', 0), ('D01', N'内科', 'A', '1', 0)
-- Zone A makes today; ward W01 expands drugs (OrderType 1) and treatments (2) at 22:00.
INSERT INTO dbo.UddMakeSchedule (Zone, MakeDate, IsMake) VALUES ('A', CONVERT(date, GETDATE()), 1)
INSERT INTO dbo.WardExpandSchedule (Zone, Ward, OrderType, PreExpandHm, ExecTime, ProvideDrugTime, StartDate, EndDate)
VALUES ('A', 'W01', 1, '22:00', '21:00', '21:00', CONVERT(date, GETDATE()), '2999-12-31'),
       ('A', 'W01', 2, '22:00', '21:00', '21:00', CONVERT(date, GETDATE()), '2999-12-31')
GO
INSERT INTO dbo.Patient (ChartNo, PtName) VALUES ('C0001', N'张三')
INSERT INTO dbo.VisitRecord (VisitNo, ChartNo, VisitType) VALUES ('V0001', 'C0001', '05')
INSERT INTO dbo.InPatient (VisitNo, DepartNo, Ward, Zone, BedNo, FreezeFlag, CheckInTime)
VALUES ('V0001', 'D01', 'W01', 'A', '01', 0, CONVERT(date, GETDATE()))
-- BID: 08:00 and 16:00 every day (character k of TimePoint stands for (k+1)*5 minutes after midnight).
INSERT INTO dbo.MedUsageTime (UsageNo, DivNo, TimePoint, RepeatType, RepeatValue)
VALUES ('BID', '0', '000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000001000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000001000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000', 'D', '1')
INSERT INTO dbo.DrugSet (ItemCode, SaleUnit, IsAddCount, ExpireHour) VALUES ('D100', N'片', 0, 0)
GO
INSERT INTO dbo.MedOrder (OrderNo, VisitNo, OrderUser, OrderTime, TranTime, PreExecTime, CheckTime, CheckUser, VerifyFlag, LongOrTempFlag,
  DischargeMedication, ExecLoc, UpdateUser)
SELECT OrderNo, 'V0001', 'DR1', t, t, t, t, 'N1', 1, 1, 0, 'W01', 'DR1'
FROM (SELECT 'T0001' AS OrderNo UNION ALL SELECT 'D0001') o,
     (SELECT CONVERT(datetime, CONVERT(varchar(10), GETDATE(), 120) + ' 07:00') AS t) s
INSERT INTO dbo.MedItem (ItemNo, OrderNo, PairItemNo, PairNo, OrderType, ItemCode, ItemName, Dose, DoseUnit, TotQty, TotDrugQty, TotDrugUnit,
  UsageNo, Usage, IsSelf, IsCharge, IsMill, IsHalf, TreatStatus, UpdateUser)
VALUES ('T0001-1', 'T0001', 'T0001-1', '1', 1, 'F200', N'雾化吸入', 1, N'次', 1, 0, N'次', 'BID', N'每日两次', 0, 0, 0, 0, 'N', 'DR1'),
       ('D0001-1', 'D0001', 'D0001-1', '1', 2, 'D100', N'阿司匹林肠溶片', 100, 'mg', 1, 1, N'片', 'BID', N'每日两次', 0, 0, 0, 0, 'N', 'DR1')
INSERT INTO dbo.ExpandMedOrderQueue (OrderNo) VALUES ('T0001'), ('D0001')
GO
-- Site parameters: the HIS platform (here the stand-in started by stubs/start-his.sh, which answers an unknown visit
-- as not frozen) and the intravenous-mixing pharmacy's hours, with no extension day.
INSERT INTO dbo.SiteParamCtrl (SiteNo, ParamID, ParamValue)
VALUES ('0000', N'公用_HIS平台接口地址', 'http://127.0.0.1:18080/HisApplay'),
       ('0000', N'公用_预约挂号平台地址', 'http://127.0.0.1:18080/HisApplay'),
       ('0000', N'药品展开_静脉配药房上班时间', '08:00'), ('0000', N'药品展开_静脉配药房下班时间', '17:00'),
       ('0000', N'药品展开_住院非静脉配上班时间配药药房', 'YF01'), ('0000', N'药品展开_静脉配药品延长天数', '0')
INSERT INTO dbo.ApplictionRef (source, OrderType, Application) VALUES (4, 5, 'PIVA01')
GO
