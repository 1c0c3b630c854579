using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.SylaVia
{
    public class Request:Base
    {
        public string restaurant_id { get; set; }
        public List<Action> actions { get; set; }
    }
    public class RequestAction: Base
    {
        /// <summary>
        /// Lets a bare action string be used as a RequestAction. Each conversion gets a fresh Guid,
        /// so converting the same string twice gives two distinct actions.
        /// </summary>
        public static implicit operator RequestAction(string st)
        {
            return new RequestAction() { id = Guid.NewGuid(), action = st};
        }
        public Guid id { get; set; }
        public string action { get; set; }
        public JObject data { get; set; }
    }
    public class Response: Base
    {
        public List<RequestAction> actions { get; set; }
    }
}
