/*
 * Host-side contracts for the updater: event logging, the edition choice, and persisted
 * release-sequence storage.
 */
namespace PritaLio.Updater;

public interface IUpdateLog
{
    void Information(string eventName, string detail);
    void Error(string eventName, Exception exception);
}

public enum UpdateEdition
{
    Client,
    Host,
}

public interface IUpdateSequenceStore
{
    ulong Read();
    void Record(ulong releaseSequence);
}
