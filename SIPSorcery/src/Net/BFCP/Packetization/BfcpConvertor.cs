/*
 * Converts BFCP messages between their binary wire form and the BfcpMessage object model, in both
 * directions. GetMessage reads the fixed header with a bit reader and then walks the remaining
 * bytes as a run of attributes. Each attribute is parsed from its own slice, and the position
 * advances by its Length plus PaddingSize. Grouped attributes parse their inner bytes by calling
 * ReadAttributes again. GetBytes runs the reverse path with one StreamBitWriter over a
 * caller-owned buffer, writing the header and then each attribute, with nested ones written
 * through recursive WriteAttribute calls. Lengths held in the header and in attributes are written
 * as given and are never recomputed from the contents.
 */
namespace SIPSorcery.net.BFCP.Packetization;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SIPSorcery.Net;

/// <summary>
/// Holds no state; every method works only on its arguments and on the reader or writer it creates
/// or is given.
/// </summary>
internal static class BfcpConvertor
{
    #region Public methods

    /// <summary>
    /// Parses one message from buffer, reading the header first because its HeaderLength says where
    /// the attributes start. The attribute slice runs to the end of the segment rather than to
    /// PayloadLength * 4, so every byte after the header is read as attributes. An unknown
    /// attribute type anywhere ends the parse with the exception thrown in ReadExactAttribute.
    /// </summary>
    public static BfcpMessage GetMessage(ArraySegment<byte> buffer)
    {
        BfcpMessageHeader header = ReadHeader(buffer);
        BfcpMessagePayload payload = ReadPayload(buffer.Slice(header.HeaderLength, buffer.Count - header.HeaderLength));

        return new BfcpMessage(header, payload);
    }

    /// <summary>
    /// Serialises message into the caller's buffer through one writer, so the payload follows the
    /// header directly. Nothing is returned. The bytes written add up to message.Length only when
    /// the header's PayloadLength already matches the attributes, because neither PayloadLength nor
    /// any attribute Length is recomputed here.
    /// </summary>
    public static void GetBytes(BfcpMessage message, byte[] buffer)
    {
        StreamBitWriter writer = new StreamBitWriter(buffer);
        WriteHeader(writer, message.Header);
        WritePayload(writer, message.Payload);
    }

    #endregion

    #region Private methods

    #region From binary

    /// <summary>
    /// Reads the fields strictly in wire order with one reader, so moving any statement shifts
    /// every later field. The first byte packs Version (3 bits), the transaction-responder flag,
    /// the fragmentation flag and Res (3 bits). After it come the primitive byte, the 16-bit
    /// PayloadLength, a 32-bit conference id, and the 16-bit transaction and user ids.
    /// </summary>
    private static BfcpMessageHeader ReadHeader(ArraySegment<byte> buffer)
    {
        BfcpMessageHeader header = new BfcpMessageHeader();
        StreamBitReader bitReader = new StreamBitReader(buffer);

        header.Version = bitReader.Get(3);
        header.TransactionResponder = bitReader.GetBool();
        header.Fragmentation = bitReader.GetBool();
        header.Res = bitReader.Get(3);

        header.Primitive = (BfcpPrimitive)bitReader.GetByte();
        header.PayloadLength = bitReader.GetUInt16();

        header.ConferenceId = bitReader.GetUInt32();
        header.TransactionId = bitReader.GetUInt16();
        header.UserId = bitReader.GetUInt16();

        // The fragment offset and length are present only when the fragmentation flag is set,
        // which adds four bytes to the header; otherwise both are left unset.
        if (header.Fragmentation)
        {
            header.FragmentOffset = bitReader.GetUInt16();
            header.FragmentLength = bitReader.GetUInt16();
        }

        return header;
    }

    private static BfcpMessagePayload ReadPayload(ArraySegment<byte> buffer)
    {
        return new BfcpMessagePayload(ReadAttributes(buffer));
    }

