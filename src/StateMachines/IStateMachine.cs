/*
 * Start and Stop; the inbox, outbox and ping machines are all stopped through it.
 */
namespace IxnoMex.ELog.StateMachines;

public interface IStateMachine
{
    void Start();

    void Stop();
}
