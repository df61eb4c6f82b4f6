/*
 * Adds JSON array items to an existing List<LinksList>, obtained from context.GetCollectionMember,
 * instead of creating a new list. Nothing is read unless the next element is an array item. In
 * that case a null list throws, each item is deserialized through the context and added, and
 * unknown elements are skipped. The loop stops at the array's end element.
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
public static class Type47
{
    public static void ReadArrayOflinksFromJsonIsGetOnly(System.Runtime.Serialization.XmlReaderDelegator reader, System.Runtime.Serialization.Json.XmlObjectSerializerReadContextComplexJson context, XmlDictionaryString itemName, XmlDictionaryString itemNamespace, System.Runtime.Serialization.CollectionDataContract collectionContract)
    {
        int i = 0;
        // Items already in the list stay there; newly read entries are appended after them.
        List<LinksList> objProgress = (List<LinksList>)context.GetCollectionMember();
        if (reader.IsStartElement(itemNamespace, itemName))
        {
            // The check runs only when items are present, so an empty array leaves a null list
            // untouched.
            if (objProgress == null)
                XmlObjectSerializerReadContext.ThrowNullValueReturnedForGetOnlyCollectionException(typeof(List<LinksList>));
            for (int j = 0; j < Int32.MaxValue; j++)
            {
                if (reader.IsStartElement(itemNamespace, itemName))
                {
                    context.IncrementItemCount(1);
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
                        // Stepping j back keeps a skipped element from counting as an item.
                        j--;
                    }
                    else
                        throw XmlObjectSerializerReadContext.CreateUnexpectedStateException(XmlNodeType.Element, reader);
                }
            }
            context.CheckEndOfArray(reader, i, itemNamespace, itemName);
        }
    }
}