    /// <summary>
    /// Splits a byte run into consecutive attributes. Each one is parsed from a slice that starts
    /// at seek, and seek then moves by that attribute's Length plus PaddingSize, so the next
    /// attribute starts after any padding. Example: a FloorId attribute with Length 4 and
    /// PaddingSize 0 moves seek from 0 to 4. An empty buffer yields an empty array. This serves
    /// both the top-level payload and, recursively, the contents of grouped attributes.
    /// </summary>
    private static BfcpAttribute[] ReadAttributes(ArraySegment<byte> buffer)
    {
        List<BfcpAttribute> result = new List<BfcpAttribute>();
        int seek = 0;
        while (seek < buffer.Count)
        {
            // The slice always runs to the end of the buffer; the attribute's own length byte
            // decides how much of it is consumed.
            BfcpAttribute attribute = ReadAttribute(buffer.Slice(seek, buffer.Count - seek));
            seek += attribute.Length + attribute.PaddingSize;
            result.Add(attribute);
        }
        return result.ToArray();
    }

    /// <summary>
    /// A fresh reader for each attribute starts its position at the attribute's first byte. The
    /// type is read from the first 7 bits. The same reader is then passed on, so ReadExactAttribute
    /// continues at the mandatory flag.
    /// </summary>
    private static BfcpAttribute ReadAttribute(ArraySegment<byte> buffer)
    {
        StreamBitReader reader = new StreamBitReader(buffer);

        return ReadExactAttribute((BfcpAttributeType)reader.Get(7), reader);
    }
        
