/*
 * Reads one LinksList entry, with href and rel strings, from JSON for the data-contract JSON
 * reader. It follows the same shape as the AdfsWebFingerResponse reader. It creates an
 * unconstructed object registered with the context and keeps a bit mask of unread members. It
 * switches over the index that GetJsonMemberIndex returns and reports a duplicate when a member
 * repeats. Members absent from the JSON stay null.
 */
using System.Xml;
using System.Runtime;
using System.Runtime.Serialization.Json;
using System.Security;

using Microsoft.Identity.Client.Internal.Instance;
using Microsoft.Identity.Client.Internal.OAuth2;


[System.Runtime.CompilerServices.__BlockReflection]
public static class Type50
{
    public static object ReadlinksFromJson(System.Runtime.Serialization.XmlReaderDelegator reader, System.Runtime.Serialization.Json.XmlObjectSerializerReadContextComplexJson context, XmlDictionaryString emptyDictionaryString, XmlDictionaryString[] memberNames)
    {
        // No constructor runs, so Href and Rel stay null until they are read.
        LinksList objProgress = (LinksList)XmlFormatReaderGenerator.UnsafeGetUninitializedObject(typeof(LinksList));
        context.AddNewObject(objProgress);
        context.IncrementItemCount(2);
        // Bit 1 stands for href (index 0) and bit 2 for rel (index 1); both start set, so flag
        // begins at 3.
        byte flag = 0;
        flag |= 1;
        flag |= 2;
        int jsonMemberIndex = -1;
        while (XmlObjectSerializerReadContext.MoveToNextElement(reader))
        {
            switch (context.GetJsonMemberIndex(reader, memberNames, jsonMemberIndex, null))
            {
                case 0:
                    jsonMemberIndex = 0;
                    // Href is read only while its bit is set; a second href goes to
                    // ReportDuplicateMember.
                    if ((flag & 1) == 1)
                    {
                        context.ReadAttributes(reader);
                        // A null result gives a null Href. An empty id reads the string inline and
                        // registers it. Any other id reuses a string read earlier under that id.
                        string innerObjectId = context.ReadIfNullOrRef(reader, typeof(string), true);
                        string objectInSlot;
                        if (innerObjectId == null)
                            objectInSlot = null;
                        else if (innerObjectId.Length == 0)
                        {
                            innerObjectId = context.GetObjectId();
                            objectInSlot = reader.ReadElementContentAsString();
                            context.AddNewObject(objectInSlot);
                        }
                        else
                            objectInSlot = (string)context.GetExistingObject(innerObjectId, typeof(string), "href", "");
                        objProgress.Href = objectInSlot;
                        // Clearing bit 1 leaves flag at 2 after href alone, and at 0 once rel has
                        // also been read.
                        flag &= unchecked((byte)~1);
                        break;
                    }
                    return ReportDuplicateMember(objProgress, memberNames, jsonMemberIndex, flag);
                case 1:
                    jsonMemberIndex = 1;
                    if ((flag & 2) == 2)
                    {
                        context.ReadAttributes(reader);
                        string innerObjectId = context.ReadIfNullOrRef(reader, typeof(string), true);
                        string objectInSlot;
                        if (innerObjectId == null)
                            objectInSlot = null;
                        else if (innerObjectId.Length == 0)
                        {
                            innerObjectId = context.GetObjectId();
                            objectInSlot = reader.ReadElementContentAsString();
                            context.AddNewObject(objectInSlot);
                        }
                        else
                            objectInSlot = (string)context.GetExistingObject(innerObjectId, typeof(string), "rel", "");
                        objProgress.Rel = objectInSlot;
                        flag &= unchecked((byte)~2);
                        break;
                    }
                    return ReportDuplicateMember(objProgress, memberNames, jsonMemberIndex, flag);
                default:
                    // Any other index is neither href nor rel, so the loop moves on with flag
                    // unchanged.
                    continue;
            }
        }
        if ((flag & 0) != 0)
            XmlObjectSerializerReadContextComplexJson.ThrowMissingRequiredMembers(objProgress, memberNames, new byte[1] { flag }, new byte[1]);
        // An entry with neither member present comes back with both properties null.
        return objProgress;
    }

    /// <summary>
    /// Throws the duplicate-member exception for the repeated index. Its object return type lets
    /// the switch cases return its result directly.
    /// </summary>
    private static object ReportDuplicateMember(LinksList objProgress, XmlDictionaryString[] memberNames, int jsonMemberIndex, byte flag)
    {
        XmlObjectSerializerReadContextComplexJson.ThrowDuplicateMemberException(objProgress, memberNames, jsonMemberIndex);
        XmlObjectSerializerReadContextComplexJson.ThrowMissingRequiredMembers(objProgress, memberNames, new byte[1] { flag }, new byte[1]);
        return objProgress;
    }
}
