/*
 * Shared BFCP endpoint logic for both floor-control roles. It starts a BfcpChannel, greets the
 * peer with Hello, and answers each incoming request through a table of handlers keyed by
 * primitive. Incoming messages are validated against that table's keys and dispatched on a
 * thread-pool task, and any thrown exception becomes an Error response. Handlers that change the
 * floor record the new status, raise FloorStatusChanged and notify the IFloorSubscriber.
 * Subclasses supply the outgoing RequestFloor, ReleaseFloor and RevokeFloor and fill in
 * BfcpMediaFormat.
 */
using Microsoft.Extensions.Logging;
using SIPSorcery.core.BFCP;
using SIPSorcery.core.BFCP.Channels;
using SIPSorcery.core.BFCP.Exceptions;
using SIPSorcery.net.BFCP.Packetization;
using SIPSorcery.Net;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;


namespace SIPSorcery.net.BFCP;

internal abstract class BfcpCommunication : IBfcpCommunication
{
    private readonly IFloorSubscriber _floorSubscriber;
    /// <summary>
    /// Filled in the constructor. Its key set is also the supported-primitive list given to the
    /// validator, so a primitive with no entry gets an UnknownPrimitive error.
    /// </summary>
    private readonly ConcurrentDictionary<BfcpPrimitive, ProcessBfcpMessage> _messageHandlers = new();
    /// <summary>
    /// Holds the last status passed to ChangeFloorStatus. It starts as Released and is the status
    /// reported in FloorQuery replies.
    /// </summary>
    private BfcpRequestStatus _floorRequestStatus = BfcpRequestStatus.Released;

    protected readonly ILogger Logger;
    protected readonly int Version;
    protected readonly Conference Conference;
    protected readonly BfcpChannel BfcpChannel;
    public SDPBfcpMediaFormat BfcpMediaFormat { get; protected set; }

    public event Action<BfcpRequestStatus>? FloorStatusChanged;

    protected BfcpCommunication(int version, BfcpChannel bfcpChannel,
        Conference conference, IFloorSubscriber floorSubscriber, ILogger logger = null)
    {
        Version = version;
        Conference = conference;
        _floorSubscriber = floorSubscriber;
        BfcpChannel = bfcpChannel;
        Logger = logger ?? Sys.Log.Logger;

        // Add message handlers for target and client
        _messageHandlers[BfcpPrimitive.Hello] = ProcessHelloMessage;
        _messageHandlers[BfcpPrimitive.FloorRequest] = ProcessFloorRequestMessage;
        _messageHandlers[BfcpPrimitive.FloorRelease] = ProcessFloorReleaseMessage;
        _messageHandlers[BfcpPrimitive.FloorStatus] = ProcessFloorStatusMessage;

        // Add message handlers for client
        _messageHandlers[BfcpPrimitive.FloorRequestStatus] = ProcessFloorRequestStatusMessage;

        // Add message handlers for target
        _messageHandlers[BfcpPrimitive.FloorQuery] = ProcessFloorQueryMessage;
    }

    public virtual void Start()
    {
        BfcpChannel.Start();
        BfcpChannel.MessageReceived += HandleBfcpMessage;
        // Hello is the first request sent, built from the negotiated version and the conference
        // identifiers, after the receive handler is attached.
        var message = BfcpMessageFactory.CreateHelloMessage(Version, Conference);
        BfcpChannel.SendRequest(message);
    }

    public void Close(string reason)
    {
        // The handler is detached first, so messages raised while the channel shuts down are no
        // longer processed or answered.
        BfcpChannel.MessageReceived -= HandleBfcpMessage;
        BfcpChannel.Close(reason);
    }

    private delegate BfcpMessage? ProcessBfcpMessage(BfcpMessage message);

