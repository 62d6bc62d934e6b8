/*
 * Reads and updates barcode and bucket tables by passing SQL text to DB, with single quotes
 * doubled in every inserted value. GetBarcodeInfo returns one barcode's state and bucket;
 * AddBarcodeToBucket books an unused barcode into a bucket's stock and marks it used.
 */
using System;
using System.Collections.Generic;
using System.Data;

using System.Text;
using System.Data.SqlClient;

using dbHelper;

namespace BarcodeScanning.DAL
{
    public class D_BarcodeScan
    {
        public DataTable GetBarcodeInfo(string BarcodeNO)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                // The left join keeps barcodes whose material has no bucket, returning BucketNo as
                // empty and PlcBucketNo as 0; a missing ExpirationDate becomes a fixed fallback
                // date.
                sb.Append("select t1.BeUsed,ISNULL(t1.ExpirationDate,'2000-1-1') ExpirationDate  ,ISNULL(t2.BucketNo,'') BucketNo ,ISNULL(t2.PlcBucketNo,0) PlcBucketNo");
                sb.Append(" from t_BAS_MaterialBarcode t1 left join t_BAS_Buckets t2 on t1.MaterialNo=t2.MaterialNo "); 
                sb.Append(string.Format(" where t1.Barcode='{0}'", EscapeSql(BarcodeNO)));
                return new DB().ExecuteDataTable(sb.ToString());
            }
            catch
            {
                throw;
            }
        }


        /// <summary>
        /// 换料
        /// </summary>
        /// <param name="Barcode"></param>
        /// <param name="BucketNo"></param>
        public void AddBarcodeToBucket(string Barcode,string BucketNo)
        {
            try
            {
                List<string> strList = new List<string>();
                string strSql = string.Empty;
                strSql = string.Format("insert into t_BAS_BucketStock(MaterialNo,BucketNo,Qty,SignedQty,Barcode) select t1.MaterialNo,t2.BucketNo,UnitBarcodeWeight,UnitBarcodeWeight,Barcode from t_BAS_MaterialBarcode t1 left join t_BAS_Buckets t2 on t1.MaterialNo=t2.MaterialNo and t2.BucketNo='{0}' where Barcode='{1}' and BeUsed=0",
                                        EscapeSql(BucketNo), EscapeSql(Barcode));
                // The insert is queued before the update because its BeUsed=0 filter must see the
                // barcode unused; reversed, it would insert nothing.
                strList.Add(strSql);
                strSql = string.Format("update t_BAS_MaterialBarcode set BeUsed=1 where Barcode='{0}'", EscapeSql(Barcode));
                strList.Add(strSql);

                new DB().ExecuteSqlTran(strList);
            }
            catch
            {
                throw;
            }
        }

        private static string EscapeSql(string value)
        {
            // Doubles each single quote, so a'b becomes a''b; null stays null and string.Format
            // then inserts it as empty text.
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
