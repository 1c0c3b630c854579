namespace Brarovo.Front.Api.SylaVia
{
    /// <summary>
    /// Success flag and error details shared by results sent to or from the booking service.
    /// </summary>
    public class Base
    {
        public bool success { get; set; }
        public string error_code { get; set; }
        public string error_message { get; set; }
    }
}
