/*
 * The steps a ping handler offers: wait for a file, send a request.
 */
namespace IxnoMex.ELog.StateHandlers;

public interface IPingStateHandler
{
    void WaitForFile();

    void SendRequest();
}
