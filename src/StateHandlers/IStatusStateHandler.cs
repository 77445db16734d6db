/*
 * Status job steps; the tests call the first five in declared order.
 */
namespace IxnoMex.ELog.StateHandlers;

public interface IStatusStateHandler
{
    void FetchData();

    void ProcessTimeFiles();

    void WriteStats();

    void RotateFile();

    void CleanupRotatedFiles();

    void Wait();
}
