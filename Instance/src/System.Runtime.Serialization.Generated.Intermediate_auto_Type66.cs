/*
 * Reads an IdentityProviderService from a JSON-backed XML reader. Its only member is
 * PassiveAuthEndpoint, at memberNames[0]. The instance comes from UnsafeGetUninitializedObject and
 * is registered with the context before any member is read. A loop then walks the child elements
 * until MoveToNextElement reports none left, and GetJsonMemberIndex maps each one to an index.
 */
#nullable disable
#pragma warning disable 1591
[System.Runtime.CompilerServices.__BlockReflection]
public static class Type66{public static object ReadIdentityProviderServiceFromJson(System.Runtime.Serialization.XmlReaderDelegator reader,System.Runtime.Serialization.Json.XmlObjectSerializerReadContextComplexJson context,System.Xml.XmlDictionaryString emptyDictionaryString,System.Xml.XmlDictionaryString[] memberNames){Microsoft.Identity.Client.Internal.Instance.IdentityProviderService service = (Microsoft.Identity.Client.Internal.Instance.IdentityProviderService)System.Runtime.Serialization.XmlFormatReaderGenerator.UnsafeGetUninitializedObject(typeof(Microsoft.Identity.Client.Internal.Instance.IdentityProviderService));
        context.AddNewObject(service);
        context.IncrementItemCount(1);
        // Bit 1 stands for PassiveAuthEndpoint and stays set until that member has been read once.
        byte pendingMembers = 0;
        pendingMembers |= 1;
        // memberIndex holds the last matched index and is passed back to GetJsonMemberIndex on
        // each pass; -1 means nothing has matched yet.
        int memberIndex = -1;
        while (true)
            {
                if (!System.Runtime.Serialization.XmlObjectSerializerReadContext.MoveToNextElement(reader))
                    {
                        break;
                    }
                // Only index 0 has a case; any other result leaves the switch with no action.
                switch (context.GetJsonMemberIndex(reader, memberNames, memberIndex, null))
                    {
                        case 0:
                            {
                                memberIndex = 0;
                                if ((pendingMembers & 1) == 1)
                                {
                                    context.ReadAttributes(reader);
                                    // The returned id picks one of three paths: null gives a null
                                    // endpoint, an empty string reads the content here as a Uri
                                    // and registers it, and any other id looks up an object the
                                    // context already holds under that id.
                                    string objectId = context.ReadIfNullOrRef(reader, typeof(System.Uri), true);
                                    System.Uri endpoint;
                                    if (objectId == null)
                                        {
                                            endpoint = null;
                                        }
                                    else if (objectId == "")
                                        {
                                            objectId = context.GetObjectId();
                                            endpoint = reader.ReadElementContentAsUri();
                                            context.AddNewObject(endpoint);
                                        }
                                    else
                                        {
                                            endpoint = ((System.Uri)context.GetExistingObject(objectId, typeof(System.Uri), "PassiveAuthEndpoint", ""));
                                        }
                                    service.PassiveAuthEndpoint = endpoint;
                                    // With the bit cleared, a second PassiveAuthEndpoint element
                                    // takes the duplicate branch instead of overwriting the first.
                                    pendingMembers &= unchecked((byte)~1);
                                }
                                else
                                {
                                    System.Runtime.Serialization.Json.XmlObjectSerializerReadContextComplexJson.ThrowDuplicateMemberException(service, memberNames, memberIndex);
                                }
                                break;
                            }
                    }
            }
        if ((pendingMembers & 0) != 0)
            {
                System.Runtime.Serialization.Json.XmlObjectSerializerReadContextComplexJson.ThrowMissingRequiredMembers(service, memberNames, new byte[] { pendingMembers }, new byte[] { 0 });
            }
        return service;
    }
}
