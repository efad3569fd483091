namespace VirtualPanel_II
{
  abstract class clsComms
  {
    public abstract bool Connect();             // returns true if connected
    public abstract bool Disconnect();          // returns true if disconnected
    public abstract bool IsConnected { get; }   // returns true if connected

    /// <summary>
    /// Passed by ref, so an override may replace the caller's status object, not just fill it.
    /// </summary>
    public abstract bool GetCompressorInfo(ref clsCompressorStatus statusHolder, int ID);

    public abstract bool EnableCompressor();

    public abstract bool DisableCompressor();

    public abstract bool ClearCompressorData();
  }
}
