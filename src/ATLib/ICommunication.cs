/*
 * Line-based transport contract shared by the TCP and serial connections.
 */
namespace ATLib
{
    interface ICommunication
    {
        void Open();
        void Close();
        void WriteLine(string ToSend);
        string ReadLine();
        void Dispose();
        int Available();
    }
}
