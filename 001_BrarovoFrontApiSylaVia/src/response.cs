/*
 * Response model holding a list of RequestAction entries, extending Base.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.SylaVia
{
    public class Response : Base
    {
        // список событий
        public List<RequestAction> actions { get; set; }
    }
}
