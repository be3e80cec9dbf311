using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

// The Exchange Web Services client: the types and members the legacy calendar path uses, with the
// EWS element names and namespaces (messages: m, types: t), serialized by the XmlSerializer as the
// service expects.
namespace Exchange365WS
{
    internal static class EwsNamespaces
    {
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    }

    /// <summary>
    /// EWS messages are serialized with the XmlSerializer, not the DataContractSerializer. That is
    /// why the types below carry Xml attributes and their namespaces must match the schema.
    /// </summary>
    [ServiceContract(Namespace = EwsNamespaces.Messages)]
    [XmlSerializerFormat(SupportFaults = true)]
    public interface ExchangeServicePortType
    {
        /// <summary>
        /// ReplyAction "*" makes WCF accept the reply whatever its action header says.
        /// </summary>
        [OperationContract(Action = EwsNamespaces.Messages + "/FindItem", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        FindItemResponse FindItem(FindItemRequest request);
    }

    /// <summary>
    /// Every call goes through the ClientBase channel, which the base class opens on first use.
    /// </summary>
    public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>, ExchangeServicePortType
    {
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
    }

    /// <summary>
    /// Unwrapped: the FindItem element is itself the SOAP body, with no operation wrapper around
    /// it.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class FindItemRequest
    {
        [MessageHeader(Namespace = EwsNamespaces.Types)]
        public DateTimePrecisionType? DateTimePrecision;

        [MessageBodyMember(Namespace = EwsNamespaces.Messages, Order = 0)]
        public FindItemType FindItem;

        /// <summary>
        /// The impersonation, culture, server version, time zone and management role headers are
        /// not used by this client and are not sent.
        /// </summary>
        public FindItemRequest(object exchangeImpersonation, object mailboxCulture, object requestServerVersion, object timeZoneContext,
            DateTimePrecisionType? dateTimePrecision, object managementRole, FindItemType findItem)
        {
            DateTimePrecision = dateTimePrecision;
            FindItem = findItem;
        }
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemResponse
    {
        /// <summary>
        /// A member cannot share its enclosing type's name, so the property is FindItemResponse1
        /// and Name keeps the element as FindItemResponse.
        /// </summary>
        [MessageBodyMember(Name = "FindItemResponse", Namespace = EwsNamespaces.Messages, Order = 0)]
        public FindItemResponseType FindItemResponse1;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DateTimePrecisionType
    {
        Seconds
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemType
    {
        /// <summary>
        /// The XmlSerializer writes elements in Order and requires it on all elements of a type or
        /// on none. The numbers follow the schema's sequence: shape, view, folders.
        /// </summary>
        [XmlElement(Order = 0)]
        public ItemResponseShapeType ItemShape { get; set; }

        /// <summary>
        /// Only a CalendarViewType can be written here. Any other object makes serialization fail
        /// with "type not expected".
        /// </summary>
        [XmlElement("CalendarView", typeof(CalendarViewType), Order = 1)]
        public object Item { get; set; }

        /// <summary>
        /// Only DistinguishedFolderIdType is declared for the array items, so another
        /// BaseFolderIdType subclass fails to serialize.
        /// </summary>
        [XmlArray(Order = 2)]
        [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = EwsNamespaces.Types, IsNullable = false)]
        public BaseFolderIdType[] ParentFolderIds { get; set; }

        /// <summary>
        /// There is no TraversalSpecified, so the attribute is always written, and the default
        /// value 0 is Shallow.
        /// </summary>
        [XmlAttribute]
        public ItemQueryTraversalType Traversal { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DefaultShapeNamesType
    {
        Default
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum ItemQueryTraversalType
    {
        Shallow
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class CalendarViewType
    {
        /// <summary>
        /// Written only when MaxEntriesReturnedSpecified is true. Otherwise the limit is left out
        /// even if it is set.
        /// </summary>
        [XmlAttribute]
        public int MaxEntriesReturned { get; set; }

        [XmlIgnore]
        public bool MaxEntriesReturnedSpecified { get; set; }

        /// <summary>
        /// The XmlSerializer writes a DateTime according to its Kind: Utc with "Z", Local with an
        /// offset, Unspecified with none.
        /// </summary>
        [XmlAttribute]
        public DateTime StartDate { get; set; }

        [XmlAttribute]
        public DateTime EndDate { get; set; }
    }

    /// <summary>
    /// The base type must name its subclasses, or the serializer rejects a
    /// DistinguishedFolderIdType in a BaseFolderIdType slot.
    /// </summary>
    [XmlInclude(typeof(DistinguishedFolderIdType))]
    [XmlType(Namespace = EwsNamespaces.Types)]
    public abstract class BaseFolderIdType
    {
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        [XmlAttribute]
        public DistinguishedFolderIdNameType Id { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DistinguishedFolderIdNameType
    {
        /// <summary>
        /// Enum member names are written verbatim, so the lower case is the value sent on the wire.
        /// </summary>
        calendar
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class ArrayOfResponseMessagesType
    {
        /// <summary>
        /// Only FindItemResponseMessage elements are read. Other elements are skipped as unknown.
        /// </summary>
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
        public ResponseMessageType[] Items { get; set; }
    }

    [XmlInclude(typeof(FindItemResponseMessageType))]
    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class ResponseMessageType
    {
        public string MessageText { get; set; }

        public string ResponseCode { get; set; }

        /// <summary>
        /// A ResponseClass value not listed in ResponseClassType makes deserialization of the whole
        /// response fail.
        /// </summary>
        [XmlAttribute]
        public ResponseClassType ResponseClass { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum ResponseClassType
    {
        Success,
        Warning,
        Error
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class FindItemParentType
    {
        /// <summary>
        /// Only an Items child is read; any other child is skipped, which leaves Item null.
        /// </summary>
        [XmlElement("Items", typeof(ArrayOfRealItemsType))]
        public object Item { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ArrayOfRealItemsType
    {
        /// <summary>
        /// Only CalendarItem elements are kept, so every entry in Items is a CalendarItemType.
        /// </summary>
        [XmlElement("CalendarItem", typeof(CalendarItemType))]
        public ItemType[] Items { get; set; }
    }

    [XmlInclude(typeof(CalendarItemType))]
    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemType
    {
        public ItemIdType ItemId { get; set; }

        public string Subject { get; set; }

        /// <summary>
        /// Each category arrives as a String child of the Categories element.
        /// </summary>
        [XmlArrayItem("String", IsNullable = false)]
        public string[] Categories { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemIdType
    {
        [XmlAttribute]
        public string Id { get; set; }
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class CalendarItemType : ItemType
    {
        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        /// <summary>
        /// An absent element leaves this false.
        /// </summary>
        public bool IsAllDayEvent { get; set; }

        public string Location { get; set; }
    }
}
