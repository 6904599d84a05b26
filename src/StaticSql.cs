/*
 * Holds the SQL text that reads ward orders for expansion, as static string fields that callers
 * bind by parameter name. Each query first sets READ COMMITTED isolation for the session. The
 * batch queries pick a ward's due orders by @Ward, @Zone and @ExpandTime, and the drug batches
 * also accept rows with PIVAType = 1 up to a second cutoff, @ExpandTime2. VisitType '04' selects
 * emergency drug orders and '05' long-term ones. The per-order queries take one @OrderNo and
 * return detail rows for every item that shares a PairItemNo with that order's MedItem rows.
 */
namespace BRARARIO.Common
{
    /// <summary>
    /// The two long-term drug batch queries split the same candidate rows by pairing group. If any
    /// row in a PairItemNo group has IsChemo = 1, the whole group goes to the chemo query and none
    /// of it goes to the other query. For example, a group holding item A with IsChemo 0 and item B
    /// with IsChemo 1 is returned only by StaticInChemoDrugBatchOrderByWardSql. Both queries must
    /// therefore keep matching Ward, Zone and time filters in their outer and inner selects, or
    /// rows would be dropped or returned twice. The dose query returns one row per item per
    /// MedUsageTime time point of its usage, with ExpireQty and UsedQty fixed at '0'.
    /// </summary>
    internal class StaticSql
    {
        /// <summary>
        ///长嘱病区医嘱
        /// </summary>
        public static string StaticDisposeBatchOrderByWardSql = @"SET TRANSACTION ISOLATION LEVEL READ Committed  
                              SELECT  *
                                FROM    V_In_WardOrderNoDrug
                                WHERE   Ward = @Ward
                                        AND Zone = @Zone
                                        AND ExpandTime < @ExpandTime ";

        /// <summary>
        /// 急查药品病区医嘱
        /// </summary>
        public static string StaticEmgDrugBatchOrderByWardSql = @"SET TRANSACTION ISOLATION LEVEL READ Committed    
                              SELECT  *
                                FROM    V_In_WardOrderDrug
                                WHERE   VisitType = '04'
                                        AND Ward = @Ward
                                        AND Zone = @Zone
                                        AND ( ExpandTime < @ExpandTime 
                                             OR ( PIVAType = 1  AND ExpandTime < @ExpandTime2 )  )";

        /// <summary>
        /// 长嘱药品病区医嘱 ：如果是化疗，需要配组的全量数据。否则全量数据
        /// </summary>
        public static string StaticInDrugBatchOrderByWardSql = @"SET TRANSACTION ISOLATION LEVEL READ Committed  
                    SELECT  *
                    FROM    dbo.V_In_WardOrderDrug
                    WHERE   VisitType = '05'
                            AND Ward = @Ward
                            AND Zone = @Zone
                            AND ( ExpandTime < @ExpandTime 
                              OR ( PIVAType = 1  AND ExpandTime < @ExpandTime2 )  )
                            AND PairItemNo NOT IN ( SELECT  PairItemNo
                                                    FROM    V_In_WardOrderDrug
                                                    WHERE   VisitType = '05'
                                                            AND Ward = @Ward
                                                            AND Zone = @Zone
                                                            AND ( ExpandTime < @ExpandTime OR ( PIVAType = 1  AND ExpandTime < @ExpandTime2 )  )
                                                            AND IsChemo = 1 )";

        /// <summary>
        ///长嘱化疗药品病区医嘱
        /// </summary>
        public static string StaticInChemoDrugBatchOrderByWardSql = @"SET TRANSACTION ISOLATION LEVEL READ Committed  
                    SELECT  *
                    FROM    dbo.V_In_WardOrderDrug
                    WHERE   VisitType = '05'
                    AND Ward = @Ward
                    AND Zone = @Zone
                    AND ( ExpandTime < @ExpandTime 
                          OR ( PIVAType = 1  AND ExpandTime < @ExpandTime2 )  )
                    AND PairItemNo IN ( SELECT  PairItemNo
                                        FROM    V_In_WardOrderDrug
                                        WHERE   VisitType = '05'
                                                AND Ward = @Ward
                                                AND Zone = @Zone
                                                AND ( ExpandTime < @ExpandTime 
                                                      OR ( PIVAType = 1  AND ExpandTime < @ExpandTime2 )  )
                                                AND IsChemo = 1 )";

        /// <summary>
        /// 病区量医嘱详情
        /// </summary>
        public static string StaticDisposeOrderDataSql = @" SET TRANSACTION ISOLATION LEVEL READ Committed   
                                 SELECT * FROM V_In_ExpandDispose  WHERE OrderNo = @OrderNo";

        /// <summary>
        /// 急查病区药品医嘱
        /// </summary>
        public static string StaticEmgDrugOrderDataSql = @" SET TRANSACTION ISOLATION LEVEL READ Committed 
                                SELECT * FROM V_Emg_ExpandDrug WHERE PairItemNo IN 
                                    (SELECT PairItemNo FROM dbo.MedItem WHERE OrderNo = @OrderNo ) ";

        /// <summary>
        /// 长嘱病区药品医嘱
        /// </summary>
        public static string StaticInDrugOrderDataSql = @" SET TRANSACTION ISOLATION LEVEL READ Committed    
                               SELECT * FROM V_In_ExpandDrug  WITH(NOLOCK)    WHERE   PairItemNo IN 
                                    (SELECT PairItemNo FROM dbo.MedItem  WITH(NOLOCK) WHERE OrderNo = @OrderNo )";

        /// <summary>
        /// 长嘱病区化疗药品医嘱
        /// </summary>
        public static string StaticInChemoDrugOrderDataSql = @" SET TRANSACTION ISOLATION LEVEL READ Committed    
                               SELECT ItemNo, * FROM V_In_ExpandChemoDrug WHERE PairItemNo IN 
                                    (SELECT PairItemNo FROM dbo.MedItem WHERE  OrderNo = @OrderNo )";

        /// <summary>
        /// 病区医嘱 获取医嘱的单次服药量
        /// </summary>
        public static string StaticDrugUseDose = @"  SET TRANSACTION ISOLATION LEVEL READ Committed  
                                SELECT  i.OrderNo ,
                                        i.ItemNo ,
                                        d.DivNo DDivNo ,--频率时间点
                                        '0' AS ExpireQty ,
                                        '' AS ExpireTime ,
                                        '0' AS UsedQty ,
                                        i.DoseUnit,
                                        i.TotDrugUnit, 
					                    i.TotDrugQty,
                                        ds.IsAddCount ,
                                        ds.ExpireHour ,
                                        i.ItemCode
                                FROM    dbo.MedOrder o
                                        JOIN dbo.MedItem i ON i.OrderNo = o.OrderNo
                                        JOIN dbo.DrugSet ds ON ds.ItemCode = i.ItemCode
                                        JOIN dbo.MedUsageTime d   ON d.UsageNo = i.UsageNo
                                        WHERE  i.OrderNo = @OrderNo
                                        ";
    }
}
