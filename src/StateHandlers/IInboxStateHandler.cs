/*
 * The steps an inbox handler offers its state machine to run.
 */
namespace IxnoMex.ELog.StateHandlers;

public interface IInboxStateHandler
{
    void WaitOrContinue();

    void WriteInbox();

    void FetchData();
}
