/*
 * Reads a JSON array of strings into a string[] for the data-contract JSON reader. Items are
 * collected into a buffer that starts at 32 slots and grows on demand, until the array's end
 * element is reached. Unknown elements are skipped. The buffer is then trimmed to the item count
 * and registered with the context under the object id taken on entry, so later references to that
 * id resolve to this array.
 */
using System;
using System.Xml;
using System.Runtime;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security;

using Microsoft.Identity.Client.Internal.Instance;
using Microsoft.Identity.Client.Internal.OAuth2;


[System.Runtime.CompilerServices.__BlockReflection]
public static class Type35
{
    public static object ReadArrayOfstringFromJson(System.Runtime.Serialization.XmlReaderDelegator reader, System.Runtime.Serialization.Json.XmlObjectSerializerReadContextComplexJson context, XmlDictionaryString itemName, XmlDictionaryString itemNamespace, System.Runtime.Serialization.CollectionDataContract collectionContract)
    {
        string objectId = context.GetObjectId();
        // Starting capacity; EnsureArraySize grows the buffer when i reaches its current length,
        // so a 40-item array grows once, at i = 32.
        string[] a = new string[32];
        int i = 0;
        for (; i < Int32.MaxValue; i++)
        {
            if (reader.IsStartElement(itemNamespace, itemName))
            {
                context.IncrementItemCount(1);
                context.ReadAttributes(reader);
                // Yields null for a JSON null, an empty id for a plain value to read inline, or an
                // id naming a string already read under that id.
                string innerObjectId = context.ReadIfNullOrRef(reader, typeof(string), true);
                string item;
                if (innerObjectId == null)
                    item = null;
                else if (innerObjectId.Length == 0)
                {
                    innerObjectId = context.GetObjectId();
                    item = reader.ReadElementContentAsString();
                    context.AddNewObject(item);
                }
                else
                    item = (string)context.GetExistingObject(innerObjectId, typeof(string), "item", "");
                a = XmlObjectSerializerReadContext.EnsureArraySize<string>(a, i);
                a[i] = item;
            }
            else
            {
                if (reader.NodeType == XmlNodeType.EndElement)
                    break;
                if (reader.IsStartElement())
                {
                    context.SkipUnknownElement(reader);
                    // Skipping an unknown element must not use up an array slot, so the counter is
                    // stepped back before the loop increments it.
                    i--;
                }
                else
                    throw XmlObjectSerializerReadContext.CreateUnexpectedStateException(XmlNodeType.Element, reader);
            }
        }
        // Here i equals the number of stored items, so the returned array has exactly that length.
        string[] array = XmlObjectSerializerReadContext.TrimArraySize<string>(a, i);
        context.AddNewObjectWithId(objectId, array);
        return array;
    }
}
