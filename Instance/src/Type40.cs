/*
 * Reads an AdfsWebFingerResponse from JSON for the data-contract JSON reader. The object is
 * created without running a constructor and is registered with the context first, so references
 * inside the graph can point back to it. Each member element is matched to an index in memberNames
 * and stored into the matching property. A byte with seven bits tracks which members are still
 * unread, so a second occurrence of a member is sent to ReportDuplicateMember. The loop ends when
 * the reader has no more elements, and the filled object is returned.
 */
using System.Collections.Generic;
using System.Xml;
using System.Runtime;
using System.Runtime.Serialization.Json;
using System.Security;

using Microsoft.Identity.Client.Internal.Instance;
using Microsoft.Identity.Client.Internal.OAuth2;


[System.Runtime.CompilerServices.__BlockReflection]
public static class Type40
{
    public static object ReadAdfsWebFingerResponseFromJson(System.Runtime.Serialization.XmlReaderDelegator reader, System.Runtime.Serialization.Json.XmlObjectSerializerReadContextComplexJson context, XmlDictionaryString emptyDictionaryString, XmlDictionaryString[] memberNames)
    {
        // UnsafeGetUninitializedObject gives an instance without running any constructor, so each
        // property keeps its default value until its member is read.
        AdfsWebFingerResponse objProgress = (AdfsWebFingerResponse)XmlFormatReaderGenerator.UnsafeGetUninitializedObject(typeof(AdfsWebFingerResponse));
        // Registering the object before reading its members lets a nested reference to this
        // object's id resolve to this instance.
        context.AddNewObject(objProgress);
        // Counts all seven members against the context's item quota.
        context.IncrementItemCount(7);
        // Bit n set means member index n is still unread; all seven bits start set, so flag begins
        // at 1+2+4+8+16+32+64 = 127.
        byte flag = 0;
        flag |= 1;
        flag |= 2;
        flag |= 4;
        flag |= 8;
        flag |= 16;
        flag |= 32;
        flag |= 64;
        // Index of the previously matched member, passed to GetJsonMemberIndex on each step; it is
        // -1 before any member is read.
        int jsonMemberIndex = -1;
        while (XmlObjectSerializerReadContext.MoveToNextElement(reader))
        {
            // Maps the current element to its position in memberNames: 0 claims, 1 correlation_id,
            // 2 error, 3 error_codes, 4 error_description, 5 links, 6 subject, as the names passed
            // to GetExistingObject and InternalDeserialize show.
            switch (context.GetJsonMemberIndex(reader, memberNames, jsonMemberIndex, null))
            {
                case 0:
                    jsonMemberIndex = 0;
                    // Bit 1 still set means claims has not been read yet; if the bit is already
                    // clear, control goes to the duplicate report instead.
                    if ((flag & 1) == 1)
                    {
                        context.ReadAttributes(reader);
                        // A null result gives a null property. An empty id means the string is
                        // read inline and registered as a new object. Any other id fetches the
                        // string already read under that id.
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
                            objectInSlot = (string)context.GetExistingObject(innerObjectId, typeof(string), "claims", "");
                        objProgress.Claims = objectInSlot;
                        // Clearing the bit marks claims as read, so flag goes from 127 to 126 if
                        // claims comes first.
                        flag &= unchecked((byte)~1);
                        break;
                    }
                    // Reached only when bit 1 was already clear, that is, when claims appeared a
                    // second time.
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
                            objectInSlot = (string)context.GetExistingObject(innerObjectId, typeof(string), "correlation_id", "");
                        objProgress.CorrelationId = objectInSlot;
                        flag &= unchecked((byte)~2);
                        break;
                    }
                    return ReportDuplicateMember(objProgress, memberNames, jsonMemberIndex, flag);
                case 2:
                    jsonMemberIndex = 2;
                    if ((flag & 4) == 4)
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
                            objectInSlot = (string)context.GetExistingObject(innerObjectId, typeof(string), "error", "");
                        objProgress.Error = objectInSlot;
                        flag &= unchecked((byte)~4);
                        break;
                    }
                    return ReportDuplicateMember(objProgress, memberNames, jsonMemberIndex, flag);
                case 3:
                    jsonMemberIndex = 3;
                    if ((flag & 8) == 8)
                    {
                        // Unlike the string members, the array is handed whole to
                        // context.InternalDeserialize with string[] as the declared type, and the
                        // result is cast back.
                        string[] objectInSlot = (string[])context.InternalDeserialize(reader, -3, typeof(string[]).TypeHandle, "error_codes", "");
                        objProgress.ErrorCodes = objectInSlot;
                        flag &= unchecked((byte)~8);
                        break;
                    }
                    return ReportDuplicateMember(objProgress, memberNames, jsonMemberIndex, flag);
                case 4:
                    jsonMemberIndex = 4;
                    if ((flag & 16) == 16)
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
                            objectInSlot = (string)context.GetExistingObject(innerObjectId, typeof(string), "error_description", "");
                        objProgress.ErrorDescription = objectInSlot;
                        flag &= unchecked((byte)~16);
                        break;
                    }
                    return ReportDuplicateMember(objProgress, memberNames, jsonMemberIndex, flag);
                case 5:
                    jsonMemberIndex = 5;
                    if ((flag & 32) == 32)
                    {
                        // The links list is read the same way as the error-code array, with
                        // List<LinksList> as the declared type.
                        List<LinksList> objectInSlot = (List<LinksList>)context.InternalDeserialize(reader, -3, typeof(List<LinksList>).TypeHandle, "links", "");
                        objProgress.Links = objectInSlot;
                        flag &= unchecked((byte)~32);
                        break;
                    }
                    return ReportDuplicateMember(objProgress, memberNames, jsonMemberIndex, flag);
                case 6:
                    jsonMemberIndex = 6;
                    if ((flag & 64) == 64)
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
                            objectInSlot = (string)context.GetExistingObject(innerObjectId, typeof(string), "subject", "");
                        objProgress.Subject = objectInSlot;
                        // Once all seven members have been read, flag is 0, and any repeat of a
                        // member then leads to the duplicate report.
                        flag &= unchecked((byte)~64);
                        break;
                    }
                    return ReportDuplicateMember(objProgress, memberNames, jsonMemberIndex, flag);
                default:
                    // Any other index is not one of the seven members, so the loop moves on to the
                    // next element without changing flag.
                    continue;
            }
        }
        if ((flag & 0) != 0)
            XmlObjectSerializerReadContextComplexJson.ThrowMissingRequiredMembers(objProgress, memberNames, new byte[1] { flag }, new byte[1]);
        // Members never seen keep the defaults of the uninitialized object; for example, a
        // response containing only subject comes back with Links and ErrorCodes null.
        return objProgress;
    }

    /// <summary>
    /// Raises the duplicate-member exception for the member at jsonMemberIndex. The object return
    /// type lets each switch case leave through a single return statement.
    /// </summary>
    private static object ReportDuplicateMember(AdfsWebFingerResponse objProgress, XmlDictionaryString[] memberNames, int jsonMemberIndex, byte flag)
    {
        XmlObjectSerializerReadContextComplexJson.ThrowDuplicateMemberException(objProgress, memberNames, jsonMemberIndex);
        XmlObjectSerializerReadContextComplexJson.ThrowMissingRequiredMembers(objProgress, memberNames, new byte[1] { flag }, new byte[1]);
        return objProgress;
    }
}
