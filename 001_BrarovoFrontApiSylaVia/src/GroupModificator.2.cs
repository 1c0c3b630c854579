using System.Collections.Generic;

namespace Brarovo.Front.Api.SylaVia
{
    /// <summary>
    /// A modifier group whose member modifiers start as an empty list, never null.
    /// </summary>
    public class GroupModificator : SimpleModificator
    {
        public List<SimpleModificator> modificators = new List<SimpleModificator>();
    }
}