    /// <summary>
    /// Receive callback. The work runs on a thread-pool task, so the channel's event returns at
    /// once and several messages can be processed at the same time. Each message gets one response:
    /// a validation error, a handler result or an error response.
    /// </summary>
    private void HandleBfcpMessage(BfcpMessage message)
    {
        Task.Run(async () =>
        {
            BfcpMessage? responseMessage;
            try
            {
                // A non-null result is a ready-made error response (wrong length or unsupported
                // primitive), and it is sent instead of calling a handler.
                responseMessage = BfcpMessageValidator.ValidateRequest(message, _messageHandlers.Keys);
                if (responseMessage != null)
                {
                    await BfcpChannel.SendResponse(responseMessage);
                    return;
                }

                // The validator has already confirmed that the primitive is a key, so this lookup
                // finds a handler.
                responseMessage = _messageHandlers[message.Header.Primitive].Invoke(message);
            }
            catch (InvalidFloorIdException exception)
            {
                Logger.LogError(exception, "Error while processing Bfcp message");
                // A floor id that does not match the conference becomes an InvalidFloorId error
                // with empty text.
                responseMessage = BfcpMessageFactory.CreateErrorResponse(message, BfcpErrorCode.InvalidFloorId,
                    "");
            }
            catch (Exception exception)
            {
                Logger.LogError(exception, "Error while processing Bfcp message");
                // Any other failure, such as AttributeNotFoundException for a missing attribute,
                // becomes a GenericError that carries the exception message.
                responseMessage = BfcpMessageFactory.CreateErrorResponse(message, BfcpErrorCode.GenericError,
                    exception.Message);
            }

            await BfcpChannel.SendResponse(responseMessage);
        });
    }

    public abstract FloorRequest RequestFloor(BfcpPriority priority);
    public abstract void ReleaseFloor(FloorRequest floorRequest);
    public abstract void RevokeFloor();

    public void Dispose()
    {
        FloorStatusChanged = null;
        BfcpChannel?.Dispose();
    }

    /// <summary>
    /// Stores the status, logs it and raises FloorStatusChanged. Callers that must inform the
    /// subscriber call it separately.
    /// </summary>
    protected void ChangeFloorStatus(BfcpRequestStatus floorRequestStatus)
    {
        Logger.LogDebug("Bfcp floor status changed {floorRequestStatus}", floorRequestStatus);
        _floorRequestStatus = floorRequestStatus;
        FloorStatusChanged?.Invoke(floorRequestStatus);
    }

    /// <summary>
    /// Replies with HelloAck advertising every value of the BfcpPrimitive and BfcpAttributeType
    /// enums, not only the primitives that have handlers.
    /// </summary>
    private BfcpMessage ProcessHelloMessage(BfcpMessage message)
    {
        var supportedPrimitives = new SupportedPrimitivesAttribute(true, default)
        {
            SupportedPrimitives = Enum.GetValues<BfcpPrimitive>()
        };
        var supportedAttributes = new SupportedAttributesAttribute(true, default)
        {
            SupportedAttributes = Enum.GetValues<BfcpAttributeType>()
        };

        return BfcpMessageFactory.CreateResponse(message, BfcpPrimitive.HelloAck,
            supportedPrimitives, supportedAttributes);
    }

    /// <summary>
    /// The FloorId must equal Conference.FloorId, or HandleBfcpMessage turns the exception into an
    /// error. The floor is requested locally at Normal priority whatever the peer asked for. The
    /// result is stored, raised and passed to the subscriber, then echoed with its request id in
    /// FloorRequestStatus.
    /// </summary>
    private BfcpMessage ProcessFloorRequestMessage(BfcpMessage message)
    {
        var floorIdAttribute = message.GetAttributeOrDefault<FloorIdAttribute>(BfcpAttributeType.FloorId);
        if (floorIdAttribute == null)
        {
            throw new AttributeNotFoundException(BfcpAttributeType.FloorId);
        }

        var floorId = floorIdAttribute.FloorId;
        if (floorId != Conference.FloorId)
        {
            throw new InvalidFloorIdException(floorId);
        }

        var floorRequest = Conference.RequestFloor(BfcpPriority.Normal);
        ChangeFloorStatus(floorRequest.Status);
        _floorSubscriber.NotifyFloorStatusChanged(floorRequest.Status);

        var floorRequestInformation = new FloorRequestInformationAttribute(floorRequest.Id, floorId,
            floorRequest.Status);
        return BfcpMessageFactory.CreateResponse(message, BfcpPrimitive.FloorRequestStatus, floorRequestInformation);
    }


