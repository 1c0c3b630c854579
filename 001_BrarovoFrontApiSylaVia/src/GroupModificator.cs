/*
 * Modifier group: a SimpleModificator that also holds its child modifiers, starting with an empty
 * list.
 */
using System.Collections.Generic;

namespace Brarovo.Front.Api.SylaVia
{
  public class GroupModificator : SimpleModificator
  {
    public List<SimpleModificator> modificators = new List<SimpleModificator>();
  }
}
