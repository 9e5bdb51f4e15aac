/*
 * Wraps a byte array as one outgoing serial message, returned unchanged by ToArray.
 */
namespace telmeren.Hardware.Arduino
{
    public class Message
    {
        private byte[] data;

        public Message(byte[] bytes)
        {
            data = bytes;
        }

        public byte[] ToArray()
        {
            return data;
        }

    }

}