    /// <summary>
    /// Reads the rest of the 2-byte attribute header (the mandatory bit and the length byte) and
    /// then the type-specific contents. length counts the whole attribute, including those 2 header
    /// bytes but not the padding, which is why variable-size contents read length - 2 bytes. A type
    /// not listed in the switch throws ArgumentOutOfRangeException, so one unknown attribute fails
    /// the whole message.
    /// </summary>
    private static BfcpAttribute ReadExactAttribute(BfcpAttributeType attributeType, StreamBitReader reader)
    {
        bool mandatory = reader.GetBool();
        byte length = reader.GetByte();

        // Every type needs at least its 2 header bytes; without this check, the length - 2 used
        // below could go negative.
        EnsureAttributeLength(attributeType, length, 2);

        switch (attributeType)
        {
            #region Floor Control only

            case BfcpAttributeType.BeneficiaryId:
                return new BeneficiaryIdAttribute(mandatory, length) { BeneficiaryId = reader.GetUInt16() };

            case BfcpAttributeType.FloorId:
                return new FloorIdAttribute(mandatory, length) { FloorId = reader.GetUInt16() };

            case BfcpAttributeType.FloorRequestId:
                return new FloorRequestIdAttribute(mandatory, length) { FloorRequestId = reader.GetUInt16() };

            case BfcpAttributeType.Priority:
                // The priority value takes the top 3 bits of a 16-bit field.
                PriorityAttribute priorityAttribute = new PriorityAttribute(mandatory, length) { Priority = (BfcpPriority)reader.Get(3) };
                reader.Get(5); reader.GetByte(); // the 13 reserved bits, read within byte bounds
                return priorityAttribute;

            case BfcpAttributeType.RequestStatus:
                // The contents are two single bytes: the status code first, then the queue
                // position.
                return new RequestStatusAttribute(mandatory, length) { RequestStatus = (BfcpRequestStatus)reader.GetByte(), QueuePosition = reader.GetByte() };

            case BfcpAttributeType.ErrorCode:
                // ErrorCode needs one more byte for the code itself, and the remaining length - 3
                // bytes are the error details. Example: length 5 gives the code byte plus 2 detail
                // bytes.
                EnsureAttributeLength(attributeType, length, 2 + 1);
                return new ErrorCodeAttribute(mandatory, length) { ErrorCode = (BfcpErrorCode)reader.GetByte(), ErrorSpecificDetails = reader.GetBytes(length - 2 - 1) };

            case BfcpAttributeType.ErrorInfo:
                // Text attributes hold length - 2 bytes, decoded as UTF-8.
                return new ErrorInfoAttribute(mandatory, length) { Text = Encoding.UTF8.GetString(reader.GetBytes(length - 2)) };

            case BfcpAttributeType.ParticipantProviderInfo:
                return new ParticipantProviderInfoAttribute(mandatory, length) { Text = Encoding.UTF8.GetString(reader.GetBytes(length - 2)) };

            case BfcpAttributeType.StatusInfo:
                return new StatusInfoAttribute(mandatory, length) { Text = Encoding.UTF8.GetString(reader.GetBytes(length - 2)) };

            case BfcpAttributeType.SupportedAttributes:
                // Each listed type takes one byte, a 7-bit type followed by 1 reserved bit, so
                // there are length - 2 entries. Example: length 5 gives 3 types. Values are cast
                // without checking that the type is known.
                BfcpAttributeType[] supportedAttributes = new BfcpAttributeType[length - 2];
                for (int i = 0; i < supportedAttributes.Length; i++)
                {
                    BfcpAttributeType supportedType = (BfcpAttributeType)reader.Get(7);
                    // Reads and discards the reserved low bit so that the next entry starts on a
                    // byte boundary.
                    reader.Get(1);
                    supportedAttributes[i] = supportedType;
                }
                return new SupportedAttributesAttribute(mandatory, length) { SupportedAttributes = supportedAttributes };

            case BfcpAttributeType.SupportedPrimitives:
                // Each primitive takes one byte, so length 4 gives 2 primitives.
                BfcpPrimitive[] supportedPrimitives = new BfcpPrimitive[length - 2];
                for (int j = 0; j < supportedPrimitives.Length; j++)
                {
                    supportedPrimitives[j] = (BfcpPrimitive)reader.GetByte();
                }
                return new SupportedPrimitivesAttribute(mandatory, length) { SupportedPrimitives = supportedPrimitives };

            case BfcpAttributeType.UserDisplayName:
                return new UserDisplayNameAttribute(mandatory, length) { Text = Encoding.UTF8.GetString(reader.GetBytes(length - 2)) };

            case BfcpAttributeType.UserUri:
                return new UserUriAttribute(mandatory, length) { Text = Encoding.UTF8.GetString(reader.GetBytes(length - 2)) };

            // Grouped attribute: a fixed 16-bit id, then nested attributes that fill the remaining
            // length - 4 bytes and are parsed recursively; the minimum of 4 guards that
            // subtraction. The first UserDisplayName and the first UserUri are lifted into their
            // properties, each null when absent. Every other nested attribute goes to
            // ExtensionAttributes, so a second UserDisplayName or UserUri ends up in neither
            // place.
            case BfcpAttributeType.BeneficiaryInformation:
                EnsureAttributeLength(attributeType, length, 2 + 2);
                ushort beneficiaryId = reader.GetUInt16();
                // Only length - 4 bytes are handed to ReadAttributes, so nested parsing stops at
                // the end of this attribute and does not run into its padding or the next sibling.
                BfcpAttribute[] beneficiaryExtentions = ReadAttributes(reader.GetBytes(length - 2 - 2));
                return new BeneficiaryInformationAttribute(mandatory, length)
                {
                    BeneficiaryId = beneficiaryId,
                    UserDisplayName = (UserDisplayNameAttribute)beneficiaryExtentions.FirstOrDefault(x=>x.Type == BfcpAttributeType.UserDisplayName),
                    UserUri = (UserUriAttribute)beneficiaryExtentions.FirstOrDefault(x => x.Type == BfcpAttributeType.UserUri),
                    ExtensionAttributes = beneficiaryExtentions.Where(x=>x.Type != BfcpAttributeType.UserDisplayName && x.Type != BfcpAttributeType.UserUri).ToArray()
                };

            // Same grouped layout, led by a floor request id. OverallRequestStatus,
            // BeneficiaryInformation, RequestedByInformation, Priority and ParticipantProviderInfo
            // keep only their first occurrence, while every FloorRequestStatus is kept in order.
            // Anything else, including UserDisplayName or UserUri at this level, lands in
            // ExtensionAttributes, and extra copies of the single-valued types are dropped.
            case BfcpAttributeType.FloorRequestInformation:
                EnsureAttributeLength(attributeType, length, 2 + 2);
                ushort requestInfoRequestId = reader.GetUInt16();
                BfcpAttribute[] floorRequestInfoExtentions = ReadAttributes(reader.GetBytes(length - 2 - 2));

                return new FloorRequestInformationAttribute(mandatory, length)
                {
                    FloorRequestId = requestInfoRequestId,
                    OverallRequestStatus = (OverallRequestStatusAttribute)floorRequestInfoExtentions.FirstOrDefault(x=>x.Type== BfcpAttributeType.OverallRequestStatus),
                    FloorRequestStatuses = floorRequestInfoExtentions.Where(x => x.Type == BfcpAttributeType.FloorRequestStatus).Cast<FloorRequestStatusAttribute>().ToArray(),
                    BeneficiaryInformation = (BeneficiaryInformationAttribute)floorRequestInfoExtentions.FirstOrDefault(x => x.Type == BfcpAttributeType.BeneficiaryInformation),
                    RequestedByInformation = (RequestedByInformationAttribute)floorRequestInfoExtentions.FirstOrDefault(x => x.Type == BfcpAttributeType.RequestedByInformation),
                    Priority = (PriorityAttribute)floorRequestInfoExtentions.FirstOrDefault(x => x.Type ==BfcpAttributeType.Priority),
                    ParticipantProviderInfo = (ParticipantProviderInfoAttribute)floorRequestInfoExtentions.FirstOrDefault(x => x.Type == BfcpAttributeType.ParticipantProviderInfo),
                    ExtensionAttributes = floorRequestInfoExtentions
                                         .Where(x => 
                                                     x.Type != BfcpAttributeType.Priority 
                                                     && x.Type != BfcpAttributeType.ParticipantProviderInfo 
                                                     && x.Type != BfcpAttributeType.BeneficiaryInformation
                                                     && x.Type != BfcpAttributeType.RequestedByInformation
                                                     && x.Type != BfcpAttributeType.FloorRequestStatus
                                                     && x.Type != BfcpAttributeType.OverallRequestStatus)
                                         .ToArray()
                };

            // Split the same way as BeneficiaryInformation, with the leading id stored as
            // RequestedById.
            case BfcpAttributeType.RequestedByInformation:
                EnsureAttributeLength(attributeType, length, 2 + 2);
                ushort requestedById = reader.GetUInt16();
                BfcpAttribute[] requestedByExtentions = ReadAttributes(reader.GetBytes(length - 2 - 2));

                return new RequestedByInformationAttribute(mandatory, length)
                {
                    RequestedById = requestedById,
                    UserDisplayName = (UserDisplayNameAttribute)requestedByExtentions.FirstOrDefault(x=>x.Type == BfcpAttributeType.UserDisplayName),
                    UserUri = (UserUriAttribute)requestedByExtentions.FirstOrDefault(x => x.Type == BfcpAttributeType.UserUri),
                    ExtensionAttributes = requestedByExtentions.Where(x => x.Type != BfcpAttributeType.UserDisplayName && x.Type != BfcpAttributeType.UserUri).ToArray()
                };

            // The leading 16-bit value is the floor id. The first RequestStatus and the first
            // StatusInfo are lifted out, and all other nested attributes become extensions.
            case BfcpAttributeType.FloorRequestStatus:
                EnsureAttributeLength(attributeType, length, 2 + 2);
                ushort floorId = reader.GetUInt16();
                BfcpAttribute[] floorRequestExtentions = ReadAttributes(reader.GetBytes(length - 2 - 2));
                return new FloorRequestStatusAttribute(mandatory, length)
                {
                    FloorId =  floorId,
                    StatusInfo = (StatusInfoAttribute)floorRequestExtentions.FirstOrDefault(x=>x.Type == BfcpAttributeType.StatusInfo),
                    RequestStatus = (RequestStatusAttribute)floorRequestExtentions.FirstOrDefault(x => x.Type == BfcpAttributeType.RequestStatus),
                    ExtensionAttributes = floorRequestExtentions.Where(x => x.Type != BfcpAttributeType.RequestStatus && x.Type != BfcpAttributeType.StatusInfo).ToArray()
                };

            // Same split as FloorRequestStatus, but the leading 16-bit value is stored as
            // FloorRequestId.
            case BfcpAttributeType.OverallRequestStatus:
                EnsureAttributeLength(attributeType, length, 2 + 2);
                ushort overallRequestFloorId = reader.GetUInt16();
                BfcpAttribute[] overallRequestExtentions = ReadAttributes(reader.GetBytes(length - 2 - 2));

                return new OverallRequestStatusAttribute(mandatory, length)
                {
                    FloorRequestId = overallRequestFloorId,
                    StatusInfo = (StatusInfoAttribute)overallRequestExtentions.FirstOrDefault(x => x.Type == BfcpAttributeType.StatusInfo),
                    RequestStatus = (RequestStatusAttribute)overallRequestExtentions.FirstOrDefault(x => x.Type == BfcpAttributeType.RequestStatus),
                    ExtensionAttributes = overallRequestExtentions.Where(x => x.Type != BfcpAttributeType.RequestStatus && x.Type != BfcpAttributeType.StatusInfo).ToArray()
                };

            #endregion

            default:
                throw new ArgumentOutOfRangeException(nameof(attributeType), attributeType, "Incorrect attribute type");
        }
    }

