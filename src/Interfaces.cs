namespace PelriLin.Interfaces
{
    /// <summary>
    /// A service that is started and stopped by its host.
    /// </summary>
    interface IRunnable
    {
        void Run();
        void Stop();
    }

    /// <summary>
    /// A service that raw data can be broadcast through.
    /// </summary>
    interface ISendable
    {
        void Send(byte[] data);
    }
}
