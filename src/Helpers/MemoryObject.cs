using System;
using System.Collections.Generic;

namespace CcaAPI.Helpers
{
    /// <summary>
    /// The objects of one type held in memory. Objects is replaced, never changed in place, so readers may enumerate it freely.
    /// </summary>
    public class MemoryObject
    {
        public Type ObjectType { get; set; }
        public List<object> Objects { get; set; }
    }
}
