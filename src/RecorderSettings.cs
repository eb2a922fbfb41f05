namespace UCRecorder
{
    /// <summary>
    /// The program settings handed to a driver (IDriver.ProgramSettings). No driver reads any yet.
    /// </summary>
    public class RecorderSettings
    {
    }
}
