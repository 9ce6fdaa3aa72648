// Stand-in for the host's plant data-link API (Autodesk.ProcessPower.DataLinks): PpObjectId names a
// drawing object by its drawing's PnPDrawings id and its handle, as a PnPDataLinks row records it.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.ProcessPower.DataLinks
{
    public struct PpObjectId : IEquatable<PpObjectId>
    {
        internal PpObjectId(int dwgId, long handle, int rowId)
        {
            DwgId = dwgId; dbHandle = handle; RowId = rowId;
        }

        /// <summary>The drawing's row id in PnPDrawings.</summary>
        public int DwgId { get; }

        /// <summary>The object's handle in that drawing.</summary>
        public long dbHandle { get; }

        /// <summary>Stand-in only: the data-link row's RowId when the id came from a row lookup, else 0.</summary>
        internal int RowId { get; }

        public bool IsNull => DwgId <= 0 || dbHandle == 0;

        public bool Equals(PpObjectId other) => DwgId == other.DwgId && dbHandle == other.dbHandle;
        public override bool Equals(object? obj) => obj is PpObjectId other && Equals(other);
        public override int GetHashCode() => (DwgId * 397) ^ dbHandle.GetHashCode();
        public static bool operator ==(PpObjectId a, PpObjectId b) => a.Equals(b);
        public static bool operator !=(PpObjectId a, PpObjectId b) => !a.Equals(b);
    }

    public class PpObjectIdArray : IEnumerable<PpObjectId>, IDisposable
    {
        private readonly List<PpObjectId> _ids;
        internal PpObjectIdArray(List<PpObjectId> ids) { _ids = ids; }
        public int Count => _ids.Count;
        public PpObjectId this[int index] => _ids[index];
        public IEnumerator<PpObjectId> GetEnumerator() => _ids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }
}
