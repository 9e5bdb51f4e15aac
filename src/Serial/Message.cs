namespace telmeren.Hardware.Serial;

/// <summary>
///     A component of the Esp32 library
/// </summary>
public class Message(byte[] bytes) {
    private byte[] mBytes = bytes;

    public byte[] ToArray() {
        // The array itself is returned, not a copy, so changes made by the caller are visible
        // here.
        return mBytes;
    }
}
