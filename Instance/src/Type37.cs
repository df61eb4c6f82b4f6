/*
 * Fills an existing string[], obtained from context.GetCollectionMember, in place while reading
 * JSON, instead of creating a new array. Nothing happens unless the next element is an array item.
 * In that case a null array throws, and items are stored into successive slots; an exception is
 * raised once there are more items than the array's fixed length. Unknown elements are skipped
 * without using a slot, and CheckEndOfArray is called with the array's length after the loop.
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
public static class Type37
{
    public static void ReadArrayOfstringFromJsonIsGetOnly(System.Runtime.Serialization.XmlReaderDelegator reader, System.Runtime.Serialization.Json.XmlObjectSerializerReadContextComplexJson context, XmlDictionaryString itemName, XmlDictionaryString itemNamespace, System.Runtime.Serialization.CollectionDataContract collectionContract)
    {
        int i;
        string[] a = (string[])context.GetCollectionMember();
        if (reader.IsStartElement(itemNamespace, itemName))
        {
            if (a == null)
                XmlObjectSerializerReadContext.ThrowNullValueReturnedForGetOnlyCollectionException(typeof(string[]));
            // i holds the capacity, not a count, because the array cannot grow. A 3-slot array
            // accepts items at j = 0, 1 and 2, and the fourth item throws.
            i = a.Length;
            for (int j = 0; j < Int32.MaxValue; j++)
            {
                if (reader.IsStartElement(itemNamespace, itemName))
                {
                    context.IncrementItemCount(1);
                    context.ReadAttributes(reader);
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
                    // j == i means the item has no slot left in the fixed-length array.
                    if (i == j)
                        XmlObjectSerializerReadContext.ThrowArrayExceededSizeException(i, typeof(string[]));
                    else
                        a[j] = item;
                }
                else
                {
                    if (reader.NodeType == XmlNodeType.EndElement)
                        break;
                    if (reader.IsStartElement())
                    {
                        context.SkipUnknownElement(reader);
                        // A skipped element must not take a slot, so j is stepped back.
                        j--;
                    }
                    else
                        throw XmlObjectSerializerReadContext.CreateUnexpectedStateException(XmlNodeType.Element, reader);
                }
            }
            // Runs only when items were present; the array's length is passed as the size to check
            // against.
            context.CheckEndOfArray(reader, i, itemNamespace, itemName);
        }
    }
}
