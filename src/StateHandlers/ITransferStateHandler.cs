namespace IxnoMex.ELog.StateHandlers;

/// <summary>
/// The outbox transfer steps, as TransferStateMachine and OutboxStateMachine call them.
/// </summary>
public interface ITransferStateHandler
{
    bool Resume { get; }

    int CurrentChunkPart { get; }

    string Filename { get; }

    void Sync();

    void TransferFile(string file, int chunkPart);

    void WaitForNewFile();

    void WaitForSentAck();

    void WaitForTransferCompletion();

    void ChangeStatusToSent();

    void ChangeStatusToReceived();
}
