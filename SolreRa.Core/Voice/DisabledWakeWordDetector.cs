/*
 * A wake-word detector that does nothing: it is never available or running, and Start, Stop and
 * Dispose are empty.
 */
using System;
using NAudio.Wave;

namespace SolreRa.Core.Voice;

/// <summary>Wake word always off.</summary>
public sealed class DisabledWakeWordDetector : IWakeWordDetector
{
    public bool IsAvailable => false;
    public bool IsRunning => false;
    /// <summary>
    /// No code in this class raises this event.
    /// </summary>
    public event System.Action<float>? WakeWordDetected;
    public void Start() { }
    public void Stop() { }
    public void Dispose() { }
}
