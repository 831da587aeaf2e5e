using System.Collections.Generic;

namespace Aldetix.CodeLibrary.Utils.UserDefinedEnumeration
{
    /// <summary>
    /// Convenience subclass.
    /// </summary>
    public class SingleValueList : List<SingleValue>
    {
    }
}
