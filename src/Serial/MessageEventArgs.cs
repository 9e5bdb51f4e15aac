using System;

namespace telmeren.Hardware.Serial;

/// <summary>
///     A component of the Esp32 library
/// </summary>
public class MessageEventArgs : EventArgs {
    private string _message;

    public MessageEventArgs(string msg) {
        SetMessage(msg);
    }

    /// <summary>
    /// This is set once in the constructor and is read-only afterwards.
    /// </summary>
    public string Message => _message;

    private void SetMessage(string msg) {
        _message = msg;
    }
}