    /// <summary>
    /// The FloorRequestId must be present but is not matched against any stored request; it is only
    /// echoed. The local status becomes Released, while the reply reports Cancelled for that id on
    /// the conference floor.
    /// </summary>
    private BfcpMessage ProcessFloorReleaseMessage(BfcpMessage message)
    {
        var floorRequestIdAttribute =
            message.GetAttributeOrDefault<FloorRequestIdAttribute>(BfcpAttributeType.FloorRequestId);
        if (floorRequestIdAttribute == null)
        {
            throw new AttributeNotFoundException(BfcpAttributeType.FloorRequestId);
        }

        var requestId = floorRequestIdAttribute.FloorRequestId;

        ChangeFloorStatus(BfcpRequestStatus.Released);
        _floorSubscriber.NotifyFloorStatusChanged(BfcpRequestStatus.Released);

        var floorRequestInformation = new FloorRequestInformationAttribute(requestId, Conference.FloorId,
            BfcpRequestStatus.Cancelled);
        return BfcpMessageFactory.CreateResponse(message, BfcpPrimitive.FloorRequestStatus, floorRequestInformation);
    }

    /// <summary>
    /// Without a FloorId the reply is a bare FloorStatus. With one, the reply names the conference
    /// floor, whichever floor was asked about, and reports the stored status under request id 0.
    /// </summary>
    private BfcpMessage? ProcessFloorQueryMessage(BfcpMessage message)
    {
        var floorIdAttribute = message.GetAttributeOrDefault<FloorIdAttribute>(BfcpAttributeType.FloorId);
        if (floorIdAttribute == null)
        {
            return BfcpMessageFactory.CreateResponse(message, BfcpPrimitive.FloorStatus);
        }

        BfcpAttribute[] attributes =
        [
            new FloorIdAttribute(true, default) { FloorId = Conference.FloorId },
            new FloorRequestInformationAttribute(0, Conference.FloorId, _floorRequestStatus)
        ];

        return BfcpMessageFactory.CreateResponse(message, BfcpPrimitive.FloorStatus, attributes);
    }

// Message processing
    private BfcpMessage ProcessFloorStatusMessage(BfcpMessage message)
    {
        var floorRequestInformationAttribute =
            message.GetAttributeOrDefault<FloorRequestInformationAttribute>(BfcpAttributeType
                .FloorRequestInformation);
        if (floorRequestInformationAttribute == null)
        {
            return BfcpMessageFactory.CreateResponse(message, BfcpPrimitive.FloorStatusAck, new FloorIdAttribute(true, default)
            {
                FloorId = Conference.FloorId
            });
        }

        var floorStatus = floorRequestInformationAttribute.OverallRequestStatus.RequestStatus.RequestStatus;

        ChangeFloorStatus(floorStatus);
        _floorSubscriber.NotifyFloorStatusChanged(floorStatus);
        return BfcpMessageFactory.CreateResponse(message, BfcpPrimitive.FloorStatusAck, new FloorIdAttribute(true, default)
        {
            FloorId = Conference.FloorId
        });
    }


    /// <summary>
    /// Only acknowledges; the status in the received message is not applied locally.
    /// </summary>
    private BfcpMessage ProcessFloorRequestStatusMessage(BfcpMessage message)
    {
        return BfcpMessageFactory.CreateResponse(message, BfcpPrimitive.FloorRequestStatusAck, new FloorIdAttribute(true, default)
        {
            FloorId =Conference.FloorId
        });
    }
}
