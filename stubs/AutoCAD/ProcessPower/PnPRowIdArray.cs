// Stand-in for the host's plant data API (Autodesk.ProcessPower.DataObjects): a list of row ids.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.ProcessPower.DataObjects
{
    public class PnPRowIdArray : IEnumerable<int>, IDisposable
    {
        private readonly List<int> _ids = new List<int>();
        public PnPRowIdArray() { }
        public int Count => _ids.Count;
        public int this[int index] => _ids[index];
        public void AddLast(int rowId) => _ids.Add(rowId);
        public IEnumerator<int> GetEnumerator() => _ids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }
}
