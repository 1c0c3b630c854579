/*
 * Result fields shared by derived messages: a success flag plus an error code and an error text.
 */
namespace Brarovo.Front.Api.SylaVia
{
  public class Base
  {
    public bool success { get; set; }
    public string error_code { get; set; }
    public string error_message { get; set; }
  }
}
