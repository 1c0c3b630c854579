using Newtonsoft.Json.Linq;
using System;

namespace Brarovo.Front.Api.SylaVia
{
    /// <summary>
    /// A message that carries its own success and error fields, with an id, an action name and a
    /// free JSON payload.
    /// </summary>
    public class Action: Base
    {
        public Guid id { get; set; }
        public String action { get; set; }
        public JObject data { get; set; }
    }
}
