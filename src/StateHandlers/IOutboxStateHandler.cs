namespace IxnoMex.ELog.StateHandlers;

/// <summary>
/// The same steps under the name OutboxStateMachine uses, so one handler serves both machines.
/// </summary>
public interface IOutboxStateHandler : ITransferStateHandler
{
}
