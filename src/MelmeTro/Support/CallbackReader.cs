/*
 * Wraps another DataReader and forwards every call to it, with two hooks. After each successful
 * ReadNext, the row callback receives the inner reader. Close calls the close callback before
 * closing the inner reader.
 */
using System;
using MelmeTro;
using System.Data.Common;
using System.Collections.Generic;
using System.Data;

namespace MelmeTro.Support
{
    internal sealed class CallbackReader : DataReader
    {
        private DataReader inner;
        private Action<ReaderObserver> rowCallback;
        private Action<bool> closeCallback;

        internal CallbackReader(DataReader innerReader, Action<ReaderObserver> onRow, Action<bool> onClose)
        {
            inner = innerReader;
            rowCallback = onRow;
            closeCallback = onClose;
        }

        public override List<MIRORELItem> GetItems()
        {
            return inner.GetItems();
        }

        public override object ReadValue(int index)
        {
            return inner.ReadValue(index);
        }

        public override bool HasCurrentRow()
        {
            return inner.HasCurrentRow();
        }

        public override bool ReadNext()
        {
            bool hasRow;
            hasRow = inner.ReadNext();
            // The callback runs only when a row was read. The final ReadNext that returns false is
            // not reported, and a null callback is skipped.
            if (hasRow && rowCallback != null)
            {
                rowCallback(inner);
            }
            return hasRow;
        }

        public override void Close()
        {
            // The close callback fires while the inner reader is still open, and it always
            // receives true.
            if (closeCallback != null)
            {
                closeCallback(true);
            }
            inner.Close();
        }

        public override DataTable GetSchemaTable()
        {
            return inner.GetSchemaTable();
        }

        public override bool HasRows()
        {
            return inner.HasRows();
        }
    }
}
