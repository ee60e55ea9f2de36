using SIPSorcery.core.BFCP;
using SIPSorcery.net.BFCP;
using SIPSorcery.net.BFCP.Packetization;
using Xunit;

namespace Tests.SIPSorceryFork;

public class BfcpMessageTests
{
    private static readonly Conference Conf = new() { Id = 0x01020304, UserId = 9, FloorId = 2 };
    private static readonly BfcpPrimitive[] AllPrimitives = Enum.GetValues<BfcpPrimitive>();

    private static byte[] Encode(BfcpMessage message)
    {
        var buffer = new byte[message.Length];
        BfcpConvertor.GetBytes(message, buffer);
        return buffer;
    }

    private static BfcpMessage RoundTrip(BfcpMessage message)
    {
        var bytes = Encode(message);
        var decoded = BfcpConvertor.GetMessage(bytes);
        Assert.Equal(bytes, Encode(decoded));
        Assert.Equal(message.Header.Primitive, decoded.Header.Primitive);
        Assert.Equal(message.Header.PayloadLength, decoded.Header.PayloadLength);
        Assert.Equal(message.Header.TransactionResponder, decoded.Header.TransactionResponder);
        Assert.Equal((message.Header.ConferenceId, message.Header.UserId, message.Header.TransactionId),
            (decoded.Header.ConferenceId, decoded.Header.UserId, decoded.Header.TransactionId));
        Assert.Null(BfcpMessageValidator.ValidateRequest(decoded, AllPrimitives));
        return decoded;
    }

    private static BfcpMessage[] FactoryMessages()
    {
        var request = BfcpMessageFactory.CreateFloorRequestMessage(1, Conf);
        var floorRequest = Conf.RequestFloor();
        return
        [
            request,
            BfcpMessageFactory.CreateFloorReleaseMessage(1, Conf, floorRequest),
            BfcpMessageFactory.CreateHelloMessage(0, Conf),
            BfcpMessageFactory.CreateFloorStatusMessage(1, Conf, floorRequest),
            BfcpMessageFactory.CreateFloorRequestStatusMessage(1, Conf, floorRequest),
            request.CreateResponse(BfcpPrimitive.HelloAck),
            request.CreateErrorResponse(BfcpErrorCode.InvalidFloorId, "no such floor"),
            request.CreateErrorResponse(BfcpErrorCode.GenericError),
        ];
    }

    [Fact]
    public void Factory_BuildsMessagesTheValidatorAccepts()
    {
        var messages = FactoryMessages();
        foreach (var message in messages)
        {
            Assert.Null(BfcpMessageValidator.ValidateRequest(message, AllPrimitives));
            Assert.Equal(1, message.Header.Version);
            Assert.Equal(Conf.Id, message.Header.ConferenceId);
            Assert.Equal(0, message.Payload.Length % 4);
        }

        var status = messages[3];
        Assert.Equal(BfcpPrimitive.FloorStatus, status.Header.Primitive);
        Assert.Equal(Conf.FloorId, status.GetAttributeOrDefault<FloorIdAttribute>(BfcpAttributeType.FloorId).FloorId);
        var info = status.GetAttributeOrDefault<FloorRequestInformationAttribute>(BfcpAttributeType.FloorRequestInformation);
        Assert.Equal(BfcpRequestStatus.Granted, info.OverallRequestStatus!.RequestStatus!.RequestStatus);

        var error = messages[6];
        Assert.True(error.Header.TransactionResponder);
        Assert.Equal(BfcpPrimitive.Error, error.Header.Primitive);
        Assert.Equal(2, error.Payload.Attributes.Length);
        Assert.Single(messages[7].Payload.Attributes);
    }

    [Fact]
    public void Validator_RefusesWrongLengthAndUnknownPrimitive()
    {
        var request = BfcpMessageFactory.CreateFloorRequestMessage(1, Conf);
        request.Header.TransactionId = 77;

        var unknown = BfcpMessageValidator.ValidateRequest(request, [BfcpPrimitive.Hello]);
        Assert.Equal(BfcpPrimitive.Error, unknown!.Header.Primitive);
        Assert.Equal(77, unknown.Header.TransactionId);
        Assert.Equal(BfcpErrorCode.UnknownPrimitive,
            unknown.GetAttributeOrDefault<ErrorCodeAttribute>(BfcpAttributeType.ErrorCode).ErrorCode);

        request.Header.PayloadLength++;
        var wrongLength = BfcpMessageValidator.ValidateRequest(request, AllPrimitives);
        Assert.Equal(BfcpErrorCode.IncorrectMessageLength,
            wrongLength!.GetAttributeOrDefault<ErrorCodeAttribute>(BfcpAttributeType.ErrorCode).ErrorCode);
    }

