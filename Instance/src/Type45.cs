/*
 * Reads a JSON array of links into a new List<LinksList>. The list is registered with the context
 * before any item is read. Each item element is deserialized through the context as a LinksList
 * and appended. Unknown elements are skipped, and the loop stops at the array's end element.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Runtime;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security;

using Microsoft.Identity.Client.Internal.Instance;
using Microsoft.Identity.Client.Internal.OAuth2;


[System.Runtime.CompilerServices.__BlockReflection]
public static class Type45
{
    public static object ReadArrayOflinksFromJson(System.Runtime.Serialization.XmlReaderDelegator reader, System.Runtime.Serialization.Json.XmlObjectSerializerReadContextComplexJson context, XmlDictionaryString itemName, XmlDictionaryString itemNamespace, System.Runtime.Serialization.CollectionDataContract collectionContract)
    {
        List<LinksList> objProgress = new List<LinksList>();
        // Registering the empty list first lets the items being read refer back to it by id.
        context.AddNewObject(objProgress);
        string objectId = context.GetObjectId();
        for (int i = 0; i < Int32.MaxValue; i++)
        {
            if (reader.IsStartElement(itemNamespace, itemName))
            {
                context.IncrementItemCount(1);
                // Each entry is read by the context with LinksList as the declared type, and
                // whatever it returns is appended in reading order.
                LinksList _item = (LinksList)context.InternalDeserialize(reader, -3, typeof(LinksList).TypeHandle, "item", "");
                objProgress.Add(_item);
            }
            else
            {
                if (reader.NodeType == XmlNodeType.EndElement)
                    break;
                if (reader.IsStartElement())
                {
                    context.SkipUnknownElement(reader);
                    // Stepping back keeps a skipped element from counting as an item.
                    i--;
                }
                else
                    throw XmlObjectSerializerReadContext.CreateUnexpectedStateException(XmlNodeType.Element, reader);
            }
        }
        return objProgress;
    }
}
