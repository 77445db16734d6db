/*
 * Start and Stop for running the program as a whole.
 */
namespace IxnoMex.ELog.Program;

public interface IStateManager
{
    void Start();

    void Stop();
}