    [Fact]
    public void Convertor_RoundTripsFactoryMessagesTextListsAndGroups()
    {
        foreach (var message in FactoryMessages())
        {
            RoundTrip(message);
        }

        var request = BfcpMessageFactory.CreateFloorRequestMessage(1, Conf);
        var primitives = AllPrimitives.Take(20).ToArray();
        var decoded = RoundTrip(request.CreateResponse(BfcpPrimitive.HelloAck,
            new SupportedPrimitivesAttribute { SupportedPrimitives = primitives },
            new SupportedAttributesAttribute { SupportedAttributes = [BfcpAttributeType.FloorId, BfcpAttributeType.UserUri, BfcpAttributeType.ErrorInfo] },
            new ErrorInfoAttribute { Text = "abc" },
            new ErrorCodeAttribute { ErrorCode = BfcpErrorCode.UnknownMandatoryAttribute, ErrorSpecificDetails = [4, 5] },
            new UserDisplayNameAttribute { Text = "éééé" }));
        Assert.Equal(primitives, decoded.GetAttributeOrDefault<SupportedPrimitivesAttribute>(BfcpAttributeType.SupportedPrimitives).SupportedPrimitives);
        Assert.Equal([BfcpAttributeType.FloorId, BfcpAttributeType.UserUri, BfcpAttributeType.ErrorInfo],
            decoded.GetAttributeOrDefault<SupportedAttributesAttribute>(BfcpAttributeType.SupportedAttributes).SupportedAttributes);
        Assert.Equal("abc", decoded.GetAttributeOrDefault<ErrorInfoAttribute>(BfcpAttributeType.ErrorInfo).Text);
        Assert.Equal(new byte[] { 4, 5 }, decoded.GetAttributeOrDefault<ErrorCodeAttribute>(BfcpAttributeType.ErrorCode).ErrorSpecificDetails);
        Assert.Equal("éééé", decoded.GetAttributeOrDefault<UserDisplayNameAttribute>(BfcpAttributeType.UserDisplayName).Text);

        var grouped = RoundTrip(request.CreateResponse(BfcpPrimitive.FloorRequestStatus, new FloorRequestInformationAttribute
        {
            FloorRequestId = 5,
            OverallRequestStatus = new OverallRequestStatusAttribute
            {
                FloorRequestId = 5,
                StatusInfo = new StatusInfoAttribute { Text = "ok!" },
                RequestStatus = new RequestStatusAttribute { RequestStatus = BfcpRequestStatus.Pending, QueuePosition = 3 },
            },
            FloorRequestStatuses = [new() { FloorId = 1, StatusInfo = new StatusInfoAttribute { Text = "x" } }, new() { FloorId = 2 }],
            BeneficiaryInformation = new BeneficiaryInformationAttribute { BeneficiaryId = 8, UserDisplayName = new UserDisplayNameAttribute { Text = "Zoë" }, UserUri = new UserUriAttribute { Text = "sip:zoe@example.org" } },
            RequestedByInformation = new RequestedByInformationAttribute { RequestedById = 4, UserUri = new UserUriAttribute { Text = "sip:a@b" } },
            Priority = new PriorityAttribute { Priority = BfcpPriority.High },
            ParticipantProviderInfo = new ParticipantProviderInfoAttribute { Text = "provider" },
        }));
        var info = grouped.GetAttributeOrDefault<FloorRequestInformationAttribute>(BfcpAttributeType.FloorRequestInformation);
        Assert.Equal("ok!", info.OverallRequestStatus!.StatusInfo!.Text);
        Assert.Equal((BfcpRequestStatus.Pending, (byte)3), (info.OverallRequestStatus.RequestStatus!.RequestStatus, info.OverallRequestStatus.RequestStatus.QueuePosition));
        Assert.Equal(new ushort[] { 1, 2 }, info.FloorRequestStatuses!.Select(s => s.FloorId));
        Assert.Equal("x", info.FloorRequestStatuses[0].StatusInfo!.Text);
        Assert.Equal(("Zoë", "sip:zoe@example.org"), (info.BeneficiaryInformation!.UserDisplayName.Text, info.BeneficiaryInformation.UserUri.Text));
        Assert.Equal((ushort)4, info.RequestedByInformation!.RequestedById);
        Assert.Equal(BfcpPriority.High, info.Priority!.Priority);
        Assert.Equal("provider", info.ParticipantProviderInfo!.Text);
        Assert.Empty(info.ExtensionAttributes!);
    }

