/*
 * Modifier that adds an amount and min and max bounds to SimpleItem.
 */
namespace Brarovo.Front.Api.SylaVia
{
    public class SimpleModificator : SimpleItem
    {
        public decimal amount { get; set; }
        public int min { get; set; }
        public int max { get; set; }
    }
}
