namespace STPSendLibrary
{
    /// <summary>
    /// This is the STP API's reply to a post. Its message texts hold lines joined with "&lt;br/&gt;".
    /// </summary>
    public class stpResponse
    {
        public int StatusCode { get; set; }
        public string LogMessages { get; set; }
        public string InfoMessages { get; set; }
    }
}
