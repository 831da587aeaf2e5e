/*
 * Declares one method that returns a SingleValueList for a reflected PropertyInfo and an object.
 */
using System.Reflection;

namespace Aldetix.CodeLibrary.Utils.UserDefinedEnumeration
{
    public interface IUserDefinedEnumeration
    {
        SingleValueList GetEnumerationList(PropertyInfo pi, object property);
    }
}
