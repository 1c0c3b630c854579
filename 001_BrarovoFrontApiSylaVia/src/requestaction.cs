using Newtonsoft.Json.Linq;
using System;

namespace Brarovo.Front.Api.SylaVia
{
    /// <summary>
    /// Converting a string gives a new random id each time, and data stays null.
    /// </summary>
    public class RequestAction : Base
    {
        // для создания экземпляра из строки
        public static implicit operator RequestAction(string st) => new RequestAction { id = Guid.NewGuid(), action = st };
        // уникальный идентификатор действия
        public Guid id { get; set; }
        // код действия
        public string action { get; set; }
        // данные
        public JObject data { get; set; }
    }
}