    /// <summary>
    /// Throws ArgumentOutOfRangeException, naming the type, when length is below minimumLength.
    /// Callers pass 2 for the attribute header alone, and 3 or 4 where fixed contents must fit
    /// before length is used in a subtraction.
    /// </summary>
    private static void EnsureAttributeLength(BfcpAttributeType attributeType, int length, int minimumLength)
    {
        if (length < minimumLength)
        {
            throw new ArgumentOutOfRangeException(nameof(length), length, $"Incorrect length for attribute type {attributeType}");
        }
    }

    #endregion

    #region To binary

    /// <summary>
    /// Writes the fields in the same order and widths that ReadHeader reads them, so the two
    /// methods must change together. Res is not written: its 3 bits are skipped, so a value parsed
    /// into Res is not carried back out. PayloadLength is written exactly as stored.
    /// </summary>
    private static void WriteHeader(StreamBitWriter writer, BfcpMessageHeader header)
    {
        writer.Write(header.Version, 3);
        writer.Write(header.TransactionResponder);
        writer.Write(header.Fragmentation);
        writer.Skip(3);

        writer.Write((byte)header.Primitive);
        writer.Write(header.PayloadLength);

        writer.Write(header.ConferenceId);
        writer.Write(header.TransactionId);
        writer.Write(header.UserId);

        // Mirrors the conditional read, so the fragment fields are emitted only when the flag is
        // set.
        if (header.Fragmentation)
        {
            writer.Write(header.FragmentOffset);
            writer.Write(header.FragmentLength);
        }
    }

