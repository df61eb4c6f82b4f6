/*
 * Reads a JSON array of arbitrary values into an object[]. The object id is captured before any
 * item is read, and the finished array is registered under that id at the end. Items go into a
 * buffer that starts at 32 slots, grows through EnsureArraySize and is finally trimmed to the
 * number of items read.
 */
#nullable disable
#pragma warning disable 1591
[System.Runtime.CompilerServices.__BlockReflection]
public static class Type71{public static object ReadArrayOfanyTypeFromJson(System.Runtime.Serialization.XmlReaderDelegator reader,System.Runtime.Serialization.Json.XmlObjectSerializerReadContextComplexJson context,System.Xml.XmlDictionaryString emptyDictionaryString,System.Xml.XmlDictionaryString itemName,System.Runtime.Serialization.CollectionDataContract collectionContract){string objectId = context.GetObjectId();
        object[] items = new object[32];
        int count = 0;
        // count is both the next free slot and the running item total; apart from the end element,
        // only the int.MaxValue bound stops the loop.
        for (; (count < int.MaxValue); count++)
            {
                if (reader.IsStartElement(itemName, emptyDictionaryString))
                    {
                        context.IncrementItemCount(1);
                        object item = context.InternalDeserialize(reader, -3, typeof(object).TypeHandle, "item", "");
                        items = System.Runtime.Serialization.XmlObjectSerializerReadContext.EnsureArraySize(items, count);
                        items[count] = item;
                    }
                else
                    {
                        if (reader.NodeType == System.Xml.XmlNodeType.EndElement)
                            {
                                break;
                            }
                        else if (reader.IsStartElement())
                            {
                                context.SkipUnknownElement(reader);
                                // Undoing the loop's increment keeps count unchanged for a skipped
                                // element: for item, unknown, item, count ends at 2, and the
                                // result holds two entries.
                                count--;
                            }
                        else
                            {
                                throw System.Runtime.Serialization.XmlObjectSerializerReadContext.CreateUnexpectedStateException(System.Xml.XmlNodeType.Element, reader);
                            }
                    }
            }
        object[] result = System.Runtime.Serialization.XmlObjectSerializerReadContext.TrimArraySize(items, count);
        context.AddNewObjectWithId(objectId, result);
        return result;
    }
}
