/*
 * Adds an empty public constructor to the internal partial Settings class.
 */
namespace Brarovo.Front.Api.SylaVia.Properties {
    
    
    internal sealed partial class Settings {
        
        public Settings() {
        }
    }
}
