/*
 * Contract for a disposable wake-word detector with explicit start and stop, which raises an event
 * carrying a float.
 */
namespace SolreRa.Core.Voice;

public interface IWakeWordDetector : IDisposable
{
    bool IsAvailable { get; }
    bool IsRunning { get; }
    event Action<float>? WakeWordDetected;

    void Start();
    void Stop();
}
