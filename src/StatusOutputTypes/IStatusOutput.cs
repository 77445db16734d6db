using IxnoMex.ELog.DataModels;
using System.Collections.Generic;

namespace IxnoMex.ELog.StatusOutputTypes
{
    /// <summary>
    /// A status file format: one entry for append mode, a whole list for in-place mode.
    /// </summary>
    public interface IStatusOutput
    {
        List<StatusEntry> ToModels(string str);

        string ToString(StatusEntry statusEntry);

        string ToString(List<StatusEntry> statusEntries);
    }
}