    /// <summary>
    /// Attributes are written in array order with nothing between them; each WriteAttribute call
    /// appends its own padding.
    /// </summary>
    private static void WritePayload(StreamBitWriter bitWriter, BfcpMessagePayload payload)
    {
        foreach (BfcpAttribute attribute in payload.Attributes)
        {
            WriteAttribute(bitWriter, attribute);
        }
    }

    /// <summary>
    /// Emits the 2-byte attribute header (7-bit type, mandatory bit, length), then the contents,
    /// then PaddingSize bytes. Length is written as stored and is not recomputed from the contents.
    /// Nested attributes call back into this method, so each child carries its own header and
    /// padding.
    /// </summary>
    private static void WriteAttribute(StreamBitWriter bitWriter, BfcpAttribute attribute)
    {
        bitWriter.Write((int)attribute.Type, 7);
        bitWriter.Write(attribute.Mandatory);
        bitWriter.Write(attribute.Length);
                    
        WriteExactAttribute(bitWriter, attribute.Type, attribute, attribute.Length);
        bitWriter.SkipBytes(attribute.PaddingSize);
    }

    /// <summary>
    /// Writes only the contents that follow the 2-byte attribute header, after casting attribute to
    /// the class for attributeType; a mismatched class throws InvalidCastException. For
    /// variable-size contents, whatever part of attributeLength - 2 the data does not fill is
    /// skipped, so the writer still ends at the attribute's declared end. Example: a UserUri of 7
    /// UTF-8 bytes with Length 11 writes 7 bytes and skips 2.
    /// </summary>
    private static void WriteExactAttribute(StreamBitWriter bitWriter, BfcpAttributeType attributeType, BfcpAttribute attribute, int attributeLength)
    {
        switch (attributeType)
        {
            #region Floor Control only
            case BfcpAttributeType.BeneficiaryId:
                BeneficiaryIdAttribute beneficiaryIdAttribute = (BeneficiaryIdAttribute)attribute;
                bitWriter.Write(beneficiaryIdAttribute.BeneficiaryId);
                return;

            case BfcpAttributeType.FloorId:
                FloorIdAttribute floorIdAttribute = (FloorIdAttribute)attribute;
                bitWriter.Write(floorIdAttribute.FloorId);
                return;

            case BfcpAttributeType.FloorRequestId:
                FloorRequestIdAttribute floorRequestId = (FloorRequestIdAttribute)attribute;
                bitWriter.Write(floorRequestId.FloorRequestId);
                return;

            case BfcpAttributeType.Priority:
                PriorityAttribute priorityAttribute = (PriorityAttribute)attribute;
                bitWriter.Write((int)priorityAttribute.Priority, 3);
                // The 3 priority bits plus 13 skipped bits make up the 16-bit field, matching the
                // reader.
                bitWriter.Skip(13);
                return;

            case BfcpAttributeType.RequestStatus:
                RequestStatusAttribute requestStatus = (RequestStatusAttribute)attribute;
                bitWriter.Write((byte)requestStatus.RequestStatus);
                bitWriter.Write(requestStatus.QueuePosition);
                return;

            case BfcpAttributeType.ErrorCode:
                ErrorCodeAttribute errorCode = (ErrorCodeAttribute)attribute;
                bitWriter.Write((byte)errorCode.ErrorCode);
                bitWriter.Write(errorCode.ErrorSpecificDetails);

                // Skips whatever part of the length - 3 detail area the details leave unfilled.
                // Example: Length 6 with 2 detail bytes skips 1.
                bitWriter.SkipBytes(attributeLength - 2 - 1 - errorCode.ErrorSpecificDetails.Length);
                return;

            case BfcpAttributeType.ErrorInfo:
                ErrorInfoAttribute errorInfo = (ErrorInfoAttribute)attribute;
                var errorInfoTextBytes = Encoding.UTF8.GetBytes(errorInfo.Text);
                bitWriter.Write(errorInfoTextBytes);

                bitWriter.SkipBytes(attributeLength - 2 - errorInfoTextBytes.Length);
                return;

            case BfcpAttributeType.ParticipantProviderInfo:
                ParticipantProviderInfoAttribute participantProviderInfo = (ParticipantProviderInfoAttribute)attribute;
                var participantProviderInfoTextBytes = Encoding.UTF8.GetBytes(participantProviderInfo.Text);
                bitWriter.Write(participantProviderInfoTextBytes);

                bitWriter.SkipBytes(attributeLength - 2 - participantProviderInfoTextBytes.Length);
                return;

            case BfcpAttributeType.StatusInfo:
                StatusInfoAttribute statusInfo = (StatusInfoAttribute)attribute;
                var statusInfoTextBytes = Encoding.UTF8.GetBytes(statusInfo.Text);
                bitWriter.Write(statusInfoTextBytes);

                bitWriter.SkipBytes(attributeLength - 2 - statusInfoTextBytes.Length);
                return;

            case BfcpAttributeType.SupportedAttributes:
                SupportedAttributesAttribute supportedAttributes = (SupportedAttributesAttribute)attribute;
                foreach (BfcpAttributeType a in supportedAttributes.SupportedAttributes)
                {
                    // Each entry packs the type into 7 bits plus a skipped reserved bit, giving
                    // one byte per type as on read.
                    bitWriter.Write((int)a, 7);
                    bitWriter.Skip(1);
                }
                bitWriter.SkipBytes(attributeLength - 2 - supportedAttributes.SupportedAttributes.Length);
                return;

            case BfcpAttributeType.SupportedPrimitives:
                SupportedPrimitivesAttribute supportedPrimitives = (SupportedPrimitivesAttribute)attribute;
                foreach (BfcpPrimitive a in supportedPrimitives.SupportedPrimitives)
                {
                    bitWriter.Write((byte)a);
                }
                bitWriter.SkipBytes(attributeLength - 2 - supportedPrimitives.SupportedPrimitives.Length);
                return;

            case BfcpAttributeType.UserDisplayName:
                UserDisplayNameAttribute userDisplayName = (UserDisplayNameAttribute)attribute;
                var userDisplayNameBytes = Encoding.UTF8.GetBytes(userDisplayName.Text);
                bitWriter.Write(userDisplayNameBytes);

                bitWriter.SkipBytes(attributeLength - 2 - userDisplayNameBytes.Length);
                return;

            case BfcpAttributeType.UserUri:
                UserUriAttribute userUri = (UserUriAttribute)attribute;
                var userUriBytes = Encoding.UTF8.GetBytes(userUri.Text);
                bitWriter.Write(userUriBytes);

                bitWriter.SkipBytes(attributeLength - 2 - userUriBytes.Length);
                return;

            // Grouped attributes write the id and then each non-null child through WriteAttribute.
            // The order here is fixed (display name, URI, extensions) rather than the parsed
            // order, and no trailing gap is skipped. The output therefore matches Length only when
            // Length equals 4 plus the children's lengths and padding.
            case BfcpAttributeType.BeneficiaryInformation:
                BeneficiaryInformationAttribute beneficiaryInformation = (BeneficiaryInformationAttribute)attribute;
                bitWriter.Write(beneficiaryInformation.BeneficiaryId);

                if (beneficiaryInformation.UserDisplayName != null)
                {
                    WriteAttribute(bitWriter, beneficiaryInformation.UserDisplayName);
                }
                if (beneficiaryInformation.UserUri != null)
                {
                    WriteAttribute(bitWriter, beneficiaryInformation.UserUri);
                }
                if (beneficiaryInformation.ExtensionAttributes != null)
                {
                    foreach (BfcpAttribute a in beneficiaryInformation.ExtensionAttributes)
                    {
                        WriteAttribute(bitWriter, a);
                    }
                }
                return;
            
            // Children are written as the overall status, each floor request status, the
            // beneficiary, requested-by, priority, provider info, then extensions; null members
            // are left out.
            case BfcpAttributeType.FloorRequestInformation:
                FloorRequestInformationAttribute floorRequestInformation = (FloorRequestInformationAttribute)attribute;
                bitWriter.Write(floorRequestInformation.FloorRequestId);

                if (floorRequestInformation.OverallRequestStatus != null)
                {
                    WriteAttribute(bitWriter, floorRequestInformation.OverallRequestStatus);
                }
                if (floorRequestInformation.FloorRequestStatuses!= null)
                {
                    foreach (FloorRequestStatusAttribute a in floorRequestInformation.FloorRequestStatuses)
                    {
                        WriteAttribute(bitWriter, a);
                    }
                }
                if (floorRequestInformation.BeneficiaryInformation != null)
                {
                    WriteAttribute(bitWriter, floorRequestInformation.BeneficiaryInformation);
                }
                if (floorRequestInformation.RequestedByInformation != null)
                {
                    WriteAttribute(bitWriter, floorRequestInformation.RequestedByInformation);
                }
                if (floorRequestInformation.Priority != null)
                {
                    WriteAttribute(bitWriter, floorRequestInformation.Priority);
                }
                if (floorRequestInformation.ParticipantProviderInfo != null)
                {
                    WriteAttribute(bitWriter, floorRequestInformation.ParticipantProviderInfo);
                }
                if (floorRequestInformation.ExtensionAttributes != null)
                {
                    foreach (BfcpAttribute extentionAttribute in floorRequestInformation.ExtensionAttributes)
                    {
                        WriteAttribute(bitWriter, extentionAttribute);
                    }
                }
                return;

            // Written like BeneficiaryInformation, with RequestedById as the leading value.
            case BfcpAttributeType.RequestedByInformation:
                RequestedByInformationAttribute requestedByInformation = (RequestedByInformationAttribute)attribute;
                bitWriter.Write(requestedByInformation.RequestedById);

                if (requestedByInformation.UserDisplayName != null)
                {
                    WriteAttribute(bitWriter, requestedByInformation.UserDisplayName);
                }
                if (requestedByInformation.UserUri != null)
                {
                    WriteAttribute(bitWriter, requestedByInformation.UserUri);
                }
                if (requestedByInformation.ExtensionAttributes != null)
                {
                    foreach (BfcpAttribute a in requestedByInformation.ExtensionAttributes)
                    {
                        WriteAttribute(bitWriter, a);
                    }
                }
                return;

            // This case and OverallRequestStatus share one layout: a 16-bit id, then
            // RequestStatus, StatusInfo and extensions, each left out when null.
            case BfcpAttributeType.FloorRequestStatus:
                FloorRequestStatusAttribute floorRequestStatus = (FloorRequestStatusAttribute)attribute;
                bitWriter.Write(floorRequestStatus.FloorId);

                if (floorRequestStatus.RequestStatus != null)
                {
                    WriteAttribute(bitWriter, floorRequestStatus.RequestStatus);
                }
                if (floorRequestStatus.StatusInfo != null)
                {
                    WriteAttribute(bitWriter, floorRequestStatus.StatusInfo);
                }
                if (floorRequestStatus.ExtensionAttributes != null)
                {
                    foreach (BfcpAttribute a in floorRequestStatus.ExtensionAttributes)
                    {
                        WriteAttribute(bitWriter, a);
                    }
                }
                return;

            case BfcpAttributeType.OverallRequestStatus:
                OverallRequestStatusAttribute overallRequestStatus = (OverallRequestStatusAttribute)attribute;
                bitWriter.Write(overallRequestStatus.FloorRequestId);

                if (overallRequestStatus.RequestStatus != null)
                {
                    WriteAttribute(bitWriter, overallRequestStatus.RequestStatus);
                }
                if (overallRequestStatus.StatusInfo != null)
                {
                    WriteAttribute(bitWriter, overallRequestStatus.StatusInfo);
                }
                if (overallRequestStatus.ExtensionAttributes != null)
                {
                    foreach (BfcpAttribute a in overallRequestStatus.ExtensionAttributes)
                    {
                        WriteAttribute(bitWriter, a);
                    }
                }
                return;
            #endregion
            // Reached for the same types the reader rejects. By this point the header and any
            // earlier attributes are already in the buffer.
            default:
                throw new ArgumentOutOfRangeException(nameof(attributeType), attributeType, "Incorrect attribute type");
        }
    }

    #endregion

    #endregion
}
