/*
 * Request model with a restaurant id and a list of actions, extending Base.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.SylaVia
{
    public class Request : Base
    {
        // идентификатор ресторана
        public string restaurant_id { get; set; }
        // список событий
        public List<Action> actions { get; set; }
    }
}
