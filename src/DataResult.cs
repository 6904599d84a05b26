/*
 * Carries the outcome of an operation: a success flag, an order number, an error message and a
 * list of integer record IDs. All four constructors chain into the two-argument one, so a new
 * instance has an empty RecordIdes list rather than null, while ErrorMsg stays null until set.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace BRARARIO.Common
{
    public class DataResult
    {
        /// <summary>
        /// Gives an empty order number and Success false; the single-argument overloads default the
        /// missing part the same way.
        /// </summary>
        public DataResult()
            : this(String.Empty, false)
        { }
        public DataResult(string orderNo)
            : this(orderNo, false)
        {

        }
        public DataResult(bool success)
            : this(string.Empty, success)
        { }

        public DataResult(string orderNo, bool success)
        {
            RecordIdes = new List<int>();
            OrderNo = orderNo;
            Success = success;
        }

        private string _errorMsg;
        public string ErrorMsg
        {
            get { return _errorMsg; }
            set { _errorMsg = value; }
        }

        private bool _success;
        public bool Success
        {
            get { return _success; }
            set { _success = value; }
        }

        private string _orderNo;
        public string OrderNo
        {
            get { return _orderNo; }
            set { _orderNo = value; }
        }

        private List<int> _recordIdes;
        public List<int> RecordIdes
        {
            get { return _recordIdes; }
            set { _recordIdes = value; }
        }
    }
}
