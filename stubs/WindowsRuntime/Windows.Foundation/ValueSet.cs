// Stand-in of Windows.Foundation.Collections: ValueSet (the message of an app service request)
// and IPropertySet (the settings' Values).
using System.Collections.Generic;

namespace Windows.Foundation.Collections
{
    public interface IPropertySet : IDictionary<string, object>
    {
    }

    public sealed class ValueSet : Dictionary<string, object>, IPropertySet
    {
    }
}
