using System;
using System.Collections.Generic;

namespace SelviRel
{
    public class BCRequest : IBCRequest
    {
        public List<Type> Managers { get; } = new List<Type>();
        public DateTime? DateFrom { get; set; }
        public DateTime? DateUntil { get; set; }
        public List<IBCContentFile> RequestContent { get; } = new List<IBCContentFile>();
    }
}
