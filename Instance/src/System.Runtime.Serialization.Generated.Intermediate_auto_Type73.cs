/*
 * Fills an object[] that the owning object already holds, in place, instead of creating a new
 * array. If the first node is not an item element, nothing is read and the existing array is left
 * as it is, null included. Otherwise items go into slots 0, 1, 2 in order and unknown elements are
 * skipped. CheckEndOfArray runs once the end element is reached.
 */
#nullable disable
#pragma warning disable 1591
[System.Runtime.CompilerServices.__BlockReflection]
public static class Type73{public static void ReadArrayOfanyTypeFromJsonIsGetOnly(System.Runtime.Serialization.XmlReaderDelegator reader,System.Runtime.Serialization.Json.XmlObjectSerializerReadContextComplexJson context,System.Xml.XmlDictionaryString emptyDictionaryString,System.Xml.XmlDictionaryString itemName,System.Runtime.Serialization.CollectionDataContract collectionContract){object[] array = ((object[])context.GetCollectionMember());
        if (reader.IsStartElement(itemName, emptyDictionaryString))
            {
                if (array == null)
                    {
                        // The null case goes to this throw helper before array.Length is read.
                        System.Runtime.Serialization.XmlObjectSerializerReadContext.ThrowNullValueReturnedForGetOnlyCollectionException(typeof(object[]));
                    }
                int length = array.Length;
                for (int i = 0; (i < int.MaxValue); i++)
                    {
                        if (reader.IsStartElement(itemName, emptyDictionaryString))
                            {
                                context.IncrementItemCount(1);
                                object item = context.InternalDeserialize(reader, -3, typeof(object).TypeHandle, "item", "");
                                // The array cannot grow: with length 2, a third item is still
                                // deserialized, but at i == 2 it goes to
                                // ThrowArrayExceededSizeException instead of being stored.
                                if ((length == i))
                                    {
                                        System.Runtime.Serialization.XmlObjectSerializerReadContext.ThrowArrayExceededSizeException(length, typeof(object[]));
                                    }
                                else
                                    {
                                        array[i] = item;
                                    }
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
                                        // Decrementing cancels the loop's increment, so a skipped
                                        // element does not use up a slot.
                                        i--;
                                    }
                                else
                                    {
                                        throw System.Runtime.Serialization.XmlObjectSerializerReadContext.CreateUnexpectedStateException(System.Xml.XmlNodeType.Element, reader);
                                    }
                            }
                    }
                // The fixed array length is passed here, not the number of items read, because the
                // array keeps its size.
                context.CheckEndOfArray(reader, length, itemName, emptyDictionaryString);
            }
    }
}
