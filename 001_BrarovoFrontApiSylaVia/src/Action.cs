/*
 * Carries an id, an action name and a raw JSON payload alongside the result fields it inherits
 * from Base.
 */
using Newtonsoft.Json.Linq;
using System;

namespace Brarovo.Front.Api.SylaVia
{
  public class Action: Base
  {
    public Guid id { get; set; }
    public string action { get; set; }
    public JToken data { get; set; }
  }
}