    [Fact]
    public void Convertor_DecodesRfcShapedMessageWithPaddedAttributes()
    {
        byte[] bytes =
        [
            0x20, (byte)BfcpPrimitive.FloorRequestStatus, 0x00, 0x08, 0x00, 0x00, 0x00, 0x2A, 0x00, 0x05, 0x00, 0x03,
            // FLOOR-REQUEST-INFORMATION, length 24, floor request id 7
            0x1F, 24, 0x00, 0x07,
            //   OVERALL-REQUEST-STATUS, length 16, floor request id 7
            0x25, 16, 0x00, 0x07,
            //     REQUEST-STATUS Granted, queue position 0
            0x0B, 4, 3, 0,
            //     STATUS-INFO "ok!", length 5, 3 bytes of padding; its group is followed by a sibling
            0x13, 5, (byte)'o', (byte)'k', (byte)'!', 0, 0, 0,
            //   FLOOR-REQUEST-STATUS, length 4, floor id 2
            0x23, 4, 0x00, 0x02,
            // ERROR-INFO "abc", length 5, 3 bytes of padding
            0x0F, 5, (byte)'a', (byte)'b', (byte)'c', 0, 0, 0,
        ];

        var message = BfcpConvertor.GetMessage(bytes);

        Assert.Null(BfcpMessageValidator.ValidateRequest(message, [BfcpPrimitive.FloorRequestStatus]));
        Assert.Equal((42u, (ushort)5, (ushort)3), (message.Header.ConferenceId, message.Header.TransactionId, message.Header.UserId));
        var info = message.GetAttributeOrDefault<FloorRequestInformationAttribute>(BfcpAttributeType.FloorRequestInformation);
        Assert.Equal((ushort)7, info.FloorRequestId);
        Assert.Equal("ok!", info.OverallRequestStatus!.StatusInfo!.Text);
        Assert.Equal(BfcpRequestStatus.Granted, info.OverallRequestStatus.RequestStatus!.RequestStatus);
        Assert.Equal((ushort)2, Assert.Single(info.FloorRequestStatuses!).FloorId);
        Assert.Equal("abc", message.GetAttributeOrDefault<ErrorInfoAttribute>(BfcpAttributeType.ErrorInfo).Text);
        Assert.Equal(bytes, Encode(message));
    }

    [Fact]
    public void Convertor_RefusesUnknownOrTooShortAttributes()
    {
        byte[] header = [0x20, (byte)BfcpPrimitive.FloorRequest, 0x00, 0x01, 0, 0, 0, 1, 0, 1, 0, 1];

        Assert.Throws<ArgumentOutOfRangeException>(() => BfcpConvertor.GetMessage(header.Concat(new byte[] { 0x7F << 1 | 1, 4, 0, 1 }).ToArray()));
        Assert.Throws<ArgumentOutOfRangeException>(() => BfcpConvertor.GetMessage(header.Concat(new byte[] { 0x05, 1, 0, 0 }).ToArray()));
        Assert.Throws<ArgumentOutOfRangeException>(() => BfcpConvertor.GetMessage(header.Concat(new byte[] { 0x0D, 2, 0, 0 }).ToArray()));
    }

    [Fact]
    public void MessageExtension_IsAckAndGetAttributeOrDefault()
    {
        var request = BfcpMessageFactory.CreateFloorRequestMessage(1, Conf);
        Assert.False(request.IsAck());
        foreach (var ack in new[] { BfcpPrimitive.HelloAck, BfcpPrimitive.ErrorAck, BfcpPrimitive.FloorStatusAckAlternative, BfcpPrimitive.FloorRequestStatusAckAlternative })
        {
            Assert.True(request.CreateResponse(ack).IsAck());
        }

        Assert.Equal(Conf.FloorId, request.GetAttributeOrDefault<FloorIdAttribute>(BfcpAttributeType.FloorId).FloorId);
        Assert.Null(request.GetAttributeOrDefault<UserUriAttribute>(BfcpAttributeType.UserUri));
        Assert.Throws<InvalidCastException>(() => request.GetAttributeOrDefault<UserUriAttribute>(BfcpAttributeType.FloorId));
    }

    [Fact]
    public void Conference_RequestFloor_GrantsDeniesAndCountsIds()
    {
        var conference = new Conference { Id = 1, FloorId = 1 };
        var first = conference.RequestFloor();
        conference.CanShareScreen = false;
        var denied = conference.RequestFloor();
        var highest = conference.RequestFloor(BfcpPriority.Highest);

        Assert.Equal((1, BfcpRequestStatus.Granted), (first.Id, first.Status));
        Assert.Equal((2, BfcpRequestStatus.Denied), (denied.Id, denied.Status));
        Assert.Equal((3, BfcpRequestStatus.Granted), (highest.Id, highest.Status));
    }
}
