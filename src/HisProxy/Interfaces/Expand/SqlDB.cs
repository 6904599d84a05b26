/*
 * Gives HisProxy a database handle for reading the endpoint site parameters; each GetIntace call
 * builds a new SqlDB and a new Sql for "HealthCare".
 */
using System.Data.SqlClient;
using BRARARIO.Common;


namespace HisProxy.Interfaces.Expand
{
    /// <summary>
    /// SQL数据库
    /// </summary>
    internal class SqlDB
    {
        private BRARARIO.Common.Sql _Query;
        internal BRARARIO.Common.Sql Query
        {
            get
            {
                try
                {
                    _Query = new BRARARIO.Common.Sql("HealthCare");
                }
                catch
                {
                    // A failed construction is retried once with the same name; a second failure
                    // propagates.
                    _Query = new BRARARIO.Common.Sql("HealthCare");
                }

                return _Query;
            }
        }

        public static Sql GetIntace()
        {
            return new SqlDB().Query;
        }
    }
}
